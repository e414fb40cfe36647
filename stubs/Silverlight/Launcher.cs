// Stand-in for Silverlight's out-of-browser launcher: starts an application assembly, runs its
// dispatcher, lays out and prints its element tree as text and takes typed commands.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Browser;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using System.Xml.Linq;

[assembly: InternalsVisibleTo("SMF")]

namespace System.Windows
{
    public static class Launcher
    {
        internal static Uri Origin;
        internal static bool InBrowser;
        internal static XElement WindowSettings;
        static TextWriter output = Console.Out;
        static BlockingCollection<string> lines;
        static Dispatcher dispatcher;
        static bool ended;
        static int exit_code;

        /// <summary>sllauncher.exe [/browser] [/origin:URL] [/initParams:k=v,k=v] APP.dll</summary>
        public static int Main(string[] args)
        {
            int rc = Run(args, Console.In, Console.Out);
            Environment.Exit(rc);
            return rc;
        }

        /// <summary>Runs the application on the calling thread until it ends; returns the exit code.</summary>
        public static int Run(string[] args, TextReader input, TextWriter screen)
        {
            string app_path = null;
            var init_params = new Dictionary<string, string>();
            InBrowser = false;
            Origin = null;
            foreach (string a in args)
            {
                if (a.Equals("/browser", StringComparison.OrdinalIgnoreCase)) InBrowser = true;
                else if (a.StartsWith("/origin:", StringComparison.OrdinalIgnoreCase)) Origin = new Uri(a.Substring(8));
                else if (a.StartsWith("/initParams:", StringComparison.OrdinalIgnoreCase))
                {
                    foreach (string kv in a.Substring(12).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                        init_params[kv.Split('=')[0]] = kv.Substring(kv.IndexOf('=') + 1);
                }
                else app_path = a;
            }
            Origin = Origin ?? new Uri("http://localhost:8000/" + Path.GetFileNameWithoutExtension(app_path) + ".xap");
            output = screen;
            ended = false;
            exit_code = 0;
            Popup.open.Clear();
            ChildWindow.shown.Clear();
            HtmlPage.message_handlers.Clear();
            lines = new BlockingCollection<string>();
            dispatcher = new Dispatcher();
            Deployment.Current = new Deployment { Dispatcher = dispatcher };

            // This loads the single assembly file named on the command line, where the real
            // launcher runs an installed .xap package. OutOfBrowserSettings.xml is therefore read
            // from that assembly's manifest resources.
            Assembly assembly = Assembly.LoadFrom(app_path);
            using (Stream settings = assembly.GetManifestResourceStream("OutOfBrowserSettings.xml"))
            {
                WindowSettings = settings == null ? null : XElement.Load(settings).Descendants().FirstOrDefault(e => e.Name.LocalName == "WindowSettings");
            }
            // The application class is taken to be the first type that derives from Application,
            // not the EntryPointType named in AppManifest.xaml as in Silverlight. An assembly with
            // no such type makes First throw here.
            Type type = assembly.GetTypes().First(t => typeof(Application).IsAssignableFrom(t));
            var app = (Application)Activator.CreateInstance(type);
            dispatcher.BeginInvoke(() => app.RaiseStartup(init_params));
            var my_lines = lines;
            var my_dispatcher = dispatcher;
            new Thread(() =>
            {
                string line;
                while ((line = input.ReadLine()) != null)
                {
                    my_lines.Add(line);
                    my_dispatcher.BeginInvoke(ProcessLine);
                }
                my_lines.CompleteAdding();
                my_dispatcher.BeginInvoke(() => Command("close"));
            }) { IsBackground = true }.Start();

            while (!ended)
            {
                Action action = dispatcher.queue.Take();
                try
                {
                    action();
                    if (!ended) Layout();
                }
                catch (Exception e)
                {
                    Exception ex = e is TargetInvocationException ? e.InnerException : e;
                    if (!app.RaiseUnhandledException(ex))
                    {
                        Print("[unhandled] " + ex);
                        End(1);
                    }
                }
            }
            return exit_code;
        }

        /// <summary>Raises Exit once and ends the dispatcher loop.</summary>
        internal static void End(int code)
        {
            if (ended) return;
            ended = true;
            exit_code = code;
            Application.Current.RaiseExit();
        }

        internal static void Print(string text)
        {
            lock (output)
            {
                output.WriteLine(text);
                output.Flush();
            }
        }

        /// <summary>The next typed line, for a dialog that asks for one; null at the end of input.</summary>
        internal static string NextInputLine()
        {
            try { return lines.Take(); }
            catch (InvalidOperationException) { return null; }
        }

        static IEnumerable<UIElement> Roots()
        {
            return new[] { Application.Current.RootVisual }.Concat(Popup.open).Concat(ChildWindow.shown).Where(r => r != null).ToList();
        }

        static IEnumerable<UIElement> Visible(UIElement e)
        {
            if (e.Visibility != Visibility.Visible) return Enumerable.Empty<UIElement>();
            return new[] { e }.Concat(e.VisualChildren.ToList().SelectMany(Visible));
        }

        /// <summary>The visible elements, the topmost root (a shown ChildWindow, an open Popup) first.</summary>
        static IEnumerable<UIElement> TopmostVisible() { return Roots().Reverse().SelectMany(Visible); }

        static IEnumerable<UIElement> All(UIElement e) { return new[] { e }.Concat(e.VisualChildren.ToList().SelectMany(All)); }

        /// <summary>Applies templates not yet applied and sets the actual sizes of the visible tree.</summary>
        static void Layout()
        {
            var app = Application.Current;
            double w = app.MainWindow != null ? app.MainWindow.Width : 800, h = app.MainWindow != null ? app.MainWindow.Height : 600;
            app.Host.Content.ActualWidth = w;
            app.Host.Content.ActualHeight = h;
            foreach (UIElement root in Roots()) Measure(root, w, h);
        }

        /// <summary>
        /// There is no real measure or arrange pass. Each visible element gets its own Width and
        /// Height where they are set, and otherwise its parent's full size, so margins, alignment
        /// and panel stacking never change an ActualWidth or ActualHeight as they would in
        /// Silverlight. For example, two auto-sized children of a StackPanel in an 800 by 600
        /// window both get 800 by 600.
        /// </summary>
        static void Measure(UIElement e, double w, double h)
        {
            if (e.Visibility != Visibility.Visible) return;
            (e as Control)?.ApplyTemplate();
            var f = e as FrameworkElement;
            if (f != null)
            {
                w = double.IsNaN(f.Width) ? w : f.Width;
                h = double.IsNaN(f.Height) ? h : f.Height;
                bool changed = f.ActualWidth != w || f.ActualHeight != h;
                f.ActualWidth = w;
                f.ActualHeight = h;
                if (changed) f.RaiseSizeChanged();
            }
            foreach (UIElement c in e.VisualChildren.ToList()) Measure(c, w, h);
        }

        static void PrintScreen()
        {
            var app = Application.Current;
            var text = new List<string> { "--- screen" + (app.Host.Content.IsFullScreen ? " (full screen)" : "") };
            if (app.MainWindow != null) text.Add(app.MainWindow.ScreenText);
            foreach (UIElement root in Roots()) Describe(root, 0, text);
            text.Add("---");
            Print(string.Join(Environment.NewLine, text));
        }

        static void Describe(UIElement e, int depth, List<string> text)
        {
            if (e.Visibility != Visibility.Visible) return;
            var f = e as FrameworkElement;
            string line = new string(' ', depth * 2) + e.GetType().Name;
            if (!string.IsNullOrEmpty(f?.Name)) line += " #" + f.Name;
            if (e.row != null) line += " [row " + e.row + "]";
            if (e.Opacity != 1) line += " [opacity " + e.Opacity + "]";
            if (f != null && !f.Margin.Equals(new Thickness())) line += " [margin " + f.Margin + "]";
            if (e.ScreenText != null) line += " \"" + e.ScreenText + "\"";
            text.Add(line);
            foreach (UIElement c in e.VisualChildren.ToList()) Describe(c, depth + 1, text);
        }

        static void ProcessLine()
        {
            string line;
            if (lines.TryTake(out line))
            {
                Command(line.Trim());
                if (!ended) Layout();
                if (!ended) PrintScreen();
            }
        }

        static UIElement Find(string what)
        {
            return TopmostVisible().FirstOrDefault(e => (e as FrameworkElement)?.Name == what || e.ScreenText == what);
        }

        static void Command(string line)
        {
            int sp = line.IndexOf(' ');
            string cmd = sp < 0 ? line : line.Substring(0, sp), arg = sp < 0 ? "" : line.Substring(sp + 1).Trim();
            var app = Application.Current;
            switch (cmd)
            {
                case "":
                    break;
                case "click":
                    UIElement target = Find(arg);
                    if (target != null) target.CommandClick();
                    else Print("[launcher] nothing to click: " + arg);
                    break;
                case "select":
                    ListBox list = TopmostVisible().OfType<ListBox>().FirstOrDefault(l => l.Items.Any(i => Text(i) == arg));
                    if (list == null)
                    {
                        Print("[launcher] no list item: " + arg);
                        break;
                    }
                    object item = list.Items.First(i => Text(i) == arg);
                    list.SelectedItem = item;
                    (item as UIElement)?.CommandClick();
                    break;
                case "check":
                    TopmostVisible().OfType<CheckBox>().FirstOrDefault(c => (string)c.Content == arg)?.CommandClick();
                    break;
                case "drop":
                    UIElement drop = Visible(app.RootVisual).LastOrDefault(e => e.AllowDrop);
                    drop?.RaiseDrop(new DragEventArgs { Data = new DataObject(arg.Split('|').Select(p => new FileInfo(p)).ToArray()) });
                    break;
                case "volume":
                    foreach (UIElement e in Roots().SelectMany(Visible)) e.CommandVolume(double.Parse(arg, Globalization.CultureInfo.InvariantCulture));
                    break;
                case "shift":
                    Keyboard.Modifiers = ModifierKeys.Shift;
                    try { Command(arg); }
                    finally { Keyboard.Modifiers = ModifierKeys.None; }
                    break;
                case "fullscreen":
                    app.Host.Content.IsFullScreen = !app.Host.Content.IsFullScreen;
                    break;
                case "message":
                    int o = arg.IndexOf(' ');
                    var ev = new HtmlEventArgs { EventObject = new ScriptObject() };
                    ev.EventObject.properties["origin"] = o < 0 ? arg : arg.Substring(0, o);
                    ev.EventObject.properties["data"] = o < 0 ? "" : arg.Substring(o + 1);
                    foreach (var handler in HtmlPage.message_handlers.ToList()) handler(HtmlPage.Window, ev);
                    break;
                case "notify":
                    foreach (WebBrowser wb in Roots().SelectMany(All).OfType<WebBrowser>()) wb.RaiseScriptNotify(arg);
                    break;
                case "close":
                    if (app.MainWindow != null) app.MainWindow.Close();
                    else End(0);
                    break;
                default:
                    Print("[launcher] unknown command: " + cmd);
                    break;
            }
        }

        static string Text(object item) { return item is UIElement ? ((UIElement)item).ScreenText : Convert.ToString(item); }
    }
}
