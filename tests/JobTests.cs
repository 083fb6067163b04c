using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows;
using System.Windows.Browser;
using System.Windows.Controls;
using Camera;
using ConfigBackupRestore;
using Xunit;

/// <summary>
/// Each job through App as the plug-in stand-in loads it, against the camera stand-in started in-process;
/// what the person and the page see is read from standard output.
/// </summary>
public class JobTests : IDisposable
{
    const string SendRequestError = "MessageBox: 카메라 설정 변경 요청 시 오류가 발생했습니다";
    readonly StringWriter output = new StringWriter();
    readonly string folder = Directory.CreateTempSubdirectory().FullName;
    readonly string cameraFile;
    readonly int port;
    readonly CameraServer camera;

    public JobTests()
    {
        Console.SetOut(output);
        // Binding port 0 picks a port that is free at this moment, and the camera then listens on
        // it.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        cameraFile = Path.Combine(folder, "camera.bin");
        camera = new CameraServer(port, cameraFile);
        camera.Start();
    }

    public void Dispose()
    {
        camera.Dispose();
        Directory.Delete(folder, true);
    }

    MainPage Load(string initParams = "")
    {
        return (MainPage)Application.Load<App>("http://127.0.0.1:" + port + "/", initParams).RootVisual;
    }

    T Find<T>(MainPage page, string name)
    {
        return (T)page.FindName(name);
    }

    /// <summary>The person clicks the button and answers its file dialog with the file name.</summary>
    void Click(MainPage page, string button, string fileName)
    {
        // The stub file dialog reads one line from standard input as the person's answer.
        Console.SetIn(new StringReader(fileName + "\n"));
        // Clicks run on the UI thread, the same one for every page.
        page.Dispatcher.Invoke(Find<Button>(page, button).PerformClick);
    }

    int Count(string text)
    {
        // The camera and job threads write while this reads. Splitting on the text counts it, so
        // two occurrences give three parts.
        lock (Console.Out)
            return output.ToString().Split(text).Length - 1;
    }

    void WaitFor(string text, int times = 1, int seconds = 10)
    {
        // This polls every 100 ms and fails after the given number of seconds.
        for (int waited = 0; Count(text) < times; waited += 100)
        {
            Assert.True(waited < seconds * 1000, "no " + text + " in:\n" + output);
            Thread.Sleep(100);
        }
    }

    [Fact]
    public void StartTakesTheCultureFromInitParamsAndCaptionsFromStrings()
    {
        MainPage croatian = Load("culture=hr-HR");
        string culture = null;
        // The culture is set on the UI thread, so it is read there.
        croatian.Dispatcher.Invoke(() => culture = CultureInfo.CurrentCulture.Name);
        Assert.Equal("hr-HR", culture);
        // A name that is no culture falls back to en-US.
        MainPage rejected = Load("culture=no such culture");
        rejected.Dispatcher.Invoke(() => culture = CultureInfo.CurrentCulture.Name);
        Assert.Equal("en-US", culture);

        Assert.Equal("백업", Find<Button>(croatian, "BackupBtn").Content);
        Assert.Equal("복원", Find<Button>(croatian, "RestoreBtn").Content);
        // The hr-HR buttons are one point smaller than the en-US ones.
        Assert.Equal(Find<Button>(rejected, "BackupBtn").FontSize - 1, Find<Button>(croatian, "BackupBtn").FontSize);
        Assert.Equal(Find<Button>(rejected, "RestoreBtn").FontSize - 1, Find<Button>(croatian, "RestoreBtn").FontSize);
    }

    [Fact]
    public void BackupSavesTheConfigurationWithoutLeadingZeros()
    {
        byte[] configuration = new byte[30000];
        configuration[0] = 7;
        configuration[^1] = 9;
        // The camera holds three zero bytes ahead of the configuration, and the backup must drop
        // only those. The configuration keeps its own inner zeros and ends in 9.
        File.WriteAllBytes(cameraFile, new byte[3].Concat(configuration).ToArray());
        MainPage page = Load();
        Click(page, "BackupBtn", Path.Combine(folder, "saved"));
        WaitFor("Invoke: OnClickBackup()");
        Assert.Equal(configuration, File.ReadAllBytes(Path.Combine(folder, "saved.bin")));
        Assert.Equal("환경설정 백업이 완료되었습니다", Find<TextBlock>(page, "infoTxt").Text);
        Assert.Equal(1, Count("Invoke: SetBackup()"));
        Assert.Equal(1, Count("Style: #ConfigBackupRestoreLayer width: 1280px"));

        // Both files give the failure message, so its count rises by one each time.
        byte[][] tooShort = { new byte[] { 0, 0, 7 }, new byte[] { 0, 0 } };
        for (int i = 0; i < tooShort.Length; i++)
        {
            File.WriteAllBytes(cameraFile, tooShort[i]);
            Click(page, "BackupBtn", Path.Combine(folder, "short.bin"));
            WaitFor("MessageBox: 환경설정 백업에 실패하였습니다", i + 1);
        }

        camera.Dispose();
        Click(page, "BackupBtn", Path.Combine(folder, "none.bin"));
        WaitFor(SendRequestError);
        Assert.Equal(SendRequestError.Substring("MessageBox: ".Length), Find<TextBlock>(page, "infoTxt").Text);
    }

    [Fact]
    public void RestoreSendsTheFileThatABackupThenGivesBack()
    {
        // The file ends in a zero byte, and the restore and the backup must keep it byte for byte.
        byte[] configuration = { 0xfb, 0xff, 0xbf, 1, 2, 3, 0 };
        File.WriteAllBytes(Path.Combine(folder, "restore.bin"), configuration);
        Click(Load(), "RestoreBtn", Path.Combine(folder, "restore.bin"));
        WaitFor("Invoke: OnClickRestore()");
        Assert.Equal(configuration, File.ReadAllBytes(cameraFile));

        Click(Load(), "BackupBtn", Path.Combine(folder, "backup.bin"));
        WaitFor("Invoke: OnClickBackup()");
        Assert.Equal(configuration, File.ReadAllBytes(Path.Combine(folder, "backup.bin")));
    }

    [Fact]
    public void ATooLargeFileIsRefusedAndThePageCancels()
    {
        // A file of 37501 bytes is refused without any request reaching the camera.
        File.WriteAllBytes(Path.Combine(folder, "large.bin"), new byte[37501]);
        MainPage page = Load();
        Click(page, "RestoreBtn", Path.Combine(folder, "large.bin"));
        Assert.Equal(1, Count("MessageBox: 잘못된 파일입니다"));
        Assert.Equal(1, Count("Invoke: OnRestoreFailure(\"\")"));
        Assert.Equal(0, Count("Camera: POST /cgi-bin/stw.cgi"));
        Assert.Equal(Visibility.Collapsed, Find<Button>(page, "BackupBtn").Visibility);

        // This calls Cancel on the UI thread, as the page's script would.
        page.Dispatcher.Invoke(() => HtmlPage.CallScriptableMember("ConfigurationControl", "Cancel"));
        Assert.Equal(Visibility.Visible, Find<Button>(page, "BackupBtn").Visibility);
        Assert.Equal(Visibility.Visible, Find<Button>(page, "RestoreBtn").Visibility);
        Assert.Equal(Visibility.Collapsed, Find<TextBlock>(page, "infoTxt").Visibility);
    }

    [Fact]
    public void AnUnansweredRestoreIsSentThriceThenFallsBackToOnvifconf()
    {
        File.WriteAllBytes(Path.Combine(folder, "restore.bin"), new byte[] { 1, 2, 3 });
        camera.Restarting = true;
        camera.OnvifSettings.Remove("version"); // onvifconf answers four lines
        camera.OnvifSettings.Remove("timeout");
        Click(Load(), "RestoreBtn", Path.Combine(folder, "restore.bin"));
        WaitFor("Invoke: OnRestoreFailure(\"\")", seconds: 30);
        // The counts cover all output since the constructor, so the second restore below expects
        // six sends and two errors.
        Assert.Equal(3, Count("Camera: POST /cgi-bin/stw.cgi"));
        Assert.Equal(1, Count(SendRequestError));
        Assert.Equal(1, Count("Camera: GET /cgi-bin/onvifconf?auth=1"));
        Assert.Equal("0", camera.OnvifSettings["auth"]);
        Assert.Equal(0, Count("Eval: "));

        // A camera without onvifconf: the failed fallback reports the failure too.
        camera.OnvifSettings.Clear();
        Click(Load(), "RestoreBtn", Path.Combine(folder, "restore.bin"));
        WaitFor("Invoke: OnRestoreFailure(\"\")", 2, seconds: 30);
        Assert.Equal(6, Count("Camera: POST /cgi-bin/stw.cgi"));
        Assert.Equal(2, Count(SendRequestError));

        // The camera going away ends the six requests still waiting, each as a failed restore.
        camera.Dispose();
        // Two failures came earlier, and the six requests that were still waiting bring the total
        // to eight.
        WaitFor("Invoke: OnRestoreFailure(\"\")", 8);
        Assert.Equal(0, Count("Invoke: OnClickBackup()"));
    }

    [Fact]
    public void ARestoreWithNothingListeningFailsOnceAndIsNotResent()
    {
        camera.Dispose();
        File.WriteAllBytes(Path.Combine(folder, "restore.bin"), new byte[] { 1, 2, 3 });
        MainPage page = Load();
        Click(page, "RestoreBtn", Path.Combine(folder, "restore.bin"));
        WaitFor("Invoke: OnRestoreFailure(\"\")");
        Thread.Sleep(6000); // past the monitor's first resend
        // Even after the resend time, a request nobody accepted gives a single error.
        Assert.Equal(1, Count(SendRequestError));
        Assert.Equal(0, Count("Invoke: OnClickBackup()"));

        // An exception on the UI thread, here a chosen file that is gone, goes to the page.
        Click(page, "RestoreBtn", Path.Combine(folder, "gone.bin"));
        WaitFor("Eval: throw new Error(\"Unhandled Error in Silverlight 2 Application ");
        page.Dispatcher.Invoke(() => { }); // the UI thread goes on
    }
}
