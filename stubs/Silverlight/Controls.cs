// Stand-in of the Silverlight 2 plug-in runtime (System.Windows, .Controls, .Input, .Ink,
// .Media.Animation): the elements that the project's XAML names, the file dialogs and the message box.
// Not the real runtime; what the person would see is written to standard output.
using System.Collections.Generic;
using System.IO;
using System.Windows.Input;
using System.Windows.Threading;

namespace System.Windows
{
    public enum Visibility { Visible, Collapsed }

    public enum TextWrapping { NoWrap, Wrap }

    public class RoutedEventArgs : EventArgs
    {
    }

    public class DependencyObject
    {
        static readonly Dispatcher ui = new Dispatcher();

        public Dispatcher Dispatcher => ui;
    }

    public class UIElement : DependencyObject
    {
        public Visibility Visibility { get; set; }

        public event EventHandler<MouseButtonEventArgs> MouseRightButtonDown;
    }

    public class FrameworkElement : UIElement
    {
        internal Dictionary<string, object> Names;

        public string Name { get; internal set; }
        public double Width { get; set; }
        public double Height { get; set; }

        public object FindName(string name)
        {
            return Names != null && Names.TryGetValue(name, out object element) ? element : null;
        }
    }

    public static class MessageBox
    {
        /// <summary>
        /// Returns nothing here, where Silverlight's Show waits for the person and returns a
        /// MessageBoxResult.
        /// </summary>
        public static void Show(string messageText)
        {
            Console.WriteLine("MessageBox: " + messageText);
        }
    }
}

namespace System.Windows.Input
{
    public class MouseButtonEventArgs : RoutedEventArgs
    {
        public bool Handled { get; set; }
    }
}

namespace System.Windows.Controls
{
    public enum Orientation { Vertical, Horizontal }

    public class Control : FrameworkElement
    {
        public double FontSize { get; set; } = 11;
    }

    public class UserControl : Control
    {
        public UIElement Content { get; set; }
    }

    public class Button : Control
    {
        public object Content { get; set; }

        public event EventHandler<RoutedEventArgs> Click;

        /// <summary>The person's click.</summary>
        public void PerformClick()
        {
            Click?.Invoke(this, new RoutedEventArgs());
        }
    }

    public class TextBlock : FrameworkElement
    {
        public string Text { get; set; }
        public TextWrapping TextWrapping { get; set; }
    }

    public class Panel : FrameworkElement
    {
        public List<UIElement> Children { get; } = new List<UIElement>();
    }

    public class Grid : Panel
    {
    }

    public class StackPanel : Panel
    {
        public Orientation Orientation { get; set; }
    }

    /// <summary>The person answers a file dialog with a file name on standard input; an empty line or none cancels.</summary>
    public sealed class SaveFileDialog
    {
        string fileName;

        public string Filter { get; set; }
        public string DefaultExt { get; set; }

        public bool? ShowDialog()
        {
            fileName = FileDialog.Ask("Save", Filter);
            if (fileName != null && !Path.HasExtension(fileName))
                fileName += "." + DefaultExt;
            return fileName != null;
        }

        public Stream OpenFile()
        {
            return System.IO.File.Create(fileName);
        }
    }

    public sealed class OpenFileDialog
    {
        public bool Multiselect { get; set; }
        public string Filter { get; set; }
        public FileInfo File { get; private set; }

        public bool? ShowDialog()
        {
            // Nothing here checks that a click opened the dialog, which Silverlight requires,
            // throwing otherwise.
            string fileName = FileDialog.Ask("Open", Filter);
            File = fileName == null ? null : new FileInfo(fileName);
            return fileName != null;
        }
    }

    static class FileDialog
    {
        internal static string Ask(string title, string filter)
        {
            Console.WriteLine(title + " file dialog, " + filter + ": file name?");
            string fileName = Console.ReadLine();
            return string.IsNullOrWhiteSpace(fileName) ? null : fileName.Trim();
        }
    }
}

namespace System.Windows.Ink
{
    public class Stroke
    {
    }
}

namespace System.Windows.Media.Animation
{
    public class Storyboard
    {
    }
}
