using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using ConfigBackupRestore;
using Xunit;

/// <summary>Each job through App as the plug-in stand-in loads it.</summary>
public class JobTests
{
    MainPage Load(string initParams = "")
    {
        return (MainPage)Application.Load<App>("http://127.0.0.1:8080/", initParams).RootVisual;
    }

    T Find<T>(MainPage page, string name)
    {
        return (T)page.FindName(name);
    }

    [Fact]
    public void StartTakesTheCultureFromInitParamsAndCaptionsFromStrings()
    {
        MainPage croatian = Load("culture=hr-HR");
        string culture = null;
        croatian.Dispatcher.Invoke(() => culture = CultureInfo.CurrentCulture.Name);
        Assert.Equal("hr-HR", culture);
        MainPage rejected = Load("culture=no such culture");
        rejected.Dispatcher.Invoke(() => culture = CultureInfo.CurrentCulture.Name);
        Assert.Equal("en-US", culture);

        Assert.Equal("백업", Find<Button>(croatian, "BackupBtn").Content);
        Assert.Equal("복원", Find<Button>(croatian, "RestoreBtn").Content);
        Assert.Equal(Find<Button>(rejected, "BackupBtn").FontSize - 1, Find<Button>(croatian, "BackupBtn").FontSize);
        Assert.Equal(Find<Button>(rejected, "RestoreBtn").FontSize - 1, Find<Button>(croatian, "RestoreBtn").FontSize);
    }
}
