/*
 * Tracks whether the application needs an update and drives the platform's check-and-download.
 * StartCheck fetches a text file at the application's source path plus .ver.txt, reads its
 * current= and minimum= lines, and compares them with this assembly's file version to set Status.
 * StartUpdate asks the platform to download the update, and the completion handler reports the
 * result in a message box, closing the window where needed. Every change of Status raises
 * StatusChanged, and a ten-second timer aborts a request that has not answered.
 */
using System;
using System.IO;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Text.RegularExpressions;
using System.Windows.Threading;
using System.Reflection;

namespace DLPlayer
{
    public class UpdateCheck
    {
        const string ver_postfix = ".ver.txt";

        /// <summary>
        /// StartCheck acts only from Unknown, NoUpdate or UpdateExists, and StartUpdate only from
        /// UpdateExists or UpdateNeeded.
        /// </summary>
        public enum Status
        {
            Unknown,
            Checking,
            Updating,
            UpdateSucceded,
            UpdateFailed,
            NoUpdate,
            UpdateExists,
            UpdateNeeded,
        };

        /// <summary>
        /// Raised synchronously with null arguments on the thread that changed the status; setting
        /// the same value again raises nothing.
        /// </summary>
        public event RoutedEventHandler StatusChanged;
        Status _status;
        public Status status
        {
            get
            {
                return _status;
            }
            private set
            {
                if (_status != value)
                {
                    _status = value;
                    if (StatusChanged != null)
                    {
                        StatusChanged(this, null);
                    }
                }
            }
        }

        /// <summary>
        /// Versions read from the server file; each stays null when its line is absent or cannot be
        /// parsed.
        /// </summary>
        public Version ver_current { get; private set; }
        public Version ver_minimum { get; private set; }
        public Version ver_application { get; private set; }

        public UpdateCheck()
        {
            // The handler is attached for each instance and not detached in this code, so every
            // instance reacts to each completed update.
            Application.Current.CheckAndDownloadUpdateCompleted += new CheckAndDownloadUpdateCompletedEventHandler(Application_Current_CheckAndDownloadUpdateCompleted);

            status = Status.Unknown;

            ver_application = null;
            try
            {
                Assembly assembly = Assembly.GetExecutingAssembly();
                // A missing attribute or unparsable text leaves ver_application null, which makes
                // StartCheck do nothing.
                object[] attrs = assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyFileVersionAttribute), false);
                if (attrs != null && attrs.Length > 0)
                {
                    System.Reflection.AssemblyFileVersionAttribute ver_attr = attrs[0] as System.Reflection.AssemblyFileVersionAttribute;
                    ver_application = Version.Parse(ver_attr.Version);
                }
            }
            catch
            {
            }
        }

        void ShowOKMessageBox(string message)
        {
            MessageBox.Show(message, Application.Current.MainWindow.Title, MessageBoxButton.OK);
        }

        /// <summary>
        /// UpdateAvailable means a newer package was downloaded and applies on restart, so the user
        /// is told and the window is closed.
        /// </summary>
        void Application_Current_CheckAndDownloadUpdateCompleted(object sender, CheckAndDownloadUpdateCompletedEventArgs e)
        {
            bool is_ja = AppDL.ui_culture_is_ja;
            if (e.UpdateAvailable)
            {
                status = Status.UpdateSucceded;
                SmartDispatcher.BeginInvoke(() =>
                {
                    if (Environment.OSVersion.Platform == PlatformID.MacOSX)
                    {
                        string message = is_ja ? "更新を完了するため終了します" + Environment.NewLine + "再起動時にエラーが発生することがあります"
                                               : "Exit for completing update." + Environment.NewLine + "You may encounter OS Error while restarting application.";
                        ShowOKMessageBox(message);
                    }
                    else
                    {
                        string message = is_ja ? "更新を完了するため終了します" : "Exit for completing update.";
                        ShowOKMessageBox(message);
                    }
                    Application.Current.MainWindow.Close();
                });
            }
            else if (e.Error != null)
            {
                status = Status.UpdateFailed;
                // Only an outdated runtime forces a close; the other failures show a message and
                // leave the app running.
                if (e.Error is PlatformNotSupportedException)
                {
                    SmartDispatcher.BeginInvoke(() =>
                    {
                        string message = is_ja ? "更新のためには Silverlight の最新版をインストールする必要があります" + Environment.NewLine + "Silverlight の最新版をインストールしてからやり直してください"
                                               : "You must install Silverlight latest version before update." + Environment.NewLine + "Please install Silverlight latest version first.";
                        ShowOKMessageBox(message);
                        Application.Current.MainWindow.Close();
                    });
                }
                else if (e.Error is System.Security.SecurityException)
                {
                    SmartDispatcher.BeginInvoke(() =>
                    {
                        string message = is_ja ? "自動で更新することがきません" + Environment.NewLine + "一旦削除してから再インストールしてください"
                                               : "Cannot update within application." + Environment.NewLine + "Please uninstall and then install newer version.";
                        ShowOKMessageBox(message);
                    });
                }
                else
                {
                    SmartDispatcher.BeginInvoke(() =>
                    {
                        string message = is_ja ? "更新できませんでした" : "Update failed";
                        ShowOKMessageBox(message);
                    });
                }
            }
        }

        public void StartCheck()
        {
            if (ver_application != null)
            {
                // A call during Checking, Updating or after an update attempt starts no second
                // request.
                if (status == Status.Unknown || status == Status.NoUpdate|| status == Status.UpdateExists)
                {
                    // Old results are cleared so a file lacking a line cannot reuse a version from
                    // an earlier check.
                    ver_current = null;
                    ver_minimum = null;
                    // Query and fragment are dropped, so a source ending in Player.xap with a
                    // query gives a request for Player.xap.ver.txt without it.
                    string url_head = Application.Current.Host.Source.GetComponents(UriComponents.Scheme | UriComponents.UserInfo | UriComponents.Host | UriComponents.Port | UriComponents.Path, UriFormat.SafeUnescaped);
                    string url = url_head + ver_postfix;
                    status = Status.Checking;
                    GetConnection(url);
                }
            }
        }

        public void StartUpdate()
        {
            if (status == Status.UpdateExists || status == Status.UpdateNeeded)
            {
                status = Status.Updating;
                Application.Current.CheckAndDownloadUpdateAsync();
            }
        }

        static Regex current_regex = new Regex(@"current=(?<version>[0-9]+\.[0-9]+\.[0-9]+\.[0-9]+)", RegexOptions.IgnoreCase);
        static Regex minimum_regex = new Regex(@"minimum=(?<version>[0-9]+\.[0-9]+\.[0-9]+\.[0-9]+)", RegexOptions.IgnoreCase);

        /// <summary>
        /// A line is tried for current first, so a line holding both keys sets only ver_current;
        /// later matches overwrite earlier ones, and a part too large for Int32 makes Version.Parse
        /// throw, so that line is ignored.
        /// </summary>
        void parse_line(string str)
        {
            try
            {
                Match m = current_regex.Match(str);
                if (m.Success)
                {
                    ver_current = Version.Parse(m.Groups["version"].Value);
                }
                else
                {
                    m = minimum_regex.Match(str);
                    if (m.Success)
                    {
                        ver_minimum = Version.Parse(m.Groups["version"].Value);
                    }
                }
            }
            catch
            {
            }
        }

        HttpWebRequest conn = null;

        /// <summary>
        /// Set by the response callback so a later tick does not abort a finished request.
        /// </summary>
        bool _stopTimer = false;
        DispatcherTimer tmr;
        public void GetConnection(String url)
        {
            conn = WebRequest.Create(new Uri(url)) as HttpWebRequest;
            conn.Method = "GET";

            tmr = new DispatcherTimer();
            tmr.Interval = TimeSpan.FromSeconds(10);
            tmr.Tick += new EventHandler(tmr_Tick);

            _stopTimer = false;

            // If the callback runs before the tick, the tick only stops the timer; otherwise the
            // abort makes EndGetResponse throw a WebException without a response, which ends in
            // Unknown.
            conn.BeginGetResponse(ReadCallback, conn);
            tmr.Start();
        }

        void tmr_Tick(object sender, EventArgs e)
        {
            // Only the first tick acts, because the timer stops itself here, whether the
            // response has come or not.
            ((DispatcherTimer)sender).Stop();
            if (!_stopTimer)
            {
                conn.Abort();
            }
        }

        void ReadCallback(IAsyncResult asynchronousResult)
        {
            // Set before anything can fail, so even a failing response keeps the timeout from
            // aborting.
            _stopTimer = true;
            HttpWebRequest request = (HttpWebRequest)asynchronousResult.AsyncState;
            try
            {
                HttpWebResponse response = request.EndGetResponse(asynchronousResult) as HttpWebResponse;
                Stream streamResponse = response.GetResponseStream();
                StreamReader streamRead = new StreamReader(streamResponse);
                while (!streamRead.EndOfStream)
                {
                    string str = streamRead.ReadLine();
                    parse_line(str);
                }
                streamRead.Close();
                if (ver_application != null && ver_minimum != null && ver_application < ver_minimum)
                {
                    status = Status.UpdateNeeded;
                }
                else if (ver_application != null && ver_current != null && ver_application < ver_current)
                {
                    status = Status.UpdateExists;
                }
                else
                {
                    status = Status.NoUpdate;
                }
            }
            catch (System.Net.WebException exc)
            {
                try
                {
                    HttpWebResponse errRes = exc.Response as HttpWebResponse;
                    // A 404 means no version file is published and counts as no update; a missing
                    // response makes this line throw, falling through to Unknown.
                    if (errRes.StatusCode == HttpStatusCode.NotFound)
                    {
                        status = Status.NoUpdate;
                        return;
                    }
                }
                catch
                {
                }
                status = Status.Unknown;
            }
            catch (System.Exception)
            {
                // Any other failure leaves the state Unknown, from which StartCheck may run again.
                status = Status.Unknown;
            }
        }
    }
}
