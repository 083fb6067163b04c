/*
 * Sets the UI culture from the "culture" start-up parameter and reports unhandled errors to the
 * hosting page. The culture falls back to en-US when the parameter is absent or names no valid
 * culture. It is applied to the resource strings and to the thread before MainPage is created.
 * Outside a debugger, an unhandled exception is marked handled and rethrown in the browser as a
 * script Error carrying the message and stack trace.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Windows.Browser;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using ConfigBackupRestore.Resources;

namespace ConfigBackupRestore
{
    public partial class App : Application
    {

        public App()
        {
            this.Startup += this.Application_Startup;
            this.Exit += this.Application_Exit;
            this.UnhandledException += this.Application_UnhandledException;

            InitializeComponent();
        }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            CultureInfo culture;
            if (Application.Current.Host.InitParams.ContainsKey("culture"))
            {
                try
                {
                    culture = new CultureInfo(e.InitParams["culture"]);
                }
                catch
                {
                    // A culture name the runtime rejects throws here, so a bad parameter still
                    // yields en-US instead of stopping start-up.
                    culture = new CultureInfo("en-US");
                }
            }
            else
                culture = new CultureInfo("en-US");

            // This must come before MainPage is built, since its constructor reads the localized
            // button captions from Strings.
            Strings.Culture = culture;
            Thread.CurrentThread.CurrentCulture = culture;
            Thread.CurrentThread.CurrentUICulture = culture;

            this.RootVisual = new MainPage();
        }

        private void Application_Exit(object sender, EventArgs e)
        {

        }
        private void Application_UnhandledException(object sender, ApplicationUnhandledExceptionEventArgs e)
        {

            if (!Debugger.IsAttached)
            {
                e.Handled = true;
                // Reporting is queued on the dispatcher, so the handler returns before the page
                // script runs.
                Deployment.Current.Dispatcher.BeginInvoke(delegate { ReportErrorToDOM(e); });
            }

        }
        private void ReportErrorToDOM(ApplicationUnhandledExceptionEventArgs e)
        {
            try
            {
                string errorMsg = e.ExceptionObject.Message + e.ExceptionObject.StackTrace;
                // Double quotes become apostrophes and CRLF becomes a literal \n, so the text can
                // sit inside the double-quoted script string below.
                errorMsg = errorMsg.Replace('"', '\'').Replace("\r\n", @"\n");

                // Any failure while reporting is swallowed, so reporting can never raise a second
                // unhandled error.
                HtmlPage.Window.Eval("throw new Error(\"Unhandled Error in Silverlight 2 Application " + errorMsg + "\");");
            }
            catch (Exception)
            {
            }
        }
    }
}
