// Stand-in for the Silverlight runtime: dispatcher, timers, local messaging, isolated storage settings, the HTML bridge and the client HTTP stack.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;

namespace System.Windows.Threading
{
    public class Dispatcher
    {
        internal readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        internal Thread thread = Thread.CurrentThread;
        public bool CheckAccess() { return Thread.CurrentThread == thread; }
        public void BeginInvoke(Action a) { queue.Add(a); }
        public void BeginInvoke(Delegate d, params object[] args) { queue.Add(() => d.DynamicInvoke(args)); }
    }

    public class DispatcherTimer
    {
        Timer timer;
        readonly Dispatcher dispatcher = Deployment.Current.Dispatcher;
        public TimeSpan Interval { get; set; }
        public bool IsEnabled { get { return timer != null; } }
        public event EventHandler Tick;
        public void Start()
        {
            Stop();
            Timer t = null;
            t = timer = new Timer(_ => dispatcher.BeginInvoke(() => { if (timer == t) Tick?.Invoke(this, EventArgs.Empty); }), null, Interval, Interval);
        }
        public void Stop()
        {
            timer?.Dispose();
            timer = null;
        }
    }
}

namespace System.Windows.Messaging
{
    public class ListenFailedException : InvalidOperationException { }
    public class MessageReceivedEventArgs : EventArgs
    {
        public string Message { get; internal set; }
        public string Response { get; set; }
    }
    public class SendCompletedEventArgs : EventArgs
    {
        public string Message { get; internal set; }
        public string Response { get; internal set; }
        public Exception Error { get; internal set; }
    }

    /// <summary>Names map to a loopback TCP port, so only one process of this machine can listen on a name.</summary>
    static class LocalPort
    {
        public static int Of(string name)
        {
            uint h = 2166136261;
            foreach (char c in name) h = (h ^ c) * 16777619;
            return 20000 + (int)(h % 20000);
        }
    }

    public class LocalMessageReceiver
    {
        readonly string name;
        public LocalMessageReceiver(string receiverName) { name = receiverName; }
        public event EventHandler<MessageReceivedEventArgs> MessageReceived;

        public void Listen()
        {
            var listener = new TcpListener(IPAddress.Loopback, LocalPort.Of(name));
            try { listener.Start(); }
            catch (SocketException) { throw new ListenFailedException(); }
            var dispatcher = Deployment.Current.Dispatcher;
            new Thread(() =>
            {
                for (;;)
                {
                    using (TcpClient client = listener.AcceptTcpClient())
                    {
                        var stream = client.GetStream();
                        var e = new MessageReceivedEventArgs { Message = new StreamReader(stream).ReadLine() };
                        var handled = new ManualResetEvent(false);
                        dispatcher.BeginInvoke(() =>
                        {
                            try { MessageReceived?.Invoke(this, e); }
                            finally { handled.Set(); }
                        });
                        handled.WaitOne();
                        try
                        {
                            byte[] b = Encoding.UTF8.GetBytes((e.Response ?? "") + "\n");
                            stream.Write(b, 0, b.Length);
                            // The sender closes first, so this port is not held after the listener ends.
                            stream.ReadByte();
                        }
                        catch (IOException) { }
                    }
                }
            }) { IsBackground = true }.Start();
        }
    }

    public class LocalMessageSender
    {
        readonly string name;
        public LocalMessageSender(string receiverName) { name = receiverName; }
        public event EventHandler<SendCompletedEventArgs> SendCompleted;

        public void SendAsync(string message)
        {
            var dispatcher = Deployment.Current.Dispatcher;
            new Thread(() =>
            {
                var e = new SendCompletedEventArgs { Message = message };
                try
                {
                    using (var client = new TcpClient())
                    {
                        client.Connect(IPAddress.Loopback, LocalPort.Of(name));
                        var stream = client.GetStream();
                        // Each side reads the other with a single ReadLine, so a message or
                        // response containing a line break arrives only up to that break. The
                        // Silverlight class delivers the whole string.
                        byte[] b = Encoding.UTF8.GetBytes(message + "\n");
                        stream.Write(b, 0, b.Length);
                        e.Response = new StreamReader(stream).ReadLine();
                    }
                }
                catch (Exception ex) { e.Error = ex; }
                dispatcher.BeginInvoke(() => SendCompleted?.Invoke(this, e));
            }) { IsBackground = true }.Start();
        }
    }
}

namespace System.IO.IsolatedStorage
{
    /// <summary>
    /// Kept in a per-user file for the application's origin, under $SL_STORAGE (default
    /// ~/.sllauncher); doubles, uints, bools and strings keep their types.
    /// </summary>
    public class IsolatedStorageSettings
    {
        static IsolatedStorageSettings current;
        readonly string file;
        readonly Dictionary<string, object> values = new Dictionary<string, object>();

        IsolatedStorageSettings(string file)
        {
            this.file = file;
            if (!File.Exists(file)) return;
            foreach (string line in File.ReadAllLines(file))
            {
                string[] p = line.Split('\t');
                string v = Uri.UnescapeDataString(p[2]);
                values[Uri.UnescapeDataString(p[0])] = p[1] == "d" ? double.Parse(v, CultureInfo.InvariantCulture) : p[1] == "u" ? uint.Parse(v) : p[1] == "b" ? bool.Parse(v) : (object)v;
            }
        }

        internal static string StorageFile(Uri origin)
        {
            string dir = Environment.GetEnvironmentVariable("SL_STORAGE");
            if (string.IsNullOrEmpty(dir)) dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".sllauncher");
            Directory.CreateDirectory(dir);
            string app = origin.GetLeftPart(UriPartial.Path);
            return Path.Combine(dir, new string(app.Select(c => char.IsLetterOrDigit(c) || c == '.' ? c : '_').ToArray()));
        }

        public static IsolatedStorageSettings ApplicationSettings
        {
            get
            {
                string file = StorageFile(System.Windows.Application.Current.Host.Source) + ".settings";
                if (current == null || current.file != file) current = new IsolatedStorageSettings(file);
                return current;
            }
        }

        public object this[string key]
        {
            get
            {
                object v;
                if (!values.TryGetValue(key, out v)) throw new KeyNotFoundException(key);
                return v;
            }
            set { values[key] = value; }
        }
        public bool Contains(string key) { return values.ContainsKey(key); }
        public bool Remove(string key) { return values.Remove(key); }

        public void Save()
        {
            File.WriteAllLines(file, values.Select(kv =>
            {
                // Values that are not double, uint or bool are written with Convert.ToString and
                // come back from the file as strings. Silverlight's settings keep other
                // serializable types as they were.
                string t = kv.Value is double ? "d" : kv.Value is uint ? "u" : kv.Value is bool ? "b" : "s";
                return Uri.EscapeDataString(kv.Key) + "\t" + t + "\t" + Uri.EscapeDataString(Convert.ToString(kv.Value, CultureInfo.InvariantCulture));
            }));
        }
    }
}

namespace System.Net.Browser
{
    public static class WebRequestCreator
    {
        /// <summary>The framework's own HttpWebRequest.</summary>
        public static IWebRequestCreate ClientHttp { get; } = new ClientHttpCreator();
        class ClientHttpCreator : IWebRequestCreate
        {
            public WebRequest Create(Uri uri)
            {
                return (WebRequest)Activator.CreateInstance(typeof(HttpWebRequest), BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, new object[] { uri }, null);
            }
        }
    }
}

namespace System.Windows.Browser
{
    /// <summary>The HTML bridge: in browser each call prints "[page] ..."; out of browser it is off and throws.</summary>
    public static class HtmlPage
    {
        internal static readonly List<EventHandler<HtmlEventArgs>> message_handlers = new List<EventHandler<HtmlEventArgs>>();
        internal static void Call(string what)
        {
            if (Application.Current.IsRunningOutOfBrowser) throw new InvalidOperationException("The HTML bridge is not enabled out of browser.");
            Launcher.Print("[page] " + what);
        }
        public static HtmlWindow Window { get; } = new HtmlWindow();
        public static HtmlDocument Document { get; } = new HtmlDocument();
        public static BrowserInformation BrowserInformation
        {
            get
            {
                Call("navigator");
                return new BrowserInformation();
            }
        }
    }

    public class BrowserInformation
    {
        /// <summary>
        /// A fixed name and this assembly's version take the place of the real browser's name and
        /// version that Silverlight reports.
        /// </summary>
        public string Name { get; } = "sllauncher";
        public Version BrowserVersion { get; } = typeof(BrowserInformation).Assembly.GetName().Version;
        public string Platform { get; } = Environment.OSVersion.Platform.ToString();
    }

    public class ScriptObject
    {
        internal Dictionary<string, object> properties = new Dictionary<string, object>();
        public object GetProperty(string name)
        {
            object v;
            return properties.TryGetValue(name, out v) ? v : null;
        }
    }

    public class HtmlEventArgs : EventArgs { public ScriptObject EventObject { get; internal set; } }

    public class HtmlWindow : ScriptObject
    {
        public void Navigate(Uri navigateToUri) { HtmlPage.Call("navigate " + navigateToUri); }
        /// <summary>
        /// Eval and Invoke always return null here, where the Silverlight bridge returns the
        /// script's result.
        /// </summary>
        public object Eval(string code) { HtmlPage.Call("eval " + code); return null; }
        public object Invoke(string name, params object[] args)
        {
            HtmlPage.Call(name + "(" + string.Join(", ", args.Select(a => Convert.ToString(a, CultureInfo.InvariantCulture))) + ")");
            return null;
        }
        public bool AttachEvent(string eventName, EventHandler<HtmlEventArgs> handler)
        {
            HtmlPage.Call("addEventListener " + eventName);
            if (eventName == "message") HtmlPage.message_handlers.Add(handler);
            return true;
        }
    }

    public class HtmlElement : ScriptObject
    {
        internal string tag;
        public void SetAttribute(string name, string value) { HtmlPage.Call(tag + "." + name + " = " + value); }
        public void SetStyleAttribute(string name, string value) { HtmlPage.Call(tag + ".style." + name + " = " + value); }
        public void AppendChild(HtmlElement element) { HtmlPage.Call(tag + ".appendChild " + element.tag); }
    }

    public class HtmlDocument : ScriptObject
    {
        public HtmlElement Body { get; } = new HtmlElement { tag = "body" };
        public void Submit() { HtmlPage.Call("document.submit"); }
        public HtmlElement CreateElement(string tagName) { HtmlPage.Call("createElement " + tagName); return new HtmlElement { tag = tagName }; }
    }

    public static class HttpUtility
    {
        public static string UrlDecode(string url) { return WebUtility.UrlDecode(url); }
        public static string UrlEncode(string url) { return WebUtility.UrlEncode(url); }
    }
}
