/*
 * Sets up the application's startup, exit and unhandled-error handling. Out of browser it hides
 * the main window and routes http and https requests through the client stack. It then waits for
 * AppSingleton to make this the only running instance before restoring the window, reading
 * launcher query parameters, choosing between the file list and a bare player, and starting an
 * update check. In the browser it shows the install page instead, with redirect targets taken from
 * the init parameters. The static fields (features, the language flag, file mode, the player page)
 * are shared state, and save_data_handler is the common save hook raised on exit or when another
 * instance takes over.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Interop;
using System.Windows.Messaging;
using Microsoft.SilverlightMediaFramework.Core;
using Microsoft.SilverlightMediaFramework.Core.Media;
using Microsoft.SilverlightMediaFramework.Plugins;
using Microsoft.SilverlightMediaFramework.Plugins.Primitives;
using Microsoft.SilverlightMediaFramework.Utilities.Extensions;
using System.Windows.Browser;
using Garteria;

namespace DLPlayer
{
    public class AppDL
    {
        /// <summary>
        /// Created on the first Startup only; it feeds the language choice and is passed to every
        /// PlayerTool call.
        /// </summary>
        static Features features;
        public static UpdateCheck update_check;

        /// <summary>
        /// Only subscribes to the three application events, so this object must exist before the
        /// application raises Startup.
        /// </summary>
        public AppDL(Application App)
        {
            App.Startup += new StartupEventHandler(App_Startup);
            App.Exit += new EventHandler(App_Exit);
            App.UnhandledException += new EventHandler<ApplicationUnhandledExceptionEventArgs>(App_UnhandledException);
        }

        /// <summary>
        /// Starts with an empty delegate so DoSave can raise it with no subscribers; the
        /// window-placement saver is added only once the singleton check has passed.
        /// </summary>
        static public event EventHandler save_data_handler = delegate { };
        /// <summary>
        /// Picks Japanese or English for every message and label. For example, CanUseMultiLanguage
        /// false gives Japanese whatever the culture; true with culture "en" gives English.
        /// </summary>
        static public bool ui_culture_is_ja{get;set;}
        public static bool is_not_installable = false;
        public static bool is_no_file_list = false;

        private void App_Startup(object sender, StartupEventArgs e)
        {
            if (features == null)
            {
                features = new Features();
                // Computed inside the null check, so the flag is fixed by the first startup only.
                ui_culture_is_ja = (features.CanUseMultiLanguage == false) || (System.Threading.Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName == "ja");
            }
            var app = Application.Current;
            // The root must be in place before any SwitchControl call below puts a page into it.
            app.RootVisual = new UserControlContainer();
            // Initialized before any BeginInvoke through it, including those queued from the
            // AppSingleton worker thread.
            System.Windows.Threading.SmartDispatcher.Initialize();
            if (app.IsRunningOutOfBrowser)
            {//install from html then run desktop
                var w = Application.Current.MainWindow;
                //（下）エラーで終了した場合に画面が開かなくなるのを防止する
                bool show_hide_main = (w.Visibility != Visibility.Collapsed);
                if (show_hide_main)
                {
                    w.Hide();//開かないように設定しているときにコードからの Showを行うと、.xapファイルとアプリケーション画面が永続的に残る現象が起きる。上記のフラグを保持しておいて、処理を進めてから最終的に開くかどうかを決める必要がある
                }
                // With these registrations, WebRequest.Create on either scheme, as in the license
                // acquirer, uses the client HTTP stack.
                WebRequest.RegisterPrefix("http://", System.Net.Browser.WebRequestCreator.ClientHttp);
                WebRequest.RegisterPrefix("https://", System.Net.Browser.WebRequestCreator.ClientHttp);
                // The callback runs on the UI thread only after this process owns the singleton
                // listener. Its order matters: the placement is restored, and
                // need_save_window_placement set, before the saver subscribes, and
                // CheckFromLauncher must set is_file_mode before the test below.
                singleton = new AppSingleton(() =>
                {
                    RestoreWindowPlacement(show_hide_main);
                    save_data_handler += new EventHandler(AppDL_save_data);
                    CheckFromLauncher();
                    if (!is_file_mode)
                    {
                        UserControlContainer.SwitchControl(new FileListPage());
                    }
                    if (update_check == null)
                    {
                        update_check = new UpdateCheck();
                        // A launcher start still gets an UpdateCheck object, but no status handler
                        // and no check is started.
                        if (!is_from_launchaer)
                        {
                            update_check.StatusChanged += new RoutedEventHandler(UpdateCheck_StatusChanged);
                            update_check.StartCheck();
                        }
                    }
                });
                singleton.Start();
            }
            else
            {
                if (!is_not_installable)
                {
                    app.InstallStateChanged += new EventHandler(App_InstallStateChanged);
                    var initParams = e.InitParams;
                    // A missing key leaves the matching URL field null.
                    initParams.TryGetValue("Installed", out InstalledUrl);
                    initParams.TryGetValue("InstallSucceeded", out InstallSucceededUrl);
                    initParams.TryGetValue("InstallFailed", out InstallFailedUrl);
                    // An installed app is redirected to the "Installed" page; the install page is
                    // still switched in afterwards.
                    if (app.InstallState == InstallState.Installed)
                    {
                        try
                        {
                            // Redirect to the "Installed" page if the user has already installed the application.
                            HtmlPage.Window.Navigate(new Uri(InstalledUrl, UriKind.RelativeOrAbsolute));
                        }
                        catch (System.Exception)
                        {
                        }
                    }
                    UserControlContainer.SwitchControl(new InstallPage());
                }
                else
                {
                    app.RootVisual.Visibility = Visibility.Collapsed;
                }
            }
        }
        void AppDL_save_data(object sender, EventArgs e)
        {
            SaveWindowPlacement();
        }
        /// <summary>
        /// Acts only on UpdateNeeded. It shows the notice on the UI thread and starts the update
        /// after the user closes the modal box.
        /// </summary>
        void UpdateCheck_StatusChanged(object sender, RoutedEventArgs e)
        {
            if (update_check.status == UpdateCheck.Status.UpdateNeeded)
            {
                System.Windows.Threading.SmartDispatcher.BeginInvoke(() =>
                    {
                        string mes;
                        if (ui_culture_is_ja)
                        {
                            mes = "重要な更新が見つかりました" + Environment.NewLine + "すぐに更新を開始します";
                        }
                        else
                        {
                            mes = "Important update available." + Environment.NewLine + "Begin update right now.";
                        }
                        MessageBox.Show(mes, Application.Current.MainWindow.Title, MessageBoxButton.OK);
                        update_check.StartUpdate();
                    });
            }
        }

        /// <summary>
        /// Saves only out of browser, the only mode in which the placement saver is subscribed.
        /// </summary>
        void App_Exit(object sender, EventArgs e)
        {
            if (Application.Current.IsRunningOutOfBrowser)
            {
                DoSave(this);
            }
        }

        /// <summary>
        /// Raised from App_Exit and from AppSingleton when a newer instance asks this one to close.
        /// </summary>
        public static void DoSave(object sender)
        {
            save_data_handler(sender, null);
        }



        #region window placement
        /// <summary>
        /// The minimum is 200 by 150. For example, 180 by 600 fails and 800 by 600 passes.
        /// </summary>
        bool IsValidSize(double width, double height)
        {
            return width >= 200 && height >= 150;
        }

        /// <summary>
        /// Reads five stored keys. A missing key makes the indexer throw, and a value of the wrong
        /// type becomes null through the as-cast; either case falls back to the default placement.
        /// </summary>
        private void RestoreWindowPlacement(bool show_hide_main)
        {
            var w = Application.Current.MainWindow;

            bool ok = false;
            try
            {
                // Retrieve isolated storage settings
                var iss = System.IO.IsolatedStorage.IsolatedStorageSettings.ApplicationSettings;
                double? top = iss["WindowTop"] as double?;
                double? left = iss["WindowLeft"] as double?;
                double? width = iss["WindowWidth"] as double?;
                double? height = iss["WindowHeight"] as double?;
                uint? state = iss["WindowState"] as uint?;

                // If all values are available, apply them to main window
                if (top != null && left != null && width != null && height != null && state != null
                    && IsValidSize(width.Value, height.Value))
                {
                    w.Top = top.Value;
                    w.Left = left.Value;
                    w.Width = width.Value;
                    w.Height = height.Value;
                    w.WindowState = (WindowState)state.Value;
                    ok = true;
                }
            }
            catch
            {
                // To avoid crashes, all errors are ignored
            }
            if (!ok)
            {
                // The fallback moves the window up and left and sets it to 800 by 600. For
                // example, Left 500 and Top 400 become 100 and 100.
                w.Left -= 400;
                w.Top -= 300;
                w.Width = 800;
                w.Height = 600;
            }
            if (show_hide_main)
            {
                w.Show();
                try
                {
                    w.Activate();//フォーカスがない場合があるので
                }
                catch
                {
                }
            }
            // Set whether or not stored values were applied, so the next save always writes the
            // current placement.
            need_save_window_placement = true;
        }

        /// <summary>
        /// True only between a restore and the next save. Because the save clears it, repeated
        /// DoSave calls, such as a takeover followed by Exit, write only once.
        /// </summary>
        bool need_save_window_placement = false;
        private void SaveWindowPlacement()
        {
            if (!need_save_window_placement)//ウインドウを一度も操作していない場合は保存しない（初期値を再び保存してしまうのを防止する）
                return;

            // Exit full-screen mode (saving window in full-screen mode would be bad)
            if (Application.Current.Host.Content.IsFullScreen)
                Application.Current.Host.Content.IsFullScreen = false;

            // Retrieve isolated storage settings and application main window
            System.IO.IsolatedStorage.IsolatedStorageSettings iss = System.IO.IsolatedStorage.IsolatedStorageSettings.ApplicationSettings;
            Window w = Application.Current.MainWindow;

            // Save window placement data
            if (IsValidSize(w.Width, w.Height))
            {
                iss["WindowTop"] = w.Top;
                iss["WindowLeft"] = w.Left;
                iss["WindowWidth"] = w.Width;
                iss["WindowHeight"] = w.Height;
                // Stored as uint to match the uint? cast in RestoreWindowPlacement; a different
                // boxed type would read back as null and trigger the fallback.
                iss["WindowState"] = (uint)w.WindowState;
                iss.Save();
            }
            need_save_window_placement = false;
        }
        #endregion

        #region install 
        /// <summary>
        /// Installed goes to the success URL and InstallFailed to the failure URL. NotInstalled
        /// submits the page's document, and any other state, such as Installing, is ignored.
        /// </summary>
        void App_InstallStateChanged(object sender, EventArgs e)
        {
            var appInstallState = Application.Current.InstallState;
            try
            {
                if (appInstallState == InstallState.Installed)
                {
                    HtmlPage.Window.Navigate(new Uri(InstallSucceededUrl, UriKind.RelativeOrAbsolute));
                }
                else if (appInstallState == InstallState.InstallFailed)
                {
                    HtmlPage.Window.Navigate(new Uri(InstallFailedUrl, UriKind.RelativeOrAbsolute));
                }
                else if (appInstallState == InstallState.NotInstalled)
                {
                    HtmlPage.Document.Submit();
                }
            }
            catch (Exception)
            {
                // to avoid javascript exception.
            }
        }

        private string InstalledUrl;
        private string InstallSucceededUrl;
        private string InstallFailedUrl;
        private AppSingleton singleton;
        #endregion

        /// <summary>
        /// Without a debugger the error is marked handled so the app keeps running, and it is
        /// reported to the page later. With a debugger attached it stays unhandled.
        /// </summary>
        private void App_UnhandledException(object sender, ApplicationUnhandledExceptionEventArgs e)
        {
            if (!Debugger.IsAttached)
            {
                e.Handled = true;
                Deployment.Current.Dispatcher.BeginInvoke(() => ReportErrorToDOM(e));
            }
        }

        private void ReportErrorToDOM(ApplicationUnhandledExceptionEventArgs e)
        {
            try
            {
                string errorMsg = e.ExceptionObject.Message + e.ExceptionObject.StackTrace;
                // Double quotes become single quotes so the JavaScript string literal stays
                // closed, and CRLF becomes a literal \n escape. For example, Bad "x" CRLF at
                // becomes Bad 'x'\nat.
                errorMsg = errorMsg.Replace('"', '\'').Replace("\r\n", "\\n");

                HtmlPage.Window.Eval("throw new Error(\"Unhandled Error in Silverlight Application " + errorMsg + "\");");
            }
            catch (Exception)
            {
            }
        }

        #region from launcher
        public static bool is_from_launchaer = false;
        public static string filepath_from_launcher = null;
        static bool is_file_mode = false;
        /// <summary>
        /// Parses the query of the xap's own URL. Any sll parameter only marks a launcher start,
        /// while filepath also supplies a URL-decoded path. For example,
        /// ?a=1&amp;filepath=C%3A%5Cm.wmv&amp;x=2 gives C:\m.wmv, because the value stops at the
        /// next '&amp;'.
        /// </summary>
        private void CheckFromLauncher()
        {
            var qs = Application.Current.Host.Source.Query;
            if (!String.IsNullOrEmpty(qs))
            {
                {
                    var re = new System.Text.RegularExpressions.Regex(@"[?&]sll=(?<sll>[^&]*)(?:&.*)?$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    var ma = re.Match(qs);
                    if (ma.Success)
                    {
                        is_from_launchaer = true;
                    }
                }
                {
                    var re = new System.Text.RegularExpressions.Regex(@"[?&]filepath=(?<filepath>[^&]*)(?:&.*)?$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    var ma = re.Match(qs);
                    if (ma.Success)
                    {
                        is_from_launchaer = true;
                        filepath_from_launcher = HttpUtility.UrlDecode(ma.Groups["filepath"].Value);
                    }
                }
            }

            // && binds tighter than ||, so this reads is_no_file_list || (launcher start &&
            // HideFileListFromLauncher).
            if (is_no_file_list || is_from_launchaer && features.HideFileListFromLauncher)
            {
                is_file_mode = true;//no file list mode
                // The menu has two entries, with labels in the chosen language; ListBoxMenu runs
                // the paired action.
                List<Tuple<string, Action>> menu = new List<Tuple<string, Action>>()
                {
                    new Tuple<string, Action>(ui_culture_is_ja?"ファイルを開く...":"Open File...", () => DoOpenFile()),
                    new Tuple<string, Action>(ui_culture_is_ja?"設定...":"Settings...", () => DoSettings())
                };
                lb_menu = new ListBoxMenu(menu);
                player_page = PlayerTool.CreatePlayerPage(features);
                player_page.AllowDrop = true;
                player_page.Drop += new DragEventHandler(player_page_Drop);
                // In this mode the player's return button opens the menu rather than a file list.
                player_page.Player.ReturnClick += new RoutedEventHandler(Player_ReturnClick);
                UserControlContainer.SwitchControl(player_page);
                if (!String.IsNullOrEmpty(filepath_from_launcher))
                {
                    StartPlayer(filepath_from_launcher);
                }
            }
        }

        /// <summary>
        /// Ignored while the player is opening, individualizing or playing a clip. Otherwise
        /// playback pauses, and the menu opens at the button's top-right corner mapped into root
        /// coordinates; a 40-wide button maps the point (40, 0).
        /// </summary>
        void Player_ReturnClick(object sender, RoutedEventArgs e)
        {
            switch (player_page.Player.PlayState)
            {
                case MediaPluginState.Opening:
                case MediaPluginState.Individualizing:
                case MediaPluginState.ClipPlaying:
                    break;
                default:
                    player_page.Player.Pause();
                    Button fe = (Button)sender;
                    GeneralTransform gt = fe.TransformToVisual(Application.Current.RootVisual as UIElement);
                    Point current = gt.Transform(new Point(fe.Width, 0));
                    lb_menu.Open(current);
                    break;
            }
        }

        private void DoOpenFile()
        {
            FileInfo file = ChooseFile();
            if (file != null)
            {
                StartPlayer(file.FullName);
            }
        }

        /// <summary>
        /// Asks for one movie file; null when the dialog is cancelled. The file list asks through
        /// it too.
        /// </summary>
        internal static FileInfo ChooseFile()
        {
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.Filter = ui_culture_is_ja ? "DRM動画ファイル (*.wspyv), WMVファイル (*.wmv)|*.wspyv;*.wmv|すべてのファイル (*.*)|*.*" : "DRM Movie Files (*.wspyv), WMV Files (*.wmv)|*.wspyv;*.wmv|All Files (*.*)|*.*";
            ofd.FilterIndex = 1;
            ofd.Multiselect = false;
            if (ofd.ShowDialog() == true)
            {
                return ofd.File;
            }
            return null;
        }

        /// <summary>
        /// The settings window's Closed handler does nothing, so nothing here reacts to closing it.
        /// </summary>
        private void DoSettings()
        {
            CWPlayerSettings settings = new CWPlayerSettings();
            settings.Closed += new EventHandler(Settings_Closed);
            settings.Show();
        }

        void Settings_Closed(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Only the first dropped file is played. A drop with no files is left unhandled.
        /// </summary>
        void player_page_Drop(object sender, DragEventArgs e)
        {
            if (e.Data != null)
            {
                var files = e.Data.GetData(DataFormats.FileDrop) as FileInfo[];
                if (files != null && files.Length > 0)
                {
                    StartPlayer(files[0].FullName);
                    e.Handled = true;
                }
                else
                {
                    e.Handled = false;
                }
            }
        }

        /// <summary>
        /// Does nothing unless file mode is on. The path goes through GetFinalPath before a
        /// playlist item is made, and a null item shows an unsupported-file message on the UI
        /// thread.
        /// </summary>
        public static void StartPlayer(string path)
        {
            if (is_file_mode)
            {
                //ここで変換する
                path = PlayerTool.GetFinalPath(features, path);
                var item = PlayerTool.CreatePlaylistItem(features, path, null, null);
                if (item != null)
                {
                    player_page.Player.AutoPlay = true;
                    PlayerTool.StartPlayer(player_page, item);
                }
                else
                {
                    string mes = ui_culture_is_ja ? "再生できないファイルです" : "Not supported file.";
                    System.Windows.Threading.SmartDispatcher.BeginInvoke(() =>
                        {
                            MessageBox.Show(mes, Application.Current.MainWindow.Title, MessageBoxButton.OK);
                        });
                }
            }
        }

        /// <summary>
        /// Static because the static StartPlayer uses it.
        /// </summary>
        static PlayerPage player_page;

        ListBoxMenu lb_menu;
        #endregion
    }
}
