/*
 * Backs up and restores a device configuration by POSTing XML to /cgi-bin/stw.cgi on the host that
 * served the page. For a backup, the user picks a target file and the request body is
 * <BackupConfiguration/>. The response callback trims leading zero bytes from the reply and writes
 * it to that file on the UI thread. For a restore, the chosen file is Base64-encoded and sent. A
 * worker thread resends it and, if no answer comes, falls back to the onvifconf CGI. The shared
 * _isRestore flag picks the body and the response handling, and _isReqOK stops the worker.
 * Progress is reported through page script functions such as ButtonHide, OnClickBackup,
 * OnClickRestore and OnRestoreFailure.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Browser;
using System.IO;
using System.Text;
using System.Threading;
using System.Xml.Serialization;
using ConfigBackupRestore.Resources;

namespace ConfigBackupRestore
{
    [ScriptableType]
    public partial class MainPage : UserControl
    {
        /// <summary>
        /// Set by each click handler before its request and read by both callbacks. Only one
        /// operation at a time is handled correctly.
        /// </summary>
        Boolean _isRestore = false;
        /// <summary>
        /// Written by the response callback thread and polled by the monitor thread.
        /// </summary>
        Boolean _isReqOK = false;

        /// <summary>
        /// Kept so the response callback can open the file the user chose once the reply arrives.
        /// </summary>
        private SaveFileDialog _saveFileDialog = null;
        Stream _fs_restore = null;
        String _sendrequest = null;
        String _ipaddr, _host, _port;

        /// <summary>
        /// Reset to null at each restore, so every restore starts its own monitor thread.
        /// </summary>
        Thread RestoreRequestMonitor = null;

        /// <summary>
        /// Kept in a field so that every resend from DoRestore carries the same payload.
        /// </summary>
        String _restore_data;

        public MainPage()
        {
            InitializeComponent();

            // Every right-click on the control is marked handled, so it is not passed on.
            this.MouseRightButtonDown += (sender, e) => { e.Handled = true; };

            this.BackupBtn.Content = Strings.BTNTXT_BACKUP;
            this.RestoreBtn.Content = Strings.BTNTXT_RESTORE;

            if (Application.Current.Host.InitParams.ContainsKey("culture"))
            {
                if (Application.Current.Host.InitParams["culture"].Equals("hr-HR"))
                {
                    // For hr-HR the two button fonts shrink by one unit.
                    this.BackupBtn.FontSize -= 1;
                    this.RestoreBtn.FontSize -= 1;
                }
            }

            // Lets page script reach this object as "ConfigurationControl" and call the
            // [ScriptableMember] Cancel.
            HtmlPage.RegisterScriptableObject("ConfigurationControl", this);

            _ipaddr = HtmlPage.Document.DocumentUri.Host;

            _port = HtmlPage.Document.DocumentUri.Port.ToString();

            if (Environment.OSVersion.Platform.ToString().Equals("Win32NT"))
            {
                if (Environment.OSVersion.Version.ToString().Contains("5.1.2600"))
                {
                    // When the OS version string contains 5.1.2600, the text %254 is inserted
                    // before each closing bracket of the host.
                    _ipaddr = _ipaddr.Replace("]", "%254]");
                }
            }

            if (HtmlPage.Document.DocumentUri.AbsoluteUri.StartsWith("https"))
            {
                _host = "https://" + _ipaddr;
            }
            else
            {
                _host = "http://" + _ipaddr + ":" + _port;
            }
        }

        /// <summary>
        /// Callable from page script. It only brings the buttons back and hides the status text,
        /// and leaves the enlarged size and any running request as they are.
        /// </summary>
        [ScriptableMember]
        public void Cancel()
        {
            BackupBtn.Visibility = Visibility.Visible;
            RestoreBtn.Visibility = Visibility.Visible;
            infoTxt.Visibility = Visibility.Collapsed;
        }

        private void BackupBtn_Click(object sender, RoutedEventArgs e)
        {
            // The dialog is opened from the click handler, because the platform only lets file
            // dialogs open from user-initiated events.
            _saveFileDialog = new SaveFileDialog();
            _saveFileDialog.Filter = Strings.CONFIGURATION_BACKUP_FILE + "(*.bin)|*.bin";
            _saveFileDialog.DefaultExt = "bin";

            // A cancelled dialog leaves the page unchanged and sends nothing.
            if (_saveFileDialog.ShowDialog() == true)
            {
                _isRestore = false;

                HtmlPage.Window.Invoke("ButtonHide", "");

                BackupBtn.Visibility = Visibility.Collapsed;
                RestoreBtn.Visibility = Visibility.Collapsed;
                infoTxt.Visibility = Visibility.Visible;
                infoTxt.Text = Strings.MSG_TIMEWAIT;

                // The host object and its layer grow to 1280x1024, and the layer shifts by
                // -230,-140. The control and its grid are set to the same size below.
                HtmlElement element = HtmlPage.Document.GetElementById("ConfigBackupRestore");
                element.SetStyleAttribute("width", (1280).ToString() + "px");
                element.SetStyleAttribute("height", (1024).ToString() + "px");

                element = HtmlPage.Document.GetElementById("ConfigBackupRestoreLayer");
                element.SetStyleAttribute("width", (1280).ToString() + "px");
                element.SetStyleAttribute("height", (1024).ToString() + "px");
                element.SetStyleAttribute("left", (-230).ToString() + "px");
                element.SetStyleAttribute("top", (-140).ToString() + "px");

                HtmlPage.Window.Invoke("SetBackup");

                this.Width = 1280;
                this.Height = 1024;
                Maingrid.Width = 1280;
                Maingrid.Height = 1024;


                Debug.WriteLine("Before Request");
                HttpWebRequest req = WebRequest.Create(new Uri(_host + "/cgi-bin/stw.cgi")) as HttpWebRequest;
                Debug.WriteLine("after  Request 1 ");
                req.ContentType = "application/x-www-form-urlencoded; charset=utf-8";
                Debug.WriteLine("after  Request 3 ");
                req.Method = "POST";
                // The whole reply is buffered, as the plug-in's browser stack did, so that the single
                // Read in the response callback gets all of it.
                req.AllowReadStreamBuffering = true;
                Debug.WriteLine("after  Request 4 ");
                // The request object travels as the async state, so the stream callback and then
                // the response callback can each retrieve it.
                req.BeginGetRequestStream(new AsyncCallback(BeginRequestStreamCallback), req);
                Debug.WriteLine("after  Request 5 ");
            }
        }
        private void RestoreBtn_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog open_dialog = new OpenFileDialog();
            open_dialog.Multiselect = false;
            open_dialog.Filter = Strings.CONFIGURATION_BACKUP_FILE + "(*.bin)|*.bin";

            if (open_dialog.ShowDialog() == true)
            {
                RestoreRequestMonitor = null;
                // _isReqOK is cleared before the monitor starts, so a value left from an earlier
                // restore cannot stop it at once.
                _isRestore = true; _isReqOK = false;

                HtmlPage.Window.Invoke("ButtonHide", "");

                BackupBtn.Visibility = Visibility.Collapsed;
                RestoreBtn.Visibility = Visibility.Collapsed;
                infoTxt.Visibility = Visibility.Visible;
                // The restore message is shown up front, before any reply.
                infoTxt.Text = Strings.MSG_RESTART;

                HtmlElement element = HtmlPage.Document.GetElementById("ConfigBackupRestore");
                element.SetStyleAttribute("width", (1280).ToString() + "px");
                element.SetStyleAttribute("height", (1024).ToString() + "px");

                element = HtmlPage.Document.GetElementById("ConfigBackupRestoreLayer");
                element.SetStyleAttribute("width", (1280).ToString() + "px");
                element.SetStyleAttribute("height", (1024).ToString() + "px");
                element.SetStyleAttribute("left", (-230).ToString() + "px");
                element.SetStyleAttribute("top", (-140).ToString() + "px");

                this.Width = 1280;
                this.Height = 1024;
                Maingrid.Width = 1280;
                Maingrid.Height = 1024;

                _fs_restore = open_dialog.File.OpenRead();
                // The whole file is read with a single Read call into a buffer sized from the file
                // length, and the file is closed.
                byte[] fs_bytes = new byte[open_dialog.File.Length];

                _fs_restore.Read(fs_bytes, 0, fs_bytes.Length);
                _fs_restore.Close();

                // The payload is Base64 text. It is URL-encoded later, when the request body is
                // built.
                _restore_data = Convert.ToBase64String(fs_bytes);

                // Base64 grows data by 4/3, so the 50000-character limit allows roughly 37500
                // bytes of file; larger files are refused before any request, and the page is told
                // that the restore failed.
                if (_restore_data.Length > 50000)
                {
                    MessageBox.Show(Strings.WRONG_FILE);
                    HtmlPage.Window.Invoke("OnRestoreFailure", "");
                    return;
                }

                if (RestoreRequestMonitor == null)
                {
                    // The monitor is started before the first send, so its 5-second timer runs
                    // from about the first attempt.
                    RestoreRequestMonitor = new Thread(RequestMonitor);
                    RestoreRequestMonitor.Start();
                }
                DoRestore();
            }
        }

        /// <summary>
        /// Each call builds a new request. It is used both by the click handler and, from the
        /// monitor thread, for resends.
        /// </summary>
        void DoRestore()
        {
            HttpWebRequest req = WebRequest.Create(new Uri(_host + "/cgi-bin/stw.cgi")) as HttpWebRequest;
            req.ContentType = "application/x-www-form-urlencoded; charset=utf-8";
            req.Method = "POST";
            req.BeginGetRequestStream(new AsyncCallback(BeginRequestStreamCallback), req);
        }

        /// <summary>
        /// Runs on a worker thread and resends the restore request at 5 s and 10 s unless a
        /// response arrived or the request failed; after 15 s with no response it switches to the
        /// onvifconf fallback on the UI thread.
        /// </summary>
        void RequestMonitor()
        {
            // Sends happen at about 0 s (from the click), 5 s and 10 s. The fallback starts at 15
            // s.
            for (int i = 0; i < 2; i++)
            {
                Thread.Sleep(5000);

                // _isReqOK is set only by the response callback: when a restore is answered, or when
                // any request fails.
                if (_isReqOK)
                    return;
                else
                    DoRestore();
            }

            Thread.Sleep(5000);

            if (_isReqOK)
                return;

            // Deal with exception
            this.Dispatcher.BeginInvoke(delegate
            {
                // The fallback runs on the UI thread, since it touches WebClient, MessageBox and
                // page script.
                WebClient CGI_client = new WebClient();
                CGI_client.DownloadStringAsync(new Uri(_host + "/cgi-bin/onvifconf"));
                CGI_client.DownloadStringCompleted +=(s1, e1) =>
                {
                    // A failed fallback request reports the failure at once.
                    if (e1.Error != null)
                    {
                        MessageBox.Show(Strings.MESSAGEBOX_SENDREQUESTERROR);
                        HtmlPage.Window.Invoke("OnRestoreFailure", "");
                        return;
                    }

                    // At most the first six lines are checked.
                    String[] strList = e1.Result.Split('\n');
                    // Each line is split on ':' and only a first field equal to "auth" counts. If
                    // no such line appears in the first six, nothing more is shown.
                    for (int i = 0; i < 6 && i < strList.Length; i++)
                    {
                        Debug.WriteLine(strList[i]);
                        String[] splitedString = strList[i].Split(':');
                        if (splitedString[0] == "auth")
                        {
                            // This takes the second character after the colon. For the line "auth:
                            // 0", the field is " 0", giving '0'.
                            char authValue = splitedString[1][1];
                            Debug.WriteLine("aa" + authValue);
                            // For '0', the code requests auth=1 and then auth=0. Otherwise it
                            // requests auth=0 and then auth=1. Each pair is one second apart, and
                            // either path ends by reporting the restore as failed.
                            if (authValue == '0')
                            {
                                WebClient CGI_client2 = new WebClient();
                                CGI_client2.DownloadStringAsync(new Uri(_host + "/cgi-bin/onvifconf?auth=1"));
                                CGI_client2.DownloadStringCompleted += (s2, e2) =>
                                {
                                    Thread.Sleep(1000);

                                    WebClient CGI_client3 = new WebClient();
                                    CGI_client3.DownloadStringAsync(new Uri(_host + "/cgi-bin/onvifconf?auth=0"));
                                    CGI_client3.DownloadStringCompleted += (s3, e3) =>
                                    {
                                        // Accept any response
                                        Thread.Sleep(1000);

                                        MessageBox.Show(Strings.MESSAGEBOX_SENDREQUESTERROR);
                                        HtmlPage.Window.Invoke("OnRestoreFailure", "");
                                    };
                                };

                            }
                            else
                            {
                                WebClient CGI_client2 = new WebClient();
                                CGI_client2.DownloadStringAsync(new Uri(_host + "/cgi-bin/onvifconf?auth=0"));
                                CGI_client2.DownloadStringCompleted += (s2, e2) =>
                                {
                                    Thread.Sleep(1000);

                                    WebClient CGI_client3 = new WebClient();
                                    CGI_client3.DownloadStringAsync(new Uri(_host + "/cgi-bin/onvifconf?auth=1"));
                                    CGI_client3.DownloadStringCompleted += (s3, e3) =>
                                    {
                                        // Accept any response
                                        Thread.Sleep(1000);

                                        MessageBox.Show(Strings.MESSAGEBOX_SENDREQUESTERROR);
                                        HtmlPage.Window.Invoke("OnRestoreFailure", "");
                                    };
                                };

                            }
                        }
                    }

                };
            });
        }

        /// <summary>
        /// Runs when the request stream is ready, which is off the UI thread. The body is chosen
        /// here from _isRestore, so the flag must be set before the request starts.
        /// </summary>
        void BeginRequestStreamCallback(IAsyncResult asyncResult)
        {
            Debug.WriteLine("Begin BeginRequestStreamCallback");
            HttpWebRequest req = asyncResult.AsyncState as HttpWebRequest;
            Stream stream = req.EndGetRequestStream(asyncResult);
            Debug.WriteLine("BeginRequestStreamCallback 2");
            if (_isRestore)
            {
                // The Base64 text is URL-encoded so that its '+', '/' and '=' survive the
                // form-urlencoded content type.
                _sendrequest = "<RestoreConfiguration><Data>" + HttpUtility.UrlEncode(_restore_data) + "</Data></RestoreConfiguration>";
            }
            else
            {
                _sendrequest = "<BackupConfiguration/>";
            }
            Debug.WriteLine("Begin BeginRequestStreamCallback 3");
            byte[] bytes = UTF8Encoding.UTF8.GetBytes(_sendrequest);
            Debug.WriteLine("Begin BeginRequestStreamCallback 4");
            stream.Write(bytes, 0, bytes.Length);
            Debug.WriteLine("Begin BeginRequestStreamCallback 5");
            stream.Close();
            Debug.WriteLine("Begin BeginRequestStreamCallback 6");
            // The stream is closed before the response is requested, which completes the body.
            req.BeginGetResponse(new AsyncCallback(BeginResponseCallback), req);
            Debug.WriteLine("Begin BeginRequestStreamCallback 7");
        }
        /// <summary>
        /// Any exception from EndGetResponse, such as an HTTP error status or a network failure,
        /// goes to the catch below. So does the CGIError raised for an empty backup.
        /// </summary>
        void BeginResponseCallback(IAsyncResult asyncResult)
        {
            Debug.WriteLine("Begin BeginResponseCallback ");
            try
            {
                HttpWebRequest req = asyncResult.AsyncState as HttpWebRequest;
                WebResponse response = req.EndGetResponse(asyncResult);
                Stream res_stream = response.GetResponseStream();

                // For a restore, any answer counts as success and its body is not read. _isReqOK
                // stops the monitor's resends and fallback.
                if (_isRestore)
                {
                    _isReqOK = true;
                    res_stream.Close();
                    response.Close();
                    this.Dispatcher.BeginInvoke(() => { HtmlPage.Window.Invoke("OnClickRestore"); });
                    return;
                }

                // The buffer is sized from ContentLength and filled by one Read, which depends on
                // the read buffering set in BackupBtn_Click.
                byte[] recvByte = new byte[response.ContentLength];

                res_stream.Read(recvByte, 0, (int)response.ContentLength);

                // For the reply 00 00 41 42, leadingZeros ends at 2 and the saved bytes are 41 42.
                int leadingZeros = 0;
                // Leading zero bytes are skipped before saving; a reply of only zeros is left empty.
                while (leadingZeros < recvByte.Length && recvByte[leadingZeros] == 0)
                    leadingZeros++;

                byte[] tmpRecv = new byte[recvByte.Length - leadingZeros];
                for (int i = 0; i < tmpRecv.Length; i++)
                {
                    tmpRecv[i] = recvByte[leadingZeros + i];
                }
                recvByte = tmpRecv;

                // A payload of one byte or less after trimming counts as a CGI failure: the response
                // is closed and the save-failure message is shown instead of the generic one.
                if (recvByte.Length <= 1)
                {
                    res_stream.Close();
                    response.Close();
                    throw new Exception("CGIError");
                }

                // The file is written on the UI thread, where the dialog's OpenFile is called.
                this.Dispatcher.BeginInvoke(() =>
                {
                    Stream toSavestream = _saveFileDialog.OpenFile();
                    toSavestream.Write(recvByte, 0, recvByte.Length);
                    toSavestream.Flush();
                    toSavestream.Close();

                    infoTxt.Text = Strings.MSG_COMPLETED;
                });

                res_stream.Close();
                response.Close();

                // This is queued after the save delegate, so the page hears OnClickBackup only
                // after the file is written.
                this.Dispatcher.BeginInvoke(() => { HtmlPage.Window.Invoke("OnClickBackup"); });
            }
            catch (Exception e)
            {
                Debug.WriteLine("ERROR MSG in BeginResponseCallback() : " + e.ToString());
                // A failed restore is over: the monitor resends it no more.
                _isReqOK = true;
                this.Dispatcher.BeginInvoke(() =>
                {
                    String err_msg;
                    // A restore always gets the generic send error. A backup gets the save-failure
                    // text only for the CGIError thrown above.
                    if (_isRestore)
                        err_msg = Strings.MESSAGEBOX_SENDREQUESTERROR;
                    else
                    {
                        if (e.Message == "CGIError")
                            err_msg = Strings.MESSAGEBOX_SAVEFAIL;
                        else
                            err_msg = Strings.MESSAGEBOX_SENDREQUESTERROR;
                    }

                    infoTxt.Text = err_msg;
                    MessageBox.Show(err_msg);
                    // A failed restore is reported as the fallback reports it, a failed backup with
                    // OnClickBackup.
                    if (_isRestore)
                        HtmlPage.Window.Invoke("OnRestoreFailure", "");
                    else
                        HtmlPage.Window.Invoke("OnClickBackup");
                });
            }
        }
    }
}
