// Example host: does the part of the web page and of the person at it. It loads App through the plug-in
// stand-in at the page address given, then reads one action a line from standard input.
using System;
using System.Windows;
using System.Windows.Browser;
using System.Windows.Controls;
using ConfigBackupRestore;

static class Program
{
    const string Actions = "actions: backup, restore, cancel, show, quit";

    static void Main(string[] args)
    {
        if (args.Length < 1)
        {
            Console.WriteLine("usage: example PAGE-ADDRESS [INIT-PARAMS]   e.g. http://127.0.0.1:8080/ culture=hr-HR");
            return;
        }
        App app = Application.Load<App>(args[0], args.Length > 1 ? args[1] : "");
        var page = (FrameworkElement)app.RootVisual;
        Console.WriteLine(Actions);
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            string action = line.Trim();
            switch (action)
            {
                case "backup":
                case "restore":
                    var button = (Button)page.FindName(action == "backup" ? "BackupBtn" : "RestoreBtn");
                    page.Dispatcher.Invoke(button.PerformClick);
                    break;
                case "cancel":
                    page.Dispatcher.Invoke(() => HtmlPage.CallScriptableMember("ConfigurationControl", "Cancel"));
                    break;
                case "show":
                    page.Dispatcher.Invoke(() => Show(page));
                    break;
                case "quit":
                    Application.Unload();
                    return;
                case "":
                    break;
                default:
                    Console.WriteLine(Actions);
                    break;
            }
        }
    }

    /// <summary>Prints each visible element: a button's name, caption and font size, a text block's text.</summary>
    static void Show(UIElement element)
    {
        if (element == null || element.Visibility != Visibility.Visible)
            return;
        if (element is Button button)
            Console.WriteLine("Button " + button.Name + ": " + button.Content + " (" + button.FontSize + " pt)");
        else if (element is TextBlock text)
            Console.WriteLine("TextBlock " + text.Name + ": " + text.Text);
        else if (element is UserControl control)
            Show(control.Content);
        else if (element is Panel panel)
            panel.Children.ForEach(Show);
    }
}
