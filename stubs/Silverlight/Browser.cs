// Stand-in of the Silverlight 2 plug-in runtime (System.Windows.Browser): the hosting page. Not the real
// runtime; each call into the page is written to standard output, a line each.
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;

namespace System.Windows.Browser
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ScriptableTypeAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Event)]
    public sealed class ScriptableMemberAttribute : Attribute
    {
    }

    public static class HtmlPage
    {
        static readonly Dictionary<string, object> scriptableObjects = new Dictionary<string, object>();

        public static HtmlDocument Document { get; } = new HtmlDocument();
        public static HtmlWindow Window { get; } = new HtmlWindow();

        public static void RegisterScriptableObject(string scriptKey, object instance)
        {
            scriptableObjects[scriptKey] = instance;
        }

        /// <summary>The page's script calling scriptKey.method(): only a [ScriptableMember] method answers.</summary>
        public static object CallScriptableMember(string scriptKey, string method)
        {
            object instance = scriptableObjects[scriptKey];
            MethodInfo member = instance.GetType().GetMethod(method);
            if (member?.GetCustomAttribute<ScriptableMemberAttribute>() == null)
                throw new InvalidOperationException(scriptKey + "." + method + " is not scriptable");
            return member.Invoke(instance, null);
        }
    }

    public sealed class HtmlDocument
    {
        public Uri DocumentUri { get; internal set; }

        public HtmlElement GetElementById(string id)
        {
            // Any id gives an element here, even one the page lacks, where Silverlight gives null.
            return new HtmlElement(id);
        }
    }

    public sealed class HtmlElement
    {
        readonly string id;

        internal HtmlElement(string id)
        {
            this.id = id;
        }

        public void SetStyleAttribute(string name, string value)
        {
            Console.WriteLine("Style: #" + id + " " + name + ": " + value);
        }
    }

    public sealed class HtmlWindow
    {
        public object Invoke(string name, params object[] args)
        {
            Console.WriteLine("Invoke: " + name + "(" + string.Join(", ", args.Select(arg => "\"" + arg + "\"")) + ")");
            // Always null here, where Silverlight returns the script function's result.
            return null;
        }

        public object Eval(string code)
        {
            Console.WriteLine("Eval: " + code);
            return null;
        }
    }

    public static class HttpUtility
    {
        public static string UrlEncode(string s)
        {
            return WebUtility.UrlEncode(s);
        }
    }
}
