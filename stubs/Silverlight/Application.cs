// Stand-in for the Silverlight runtime: the application, its window, host and install state.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Interop;
using System.Windows.Threading;

namespace System.Windows
{
    public enum InstallState { NotInstalled, Installing, Installed, InstallFailed }
    public enum WindowState { Normal, Minimized, Maximized }
    public enum MessageBoxButton { OK, OKCancel }
    public enum MessageBoxResult { None, OK, Cancel }

    public class StartupEventArgs : EventArgs { public IDictionary<string, string> InitParams { get; internal set; } }
    public delegate void StartupEventHandler(object sender, StartupEventArgs e);
    public class ApplicationUnhandledExceptionEventArgs : EventArgs
    {
        public Exception ExceptionObject { get; internal set; }
        public bool Handled { get; set; }
    }
    public class CheckAndDownloadUpdateCompletedEventArgs : EventArgs
    {
        public bool UpdateAvailable { get; internal set; }
        public Exception Error { get; internal set; }
    }
    public delegate void CheckAndDownloadUpdateCompletedEventHandler(object sender, CheckAndDownloadUpdateCompletedEventArgs e);

    public class Deployment
    {
        public static Deployment Current { get; internal set; }
        public Dispatcher Dispatcher { get; internal set; }
    }

    public static class MessageBox
    {
        public static MessageBoxResult Show(string messageBoxText) { return Show(messageBoxText, "", MessageBoxButton.OK); }
        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button)
        {
            Launcher.Print("[MessageBox] " + caption + ": " + messageBoxText);
            // Only prints the text and always returns OK, unlike Silverlight, which shows a modal
            // dialog and returns the button the user pressed.
            return MessageBoxResult.OK;
        }
    }

    /// <summary>Title and size come from the application's out-of-browser window settings.</summary>
    public class Window
    {
        public double Top { get; set; } = 400;
        public double Left { get; set; } = 500;
        public double Width { get; set; } = (double?)Launcher.WindowSettings?.Attribute("Width") ?? 800;
        public double Height { get; set; } = (double?)Launcher.WindowSettings?.Attribute("Height") ?? 600;
        public WindowState WindowState { get; set; }
        public string Title { get; set; } = (string)Launcher.WindowSettings?.Attribute("Title") ?? "";
        public Visibility Visibility { get; set; }
        public void Show() { Visibility = Visibility.Visible; }
        public void Hide() { Visibility = Visibility.Collapsed; }
        /// <summary>
        /// Does nothing in this stub, unlike Silverlight, which brings the window to the front.
        /// </summary>
        public void Activate() { }
        /// <summary>Raises Exit and ends the application.</summary>
        public void Close() { Launcher.End(0); }
        internal string ScreenText { get { return "Window \"" + Title + "\" " + Left + "," + Top + " " + Width + "x" + Height + " " + WindowState + " " + Visibility; } }
    }

    public class Application
    {
        public Application()
        {
            Current = this;
            Host = new SilverlightHost { Source = Launcher.Origin };
            IsRunningOutOfBrowser = !Launcher.InBrowser;
            if (IsRunningOutOfBrowser) MainWindow = new Window();
            InstallState = File.Exists(InstalledMark) ? InstallState.Installed : InstallState.NotInstalled;
        }

        public static Application Current { get; private set; }
        public event StartupEventHandler Startup;
        public event EventHandler Exit;
        public event EventHandler<ApplicationUnhandledExceptionEventArgs> UnhandledException;
        public event EventHandler InstallStateChanged;
        public event CheckAndDownloadUpdateCompletedEventHandler CheckAndDownloadUpdateCompleted;
        public UIElement RootVisual { get; set; }
        public bool IsRunningOutOfBrowser { get; private set; }
        public Window MainWindow { get; private set; }
        public InstallState InstallState { get; private set; }
        public SilverlightHost Host { get; private set; }
        public ResourceDictionary Resources { get; set; } = new ResourceDictionary();

        string InstalledMark { get { return IO.IsolatedStorage.IsolatedStorageSettings.StorageFile(Host.Source) + ".installed"; } }

        internal void RaiseStartup(IDictionary<string, string> initParams) { Startup?.Invoke(this, new StartupEventArgs { InitParams = initParams }); }
        internal void RaiseExit() { Exit?.Invoke(this, EventArgs.Empty); }
        internal bool RaiseUnhandledException(Exception e)
        {
            var args = new ApplicationUnhandledExceptionEventArgs { ExceptionObject = e };
            UnhandledException?.Invoke(this, args);
            return args.Handled;
        }

        /// <summary>In browser only: NotInstalled, Installing, Installed, each change raised on the dispatcher.</summary>
        public bool Install()
        {
            if (IsRunningOutOfBrowser || InstallState != InstallState.NotInstalled) throw new InvalidOperationException("The application is already installed.");
            // No consent dialog is shown and true is always returned, unlike Silverlight, which
            // asks the user to confirm the install first.
            foreach (var s in new[] { InstallState.Installing, InstallState.Installed })
            {
                Deployment.Current.Dispatcher.BeginInvoke(() =>
                {
                    if (s == InstallState.Installed) File.WriteAllText(InstalledMark, Host.Source.ToString());
                    InstallState = s;
                    InstallStateChanged?.Invoke(this, EventArgs.Empty);
                });
            }
            return true;
        }

        /// <summary>Fetches Host.Source: an update is available when it differs from the running application assembly.</summary>
        public void CheckAndDownloadUpdateAsync()
        {
            string running = GetType().Assembly.Location;
            Uri source = Host.Source;
            new Thread(() =>
            {
                var e = new CheckAndDownloadUpdateCompletedEventArgs();
                try
                {
                    byte[] fetched = new WebClient().DownloadData(source);
                    // The fetched bytes are only compared and then dropped, unlike Silverlight,
                    // which keeps a newer version for the next start.
                    e.UpdateAvailable = !fetched.SequenceEqual(File.ReadAllBytes(running));
                }
                catch (Exception ex)
                {
                    e.Error = ex;
                }
                Deployment.Current.Dispatcher.BeginInvoke(() => CheckAndDownloadUpdateCompleted?.Invoke(this, e));
            }) { IsBackground = true }.Start();
        }

        /// <summary>Loads the XAML embedded in the component's assembly onto the component.</summary>
        public static void LoadComponent(object component, Uri resourceLocator)
        {
            string path = resourceLocator.OriginalString;
            string name = path.Substring(path.IndexOf(";component/") + ";component/".Length);
            using (var reader = new StreamReader(component.GetType().Assembly.GetManifestResourceStream(name)))
            {
                Markup.XamlReader.Apply(component, reader.ReadToEnd());
            }
        }
    }
}

namespace System.Windows.Interop
{
    public class SilverlightHost
    {
        public Uri Source { get; internal set; }
        public Content Content { get; } = new Content();
    }

    public class Content
    {
        bool full_screen;
        public double ActualWidth { get; internal set; }
        public double ActualHeight { get; internal set; }
        public event EventHandler FullScreenChanged;
        public bool IsFullScreen
        {
            get { return full_screen; }
            set { if (full_screen != value) { full_screen = value; FullScreenChanged?.Invoke(this, EventArgs.Empty); } }
        }
    }
}
