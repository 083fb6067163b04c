// Stand-in of the Silverlight 2 plug-in runtime (System.Windows): the application object, the loading
// that the plug-in does for a page, and the XAML loader behind InitializeComponent. Not the real runtime.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Windows.Browser;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Xml.Linq;

namespace System.Windows
{
    public class Application
    {
        public Application()
        {
            Current = this;
        }

        public static Application Current { get; private set; }
        public SilverlightHost Host { get; } = new SilverlightHost();
        public UIElement RootVisual { get; set; }

        public event EventHandler<StartupEventArgs> Startup;
        public event EventHandler Exit;
        public event EventHandler<ApplicationUnhandledExceptionEventArgs> UnhandledException;

        /// <summary>
        /// What the plug-in does when a page loads it: the page's address, its initParams
        /// ("key=value,key=value"), the application created on the UI thread and Startup raised there.
        /// </summary>
        public static TApp Load<TApp>(string pageAddress, string initParams) where TApp : Application, new()
        {
            HtmlPage.Document.DocumentUri = new Uri(pageAddress);
            var parameters = new Dictionary<string, string>();
            foreach (string pair in (initParams ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                string[] keyValue = pair.Split('=', 2);
                parameters[keyValue[0].Trim()] = keyValue.Length > 1 ? keyValue[1].Trim() : "";
            }
            TApp app = null;
            Deployment.Current.Dispatcher.Invoke(() =>
            {
                app = new TApp();
                app.Host.InitParams = parameters;
                app.Startup?.Invoke(app, new StartupEventArgs { InitParams = parameters });
            });
            return app;
        }

        /// <summary>What the plug-in does when the page unloads it: Exit, on the UI thread.</summary>
        public static void Unload()
        {
            Deployment.Current.Dispatcher.Invoke(() => Current.Exit?.Invoke(Current, EventArgs.Empty));
        }

        internal void OnUnhandledException(ApplicationUnhandledExceptionEventArgs e)
        {
            UnhandledException?.Invoke(this, e);
        }

        /// <summary>
        /// Reads the XAML embedded under the path of "/Assembly;component/Path", creates the elements it
        /// names, sets their attributes, registers each x:Name for FindName and joins each event
        /// attribute to the component's method of that name.
        /// </summary>
        public static void LoadComponent(object component, Uri resourceLocator)
        {
            string address = resourceLocator.OriginalString;
            string path = address.Substring(address.IndexOf(";component/") + ";component/".Length);
            using (Stream xaml = component.GetType().Assembly.GetManifestResourceStream(path))
            {
                var names = new Dictionary<string, object>();
                Fill(component, XElement.Load(xaml), component, names);
                if (component is FrameworkElement root)
                    root.Names = names;
            }
        }

        static void Fill(object component, XElement xaml, object target, Dictionary<string, object> names)
        {
            foreach (XAttribute attribute in xaml.Attributes())
            {
                string name = attribute.Name.LocalName;
                if (attribute.IsNamespaceDeclaration || name == "Class")
                    continue;
                if (name == "Name")
                {
                    ((FrameworkElement)target).Name = attribute.Value;
                    names[attribute.Value] = target;
                    continue;
                }
                EventInfo raised = target.GetType().GetEvent(name);
                if (raised != null)
                {
                    MethodInfo handler = component.GetType().GetMethod(attribute.Value, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    raised.AddEventHandler(target, Delegate.CreateDelegate(raised.EventHandlerType, component, handler));
                    continue;
                }
                PropertyInfo property = target.GetType().GetProperty(name);
                property.SetValue(target, property.PropertyType.IsEnum
                    ? Enum.Parse(property.PropertyType, attribute.Value)
                    : Convert.ChangeType(attribute.Value, property.PropertyType, CultureInfo.InvariantCulture));
            }
            foreach (XElement child in xaml.Elements())
            {
                // A property element such as Application.Resources: the project's are empty.
                if (child.Name.LocalName.Contains('.'))
                    continue;
                var element = (UIElement)Activator.CreateInstance(Type.GetType("System.Windows.Controls." + child.Name.LocalName));
                Fill(component, child, element, names);
                if (target is Panel panel)
                    panel.Children.Add(element);
                else
                    ((UserControl)target).Content = element;
            }
        }
    }

    public class StartupEventArgs : EventArgs
    {
        public IDictionary<string, string> InitParams { get; internal set; }
    }

    public class ApplicationUnhandledExceptionEventArgs : EventArgs
    {
        public ApplicationUnhandledExceptionEventArgs(Exception ex, bool handled)
        {
            ExceptionObject = ex;
            Handled = handled;
        }

        public Exception ExceptionObject { get; set; }
        public bool Handled { get; set; }
    }

    public sealed class Deployment : DependencyObject
    {
        public static Deployment Current { get; } = new Deployment();
    }
}

namespace System.Windows.Interop
{
    public class SilverlightHost
    {
        public IDictionary<string, string> InitParams { get; internal set; }
    }
}
