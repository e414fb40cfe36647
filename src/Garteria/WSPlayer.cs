/*
 * Extends SMFPlayer into a Silverlight player that adds several features: a poster with big-play
 * and replay buttons for delayed start, saved volume and mute, a timed playback beacon sent to
 * page script, DRM license acquisition with an embedded web page for redirects, aspect-ratio
 * overriding and playback-speed buttons. Host parameters flow through LoadInitParams, which
 * rewrites the first playlist item into a WSPlaylistItem carrying the license URL. OnApplyTemplate
 * then wires the template parts, and player events drive status text and storyboards. While
 * AutoPlay is false the playlist waits in pending_playlist until a play click assigns it.
 * SetUIElements must supply the host's status and browser elements, because every status update is
 * gated on the UIEnabled flag it computes.
 */
using System;
using System.Windows;
using System.Windows.Browser;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using Microsoft.SilverlightMediaFramework.Core;
using Microsoft.SilverlightMediaFramework.Core.Media;
using Microsoft.SilverlightMediaFramework.Plugins;
using Microsoft.SilverlightMediaFramework.Plugins.Primitives;
using Microsoft.SilverlightMediaFramework.Utilities.Extensions;
using System.IO.IsolatedStorage;
using System.Collections.ObjectModel;
using System.Json;
using System.Runtime.Serialization.Json;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Input;
using System.Xml.Linq;
using System.Windows.Threading;
using System.Windows.Navigation;

namespace Garteria
{
    /// <summary>
    /// The constructor subscribes to the player's own media, volume, mute and playlist events, so
    /// each instance reacts to them without outside wiring.
    /// </summary>
    public class WSPlayer : SMFPlayer
    {
        /// <summary>
        /// Init-parameter keys; LoadInitParams looks each one up case-insensitively through
        /// ContainsKeyIgnoreCase and GetEntryIgnoreCase.
        /// </summary>
        private const string initParamsCustomData = "CustomData";
        private const string initParamsLAUrl = "LAUrl";
        private const string initParamsStartPosition = "StartPosition";

        private const string initParamsPosterUrl = "PosterUrl";
        private const string initParamsBeaconInterval = "BeaconInterval";
        private const string initParamsBigPlayButton = "BigPlayButton";
        /// <summary>
        /// The same string also names the replay button's template part that InitChildren looks up.
        /// </summary>
        private const string initParamsReplayButton = "ReplayButton";
        private const string initParamsPauseOnEnd = "PauseOnEnd";
        private const string initParamsMediaTitle = "MediaTitle";
        private const string initParamsAllowFullScreenPinning = "AllowFullScreenPinning";

        /// <summary>
        /// Chooses between the two wordings of every status text and message box; the constructor
        /// sets it to true.
        /// </summary>
        public bool ui_culture_is_ja { get; set; }

        public WSPlayer()
        {
            this.ui_culture_is_ja = true;

            MediaOpened += new EventHandler(Player_MediaOpened);
            MediaFailed += new EventHandler<CustomEventArgs<Exception>>(Player_MediaFailed);
            PlayStateChanged += new EventHandler<CustomEventArgs<MediaPluginState>>(Player_PlayStateChanged);
            VolumeLevelChanged += new EventHandler<CustomEventArgs<double>>(Player_VolumeLevelChanged);
            IsMutedChanged += new EventHandler<CustomEventArgs<bool>>(Player_IsMutedChanged);
            PlaylistChanged += new EventHandler<CustomEventArgs<System.Collections.Generic.IList<PlaylistItem>>>(Player_PlaylistChanged);
            PlaylistReachedEnd += new EventHandler(Player_PlaylistReachedEnd);
            // Lets a switch into full screen be undone while the license web page is showing.
            Application.Current.Host.Content.FullScreenChanged += new EventHandler(HostConent_FullScreenChanged);
            // An application that implements IPlayerHook is called here at construction and again
            // at the end of OnApplyTemplate, when template parts exist.
            IPlayerHook hook = Application.Current as IPlayerHook;
            if (hook != null)
            {
                hook.OnCreate(this);
            }
        }

        /// <summary>
        /// Passes true, meaning the user has just entered full screen, so
        /// StopFullscreenForAcquireUI leaves it first and explains afterwards.
        /// </summary>
        private void HostConent_FullScreenChanged(object sender, EventArgs e)
        {
            this.StopFullscreenForAcquireUI(true);
        }

        /// <summary>
        /// Collapsing the MouseClickTargetElement part stops clicks from reaching
        /// MouseClickTarget_Click. Returns false when the template is not applied yet or has no
        /// such part.
        /// </summary>
        public bool SetClickVideoAreaPlayPause(bool val)
        {
            Button mouse_click_target_element = GetTemplateChild("MouseClickTargetElement") as Button;
            if (mouse_click_target_element != null)
            {
                mouse_click_target_element.Visibility = val ? Visibility.Visible : Visibility.Collapsed;
                return true;
            }
            return false;
        }

        /// <summary>
        /// With true, the controller container moves to row 0; with false, it moves to the last row
        /// of PlayerRoot, e.g. row 2 when there are three row definitions. Returns false when the
        /// container part is missing.
        /// </summary>
        public bool SetControllerOverlapped(bool val)
        {
            Grid ctrl_contr = GetTemplateChild("ControllerContainer") as Grid;
            if (ctrl_contr != null)
            {
                if (val)
                {
                    Grid.SetRow(ctrl_contr, 0);
                    return true;
                }
                else
                {
                    if (this.PlayerRoot.RowDefinitions != null)
                    {
                        int index = this.PlayerRoot.RowDefinitions.Count;
                        Grid.SetRow(ctrl_contr, index-1);
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Set only when a title string and the title text block both exist; while it stays null,
        /// StartMediaTitleStoryboard returns at once.
        /// </summary>
        private Grid media_title_container;
        private Grid PlaylistControlContainer;

        /// <summary>
        /// Recorded when the state becomes Paused; Player_MediaFailed uses both values in the
        /// browser to restart from the paused position.
        /// </summary>
        private bool paused = false;
        private TimeSpan paused_position;

        /// <summary>
        /// Raw CustomData parameter, turned into challenge custom data when each license acquirer
        /// is built.
        /// </summary>
        public string init_param_custom_data = null;

        public string poster_url = null;
        private Image poster = null;
        public bool use_big_play_button = false;
        private Button big_play_button;
        public bool use_replay_button = false;
        private Button replay_button;
        public bool pause_on_end = false;
        public string media_title = null;
        /// <summary>
        /// Holds the playlist while AutoPlay is false; PlayPendingPlaylist moves it into Playlist
        /// and clears it.
        /// </summary>
        private ObservableCollection<PlaylistItem> pending_playlist;
        /// <summary>
        /// Beacon period in seconds; LoadInitParams stores it only for a positive integer, and null
        /// turns the beacon off.
        /// </summary>
        public int? beacon_interval = null;
        /// <summary>
        /// Read by the beacon thread on each poll; StartBeacon sets it and StoptBeacon clears it.
        /// </summary>
        private bool is_beacon_enabled = false;
        private Thread threadBeacon;
        private DateTime dtLastBeacon = new DateTime();
        /// <summary>
        /// True from OnAquireStart until AcquireLicenseCompleted, so custom data from the web page
        /// can still retry while the play state reads Opening.
        /// </summary>
        private bool isInAcquireLicense;

        private TextBlock tbInfo;
        private Grid wbContainer;
        private WebBrowser wbHost;
        private WSHtmlHost wsHtmlHost;
        /// <summary>
        /// Computed in SetUIElements from which host elements were supplied; when false, every UI*
        /// method does nothing.
        /// </summary>
        private bool UIEnabled;
        private bool message_event_attached = false;
        /// <summary>
        /// Set once the web browser has loaded the helper page; UIBrowseUrl drops redirects until
        /// then.
        /// </summary>
        private bool license_request_html_loaded = false;
        private bool MediaPresenterElement_SizeChanged_attached = false;

        /// <summary>
        /// Page loaded into the WebBrowser out of browser. Its redirect() function points the
        /// iframe at the license URL. On its first call it registers a message listener that sends
        /// origin and data as a JSON string through window.external.notify to wbHost_ScriptNotify.
        /// json_escape doubles backslashes before escaping quotes, so the backslashes it adds are
        /// not doubled again.
        /// </summary>
        private const string browser_redirect_html_oob = @"
<html xmlns=""http://www.w3.org/1999/xhtml"">
<head>
    <title></title>
    <script type=""text/javascript"">
    function json_escape(s) {
        return String(s).replace(/\\/g, '\\\\').replace(/""/g, '\\""');
    }
    function message_handler(event) {
        var json_str = '{""origin"":""' + json_escape(event.origin) + '"",""data"":""' + json_escape(event.data) + '""}';
        window.external.notify(json_str);
    }
    var attached = false;
    function redirect(url) {
        if (!attached) {
            if (window.addEventListener) {
                window.addEventListener('message', message_handler)
            } else {
                window.attachEvent('onmessage', message_handler)
            }
            attached = true;
        }
        document.getElementById('iframe').src = url;
    }
    </script>
    <style type=""text/css"">
    body {
        margin: 0px 0px 0px 0px;
        overflow: hidden;
    }
    #iframe {
        width: 100%;
        height: 100%;
    }
    </style>
</head>
<body>
<iframe id=""iframe"" src=""about:blank""></iframe>
</body>
</html>
";

        private const string browser_redirect_html_ib = @"
<html xmlns=""http://www.w3.org/1999/xhtml"">
<head>
    <title></title>
    <script type=""text/javascript"">
    function redirect(url) {
        document.getElementById('iframe').src = url;
    }
    </script>
    <style type=""text/css"">
    body {
        margin: 0px 0px 0px 0px;
        overflow: hidden;
    }
    #iframe {
        width: 100%;
        height: 100%;
    }
    </style>
</head>
<body>
<iframe id=""iframe"" src=""about:blank""></iframe>
</body>
</html>
";

        /// <summary>
        /// Raised by clicks on the ReturnElement part, which InitChildren wires only when running
        /// out of browser.
        /// </summary>
        public event RoutedEventHandler ReturnClick;

        private void ReturnElement_Click(object sender, RoutedEventArgs e)
        {
            if (this.ReturnClick != null)
            {
                this.ReturnClick(sender, e);
            }
        }

        /// <summary>
        /// Null until InitChildren loads it; the volume and mute accessors wrap every use in
        /// try/catch, so earlier calls fall through silently.
        /// </summary>
        private IsolatedStorageSettings appSettings = null;

        /// <summary>
        /// Looks up template parts after base.OnApplyTemplate and skips any that are missing. It
        /// reads media_title, use_replay_button, AutoPlay, poster_url, use_big_play_button and
        /// play_speed_control once, so those must be set before the template is applied.
        /// </summary>
        private void InitChildren()
        {
            appSettings = AppSettings.GetSettings();

            Grid ControllerContainer = GetTemplateChild("ControllerContainer") as Grid;
            if (ControllerContainer != null)
            {
                ControllerContainer.MouseEnter += new MouseEventHandler(ControllerContainer_MouseEnter);
                ControllerContainer.MouseLeave += new MouseEventHandler(ControllerContainer_MouseLeave);
            }

            Grid MediaTitleContainer = GetTemplateChild("MediaTitleContainer") as Grid;

            if (MediaTitleContainer != null)
            {
                // Starts hidden, and becomes visible again only when a title was given and the
                // text block part exists.
                MediaTitleContainer.Visibility = Visibility.Collapsed;

                if (!string.IsNullOrEmpty(this.media_title))
                {
                    TextBlock MediaTitleTextBlock = GetTemplateChild("MediaTitleTextBlock") as TextBlock;
                    if (MediaTitleTextBlock != null)
                    {
                        MediaTitleTextBlock.Text = this.media_title;

                        this.media_title_container = MediaTitleContainer;
                        this.media_title_container.MouseEnter += new MouseEventHandler(this.MediaTitleContainer_MouseEnter);
                        this.media_title_container.MouseLeave += new MouseEventHandler(this.MediaTitleContainer_MouseLeave);
                        this.media_title_container.Visibility = Visibility.Visible;
                    }
                }
            }

            // Shows or hides the speed buttons from play_speed_control, which LoadInitParams
            // clears for media that is not progressive download.
            this.InitSpeedChildren();

            this.PlaylistControlContainer = GetTemplateChild("PlaylistControlContainer") as Grid;

            Grid ReturnControlContainer = GetTemplateChild("ReturnControlContainer") as Grid;
            if (ReturnControlContainer != null)
            {
                // The return control is only visible, and only clickable, when running out of
                // browser.
                ReturnControlContainer.Visibility = Application.Current.IsRunningOutOfBrowser ? Visibility.Visible : Visibility.Collapsed;
            }
            ButtonBase ReturnButton = GetTemplateChild("ReturnElement") as ButtonBase;
            if (ReturnButton != null && Application.Current.IsRunningOutOfBrowser)
            {
                ReturnButton.Click += new RoutedEventHandler(ReturnElement_Click);
            }

            // If the replay part is missing, the flag is cleared so Player_PlaylistReachedEnd does
            // not try to show it.
            if (this.use_replay_button)
            {
                this.replay_button = this.GetTemplateChild(initParamsReplayButton) as Button;
                if (this.replay_button != null)
                {
                    this.replay_button.Click += new RoutedEventHandler(this.replay_button_Click);
                }
                else
                {
                    this.use_replay_button = false;
                }
            }

            // The poster and big play button matter only without AutoPlay, because then playback
            // waits for a click.
            if (!this.AutoPlay)
            {
                this.poster = this.GetTemplateChild("Poster") as Image;
                if (this.poster != null && !string.IsNullOrWhiteSpace(this.poster_url))
                {
                    this.poster.Source = new BitmapImage(new Uri(this.poster_url, UriKind.RelativeOrAbsolute));
                    this.poster.Visibility = Visibility.Visible;
                }
                if (this.use_big_play_button)
                {
                    this.big_play_button = this.GetTemplateChild("Big_Play_Button") as Button;
                    if (this.big_play_button != null)
                    {
                        this.big_play_button.Click += new RoutedEventHandler(this.big_play_button_Click);
                        this.big_play_button.Visibility = Visibility.Visible;
                    }
                }
            }

            // The control bar's play button also calls PlayPendingPlaylist, so it can start a
            // parked playlist.
            Button PlayElement = GetTemplateChild("PlayElement") as Button;
            if (PlayElement != null)
            {
                PlayElement.Click += new RoutedEventHandler(this.playelement_Click);
            }

            Button mouse_click_target_element = GetTemplateChild("MouseClickTargetElement") as Button;
            if (mouse_click_target_element != null)
            {
                mouse_click_target_element.Click += new RoutedEventHandler(this.MouseClickTarget_Click);
            }
        }

        /// <summary>
        /// Toggles between Playing and Paused; clicks in any other state, such as Opening or
        /// Stopped, are ignored.
        /// </summary>
        private void MouseClickTarget_Click(object sender, RoutedEventArgs e)
        {
            if (this.PlayState == MediaPluginState.Playing)
            {
                this.Pause();
            }
            else if (this.PlayState == MediaPluginState.Paused)
            {
                this.Play();
            }
        }

        /// <summary>
        /// Prepares for a fresh start. AutoPlay goes off, the first item's StartPosition is cleared
        /// so a replay begins at zero rather than at the StartPosition parameter, and the
        /// collection is detached and parked in pending_playlist.
        /// </summary>
        private void ResetPlaylistForReplay()
        {
            this.AutoPlay = false;

            ObservableCollection<PlaylistItem> old_playlist = this.Playlist;
            if (old_playlist != null && old_playlist.Count > 0)
            {
                old_playlist[0].StartPosition = null;
            }
            Playlist = null;
            this.pending_playlist = old_playlist;
        }

        /// <summary>
        /// At the end of the playlist the player parks it for replay and shows the replay button if
        /// one was requested and found.
        /// </summary>
        private void Player_PlaylistReachedEnd(object sender, EventArgs e)
        {
            this.ResetPlaylistForReplay();
            if (this.use_replay_button && this.replay_button != null)
                this.replay_button.Visibility = Visibility.Visible;
        }

        private void replay_button_Click(object sender, RoutedEventArgs e)
        {
            this.PlayPendingPlaylist();
        }

        private void big_play_button_Click(object sender, RoutedEventArgs e)
        {
            this.PlayPendingPlaylist();
        }

        private void playelement_Click(object sender, RoutedEventArgs e)
        {
            this.PlayPendingPlaylist();
        }

        /// <summary>
        /// Hides the poster and the play and replay overlays in every case. The parked playlist is
        /// assigned only while AutoPlay is false and something is parked. AutoPlay is set to true
        /// before the assignment so the new playlist starts at once, and clearing pending_playlist
        /// makes a second click do nothing more.
        /// </summary>
        public void PlayPendingPlaylist()
        {
            if (this.poster != null && this.poster.Visibility == Visibility.Visible)
                this.poster.Visibility = Visibility.Collapsed;
            if (this.big_play_button != null && this.big_play_button.Visibility == Visibility.Visible)
                this.big_play_button.Visibility = Visibility.Collapsed;
            if (this.replay_button != null && this.replay_button.Visibility == Visibility.Visible)
                this.replay_button.Visibility = Visibility.Collapsed;

            if (!this.AutoPlay && this.pending_playlist != null)
            {
                this.AutoPlay = true;
                this.Playlist = this.pending_playlist;
                this.pending_playlist = null;
            }
        }

        /// <summary>
        /// Values are stored as strings. A missing key, a null value or a parse failure is
        /// swallowed and leaves the current setting. Mute is written to both the VolumeElement part
        /// and the player so the button and the player agree.
        /// </summary>
        private void RestoreVolumeSettings()
        {
            try
            {
                VolumeLevel = double.Parse(appSettings[AppSettings.keyVolumeLevel] as string);
            }
            catch { }
            try
            {
                bool IsMuted = bool.Parse(appSettings[AppSettings.keyMuted] as string);
                VolumeControl vol = GetTemplateChild("VolumeElement") as VolumeControl;
                if (vol != null)
                    vol.IsMuted = IsMuted;
                this.IsMuted = IsMuted;
            }
            catch { }
        }

        /// <summary>
        /// Looks the storyboard up in the PlayerRoot part's resources; an unknown key just starts
        /// nothing.
        /// </summary>
        private void BeginStoryBoard(string key)
        {
            FrameworkElement PlayerRoot = GetTemplateChild("PlayerRoot") as FrameworkElement;
            Storyboard storyboard = PlayerRoot.Resources[key] as Storyboard;
            if (storyboard != null)
                storyboard.Begin();
        }

        /// <summary>
        /// The controls auto-hide only while playing; in every other state they stay shown.
        /// </summary>
        private bool IsAutoController()
        {
            return this.PlayState == MediaPluginState.Playing;
        }

        private bool m_bMouseInController = false;

        /// <summary>
        /// Uses AutoController when playing and the mouse is not over the controls; otherwise uses
        /// ShowController, e.g. when paused or while hovering.
        /// </summary>
        private void StartStoryboard()
        {
            if (!this.m_bMouseInController && this.IsAutoController())
            {
                BeginStoryBoard("AutoController");
                return;
            }
            BeginStoryBoard("ShowController");
        }

        private void ControllerContainer_MouseEnter(object sender, MouseEventArgs e)
        {
            this.m_bMouseInController = true;
            StartStoryboard();
        }

        /// <summary>
        /// On leave, the controls are hidden at once during playback; when not playing they stay
        /// visible.
        /// </summary>
        private void ControllerContainer_MouseLeave(object sender, MouseEventArgs e)
        {
            this.m_bMouseInController = false;
            if (IsAutoController())
            {
                BeginStoryBoard("HideController");
            }
        }

        private bool is_mouse_in_media_title_container = false;

        /// <summary>
        /// Null means a state change and keeps the last hover flag; true or false records a mouse
        /// enter or leave. Example traces: leaving while playing starts Hide; leaving while paused
        /// does nothing; a state change to Playing with the mouse outside starts Auto.
        /// </summary>
        private void StartMediaTitleStoryboard(bool? is_mouse_in)
        {
            if (this.media_title_container == null)
            {
                return;
            }
            if (is_mouse_in != null)
            {
                this.is_mouse_in_media_title_container = (bool)is_mouse_in;
            }
            if (is_mouse_in == null || (bool)is_mouse_in)
            {
                if (!this.is_mouse_in_media_title_container && IsAutoController())
                {
                    BeginStoryBoard("AutoMediaTitleContainer");
                    return;
                }
                BeginStoryBoard("ShowMediaTitleContainer");
            }
            else if (IsAutoController())
            {
                BeginStoryBoard("HideMediaTitleContainer");
            }
        }

        private void MediaTitleContainer_MouseEnter(object sender, MouseEventArgs e)
        {
            StartMediaTitleStoryboard(true);
        }

        private void MediaTitleContainer_MouseLeave(object sender, MouseEventArgs e)
        {
            StartMediaTitleStoryboard(false);
        }

        private MediaPluginState last_state = MediaPluginState.Stopped;

        /// <summary>
        /// On each opened media item, the player clears status UI, reapplies saved volume, resets
        /// the speed to 1.0, recomputes the aspect ratio and refreshes both storyboards.
        /// </summary>
        private void Player_MediaOpened(object sender, EventArgs e)
        {
            this.UIReset();

            RestoreVolumeSettings();
            this.ResetPlaySpeed();
            this.InitAspectRatio();
            StartStoryboard();
            StartMediaTitleStoryboard(null);
        }

        /// <summary>
        /// Clears the opening status text first, without the dispatcher.
        /// </summary>
        private void Player_MediaFailed(object sender, CustomEventArgs<Exception> e)
        {
            this.UIOpened();

            // In the browser, a failure after a pause is retried once. The player rebuilds a
            // one-item playlist starting at the paused position and plays it; paused is cleared
            // first, so a second failure falls through to the error path.
            if (!Application.Current.IsRunningOutOfBrowser && this.paused)
            {
                this.paused = false;
                PlaylistItem item = CurrentPlaylistItem;
                item.StartPosition = this.paused_position;
                ObservableCollection<PlaylistItem> playlist = new ObservableCollection<PlaylistItem>();
                playlist.Add(item);
                Playlist = null;
                Playlist = playlist;
                this.Play();
                return;
            }

            // The error code is the first space-separated token of the message, e.g. "1234 Some
            // text" gives 1234; "Failed to open" gives null and a plain "Error" text.
            char[] delimiter = { ' ' };
            string s = e.Value.Message;
            Nullable<int> raw_err_code = null;
            string[] parts;
            try
            {
                parts = s.TrimStart(delimiter).Split(delimiter);
                raw_err_code = int.Parse(parts[0]);
            }
            catch { }

            if (this.UIEnabled)
            {
                this.tbInfo.Text = raw_err_code != null ? "Error: " + ((int)raw_err_code).ToString() : "Error";
                this.tbInfo.Visibility = Visibility.Visible;
            }

            // In the browser, the page function onMediaFailed receives the code (0 when none) and
            // the message; a missing function is swallowed, and the playlist is left as it is.
            if (!Application.Current.IsRunningOutOfBrowser)
            {
                try
                {
                    HtmlPage.Window.Invoke("onMediaFailed", raw_err_code ?? 0, e.Value.Message);
                }
                catch (Exception) { }
                return;
            }

            // Out of browser, the message is shown in a box and the playlist is parked so a play
            // or replay click can try again.
            string msg = e.Value.Message;
            if (!string.IsNullOrEmpty(msg))
            {
                MessageBox.Show(msg);
            }
            this.ResetPlaylistForReplay();
        }

        /// <summary>
        /// Paused records the position for the retry in Player_MediaFailed; Playing starts the
        /// beacon, which returns at once if it is already enabled; Individualizing and Opening show
        /// status text.
        /// </summary>
        private void Player_PlayStateChanged(object sender, CustomEventArgs<MediaPluginState> e)
        {
            if (e.Value == MediaPluginState.Paused)
            {
                this.paused = true;
                this.paused_position = this.PlaybackPosition;
            }
            else if (e.Value == MediaPluginState.Playing)
            {
                this.paused = false;
                this.StartBeacon();
            }
            else if (e.Value == MediaPluginState.Individualizing)
            {
                this.UIIndividualizing();
            }
            else if (e.Value == MediaPluginState.Opening)
            {
                this.UIOpening();
            }
            this.last_state = e.Value;
            StartStoryboard();
            StartMediaTitleStoryboard(null);
        }

        /// <summary>
        /// Saving is skipped while muted, so only volume levels set while audible are persisted.
        /// </summary>
        private void Player_VolumeLevelChanged(object sender, CustomEventArgs<double> e)
        {
            if (!IsMuted)
            {
                try
                {
                    appSettings[AppSettings.keyVolumeLevel] = VolumeLevel.ToString();
                    appSettings.Save();
                }
                catch { }
            }
        }

        /// <summary>
        /// Stores "True" or "False" from bool.ToString, which bool.Parse reads back in
        /// RestoreVolumeSettings.
        /// </summary>
        private void Player_IsMutedChanged(object sender, CustomEventArgs<bool> e)
        {
            try
            {
                appSettings[AppSettings.keyMuted] = IsMuted.ToString();
                appSettings.Save();
            }
            catch { }
        }

        private void Player_PlaylistChanged(object sender, CustomEventArgs<System.Collections.Generic.IList<PlaylistItem>> e)
        {
            this.UIReset();
            RestoreVolumeSettings();
            ShowHidePlaylistControls();
        }

        /// <summary>
        /// Keeps AutoPlay in step with an explicit play request; ResetPlaylistForReplay is what
        /// turns it off again.
        /// </summary>
        public override void Play()
        {
            this.AutoPlay = true;
            base.Play();
        }

        /// <summary>
        /// base.OnApplyTemplate must run first so GetTemplateChild can find parts; the hook runs
        /// last so the application sees the wired-up template.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            InitChildren();
            this.UIReset();
            RestoreVolumeSettings();
            ShowHidePlaylistControls();

            IPlayerHook hook = Application.Current as IPlayerHook;
            if (hook != null)
            {
                hook.OnApplyTemplate(this);
            }
        }

        /// <summary>
        /// Playlist controls appear only with more than one item; a single item or a null playlist
        /// hides them.
        /// </summary>
        private void ShowHidePlaylistControls()
        {
            bool show = Playlist != null ? Playlist.Count > 1 : false;

            if (this.PlaylistControlContainer != null)
            {
                this.PlaylistControlContainer.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Out of browser this returns before anything else, so neither these keys nor
        /// base.LoadInitParams are applied. The player's own keys are read first; then base builds
        /// the playlist, and its first item is rewritten.
        /// </summary>
        public void LoadInitParams(System.Collections.Generic.IDictionary<string, string> initParams)
        {
            if (Application.Current.IsRunningOutOfBrowser)
            {
                return;
            }

            if (initParams.ContainsKeyIgnoreCase(initParamsCustomData))
            {
                this.init_param_custom_data = initParams.GetEntryIgnoreCase(initParamsCustomData);
            }

            // E.g. "30" gives 30 seconds; "0", "-5" or "abc" gives null, which keeps the beacon
            // off.
            int beacon_interval;
            if (initParams.ContainsKeyIgnoreCase(initParamsBeaconInterval))
            {
                if (int.TryParse(initParams.GetEntryIgnoreCase(initParamsBeaconInterval), out beacon_interval) && beacon_interval > 0)
                {
                    this.beacon_interval = beacon_interval;
                }
                else
                {
                    this.beacon_interval = null;
                }
            }

            if (initParams.ContainsKeyIgnoreCase(initParamsPosterUrl))
            {
                this.poster_url = initParams.GetEntryIgnoreCase(initParamsPosterUrl);
            }

            // These switches can only be turned on here; "false" or an unparsable value keeps the
            // default of false.
            bool big_play_button;
            if (initParams.ContainsKeyIgnoreCase(initParamsBigPlayButton) && bool.TryParse(initParams.GetEntryIgnoreCase(initParamsBigPlayButton), out big_play_button))
            {
                if (big_play_button)
                {
                    this.use_big_play_button = true;
                }
            }

            bool replay_button;
            if (initParams.ContainsKeyIgnoreCase(initParamsReplayButton) && bool.TryParse(initParams.GetEntryIgnoreCase(initParamsReplayButton), out replay_button))
            {
                if (replay_button)
                {
                    this.use_replay_button = true;
                }
            }

            bool pause_on_end;
            if (initParams.ContainsKeyIgnoreCase(initParamsPauseOnEnd) && bool.TryParse(initParams.GetEntryIgnoreCase(initParamsPauseOnEnd), out pause_on_end))
            {
                if (pause_on_end)
                {
                    this.pause_on_end = true;
                }
            }

            if (initParams.ContainsKeyIgnoreCase(initParamsMediaTitle))
            {
                this.media_title = initParams.GetEntryIgnoreCase(initParamsMediaTitle);
            }

            bool allow_pinning;
            // Unlike the flags above, both true and false are passed on to the base property.
            if (initParams.ContainsKeyIgnoreCase(initParamsAllowFullScreenPinning) && bool.TryParse(initParams.GetEntryIgnoreCase(initParamsAllowFullScreenPinning), out allow_pinning))
            {
                base.AllowFullScreenPinning = allow_pinning;
            }

            base.LoadInitParams(initParams);

            string la_url = null;
            if(initParams.ContainsKeyIgnoreCase(initParamsLAUrl))
            {
                la_url = initParams.GetEntryIgnoreCase(initParamsLAUrl);
            }

            // Only the first item of base's playlist survives; Clear drops the rest and the item
            // is replaced by a WSPlaylistItem that carries la_url.
            ObservableCollection<PlaylistItem> playlist = this.Playlist;
            if (playlist != null && playlist.Count > 0)
            {
                PlaylistItem org_item = playlist[0];
                DeliveryMethods deli = org_item.DeliveryMethod;
                // An unspecified delivery method is inferred from the URL ending,
                // case-insensitively, e.g. ".../Video.ism/Manifest" or ".../x.mpd" gives
                // AdaptiveStreaming and ".../clip.mp4" gives ProgressiveDownload.
                if (deli == DeliveryMethods.NotSpecified)
                {
                    string src = org_item.MediaSource.ToString();
                    if (!string.IsNullOrEmpty(src))
                    {
                        if (src.ToLower().EndsWith("manifest") || src.ToLower().EndsWith(".mpd"))
                        {
                            deli = DeliveryMethods.AdaptiveStreaming;
                        }
                        else
                        {
                            deli = DeliveryMethods.ProgressiveDownload;
                        }
                    }
                    else
                    {
                        deli = DeliveryMethods.ProgressiveDownload;
                    }
                }
                // The speed setter works only through ProgressiveMediaPlugin, so the speed control
                // is dropped for other delivery methods; InitSpeedChildren then collapses its
                // container.
                if (deli != DeliveryMethods.ProgressiveDownload)
                {
                    this.play_speed_control = null;
                }

                WSPlaylistItem item = new WSPlaylistItem();
                item.la_url = la_url;
                item.MediaSource = org_item.MediaSource;
                item.DeliveryMethod = deli;

                TimeSpan start_pos;
                // Parsed by TimeSpan.TryParse, e.g. "00:01:30" starts at 90 seconds; an unparsable
                // value leaves no start position.
                if (initParams.ContainsKeyIgnoreCase(initParamsStartPosition) && TimeSpan.TryParse(initParams.GetEntryIgnoreCase(initParamsStartPosition), out start_pos))
                {
                    item.StartPosition = start_pos;
                }

                playlist.Clear();
                playlist.Add(item);

                // Without AutoPlay the rewritten playlist is parked and Playlist stays null until
                // a play click.
                if (!this.AutoPlay)
                {
                    this.pending_playlist = playlist;
                    this.Playlist = null;
                    return;
                }
                this.Playlist = playlist;
            }
        }

        /// <summary>
        /// Backdates dtLastBeacon by one interval so the first report fires on the thread's next
        /// poll once time has moved past it. E.g. with 30 seconds at 12:00:00, it stores 11:59:30.
        /// The thread is created once and then reused; later calls only re-enable the flag.
        /// </summary>
        protected void StartBeacon()
        {
            if (Application.Current.IsRunningOutOfBrowser)
            {
                return;
            }
            if (this.is_beacon_enabled || this.beacon_interval == null || this.beacon_interval < 1)
                return;
            this.dtLastBeacon = DateTime.Now - new TimeSpan(0, 0, this.beacon_interval.Value);
            if (this.threadBeacon == null)
            {
                this.threadBeacon = new Thread(() => { DoBeaconWork(); });
                this.threadBeacon.Start();
            }
            this.is_beacon_enabled = true;
        }

        /// <summary>
        /// Returns true only when the beacon was running, so movieStop and movieComplete are sent
        /// at most once per run.
        /// </summary>
        protected bool StoptBeacon()
        {
            if (this.is_beacon_enabled)
            {
                this.is_beacon_enabled = false;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Polls every 100 ms on a background thread and posts ReportBeacon to the UI dispatcher,
        /// because playback position and HtmlPage calls belong on the UI thread.
        /// </summary>
        protected void DoBeaconWork()
        {
            TimeSpan ts;

            for (;;)
            {
                if (this.is_beacon_enabled)
                {
                    ts = DateTime.Now - this.dtLastBeacon;
                    if (ts > new TimeSpan(0, 0, this.beacon_interval.Value))
                    {
                        this.dtLastBeacon = DateTime.Now;
                        Dispatcher.BeginInvoke(() => { this.ReportBeacon(); });
                    }
                }
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Script calls that fail, e.g. because the page does not define the function, are
        /// swallowed.
        /// </summary>
        protected void InvokeScript(string func, object[] param)
        {
            try
            {
                HtmlPage.Window.Invoke(func, param);
            }
            catch { }
        }

        /// <summary>
        /// Hours are unpadded; minutes and seconds take two digits, e.g. 1 h 2 min 5 s gives
        /// "1:02:05". Whole days are not shown, so 25 hours formats as "1:00:00".
        /// </summary>
        protected static string GetPts(TimeSpan ts)
        {
            return string.Format("{0}:{1:D2}:{2:D2}", ts.Hours, ts.Minutes, ts.Seconds);
        }

        /// <summary>
        /// Sends movieBeacon with the current and end positions in that format.
        /// </summary>
        protected void ReportBeacon()
        {
            TimeSpan cur_pos = this.PlaybackPosition;
            TimeSpan end_pos = this.EndPosition;

            InvokeScript("movieBeacon", new object[] { GetPts(cur_pos), GetPts(end_pos) });
        }

        protected void ReportStop()
        {
            if (StoptBeacon())
            {
                TimeSpan cur_pos = this.PlaybackPosition;
                TimeSpan end_pos = this.EndPosition;

                InvokeScript("movieStop", new object[] { GetPts(cur_pos), GetPts(end_pos) });
            }
        }

        /// <summary>
        /// Sends movieComplete with the end position captured by OnMediaEnded, only if the beacon
        /// was running.
        /// </summary>
        protected void ReportComplete(TimeSpan last)
        {
            if (StoptBeacon())
            {
                InvokeScript("movieComplete", new object[] { GetPts(last) });
            }
        }

        /// <summary>
        /// The base pause runs first; the stop report then carries the position at which playback
        /// halted.
        /// </summary>
        public override void Pause()
        {
            base.Pause();
            this.ReportStop();
        }

        /// <summary>
        /// With PauseOnEnd, the base end handling and the complete report are skipped; the pause
        /// sends movieStop instead.
        /// </summary>
        protected override void OnMediaEnded()
        {
            if (this.pause_on_end)
            {
                this.Pause();
                return;
            }

            // Captured before base.OnMediaEnded, so the reported value is this item's end even if
            // the base handling changes the current item.
            TimeSpan last = this.EndPosition;
            base.OnMediaEnded();
            this.ReportComplete(last);
        }

        /// <summary>
        /// This returns null when the current item is not a WSPlaylistItem or has no LAUrl that is an
        /// absolute URI (an empty or relative one included), and the acquirer then uses its default
        /// server.
        /// </summary>
        private Uri GetCurrentPlayItemLicenseServerUri()
        {
            WSPlaylistItem item = CurrentPlaylistItem as WSPlaylistItem;
            Uri la_url;
            if (item != null && Uri.TryCreate(item.la_url, UriKind.Absolute, out la_url))
            {
                return la_url;
            }
            return null;
        }

        /// <summary>
        /// Built on each plugin load. It carries the current item's server override and the custom
        /// data, and its events drive status UI and the redirect web page.
        /// </summary>
        protected WSPRLicenseAcquirer CreateWSPRLicenseAcquirer()
        {
            WSPRLicenseAcquirer olicenseAcquirer = new WSPRLicenseAcquirer();
            olicenseAcquirer.LicenseServerUriOverride = GetCurrentPlayItemLicenseServerUri();
            olicenseAcquirer.ChallengeCustomData = WSPRLicenseAcquirer.GetChallengeCustomData(init_param_custom_data);
            olicenseAcquirer.OnAquireStart += (object sender, EventArgs e) =>
                                                {
                                                    this.isInAcquireLicense = true;
                                                    this.UIStart();
                                                };
            olicenseAcquirer.OnAquireResponse += (object sender, WSPRLicenseAcquirer.OnAcquireResponseEventArgs e) =>
                                                    {
                                                        string responseVal = e.responseStr;
                                                        // A response holding a Licenses element in the DRM
                                                        // protocol namespace is passed whole to
                                                        // SetLicenseString. Otherwise the first RedirectUrl
                                                        // element, which has no namespace, is opened in the
                                                        // web UI and acquisition waits. Any other response
                                                        // cancels it.
                                                        XElement root = XElement.Parse(responseVal);
                                                        if (root != null)
                                                        {
                                                            XNamespace drm = "http://schemas.microsoft.com/DRM/2007/03/protocols";
                                                            foreach (var licenses in root.Descendants(drm + "Licenses"))
                                                            {
                                                                olicenseAcquirer.SetLicenseString(responseVal);
                                                                return;
                                                            }
                                                            // After a redirect the acquisition stays open; it
                                                            // continues when the web page posts custom data that
                                                            // reaches acquireUI_CustomDataCallback.
                                                            foreach (var location in root.Descendants("RedirectUrl"))
                                                            {
                                                                string url = location.Value;
                                                                this.UIBrowseUrl(url);
                                                                return;
                                                            }
                                                        }
                                                        olicenseAcquirer.CancelAsync();
                                                    };
            // Clears the in-progress flag; a cancelled acquisition shows the failure text, and
            // anything else hides the status UI.
            olicenseAcquirer.AcquireLicenseCompleted += (object sender, AcquireLicenseCompletedEventArgs e) =>
                                                            {
                                                                this.isInAcquireLicense = false;
                                                                if (e.Cancelled)
                                                                {
                                                                    this.UICancel();
                                                                    return;
                                                                }
                                                                this.UIOK();
                                                            };
            return olicenseAcquirer;
        }

        /// <summary>
        /// Retries with the page's custom data only while an acquisition is live: state
        /// AcquiringLicense, or Opening with isInAcquireLicense set. Messages arriving at other
        /// times are ignored.
        /// </summary>
        private void acquireUI_CustomDataCallback(string custom_data)
        {
            var license_acquirer = this.ActiveLicenseAcquirer;
            var state = this.PlayState;
            if (license_acquirer != null)
            {
                if (state == MediaPluginState.AcquiringLicense || (state == MediaPluginState.Opening && this.isInAcquireLicense))
                {
                    this.UIReset();
                    license_acquirer.RetryAcquireLicense(custom_data);
                }
            }
        }

        /// <summary>
        /// A new acquirer is attached on each plugin load, so its server override reflects the
        /// current item at that moment.
        /// </summary>
        protected override void OnMediaPluginLoaded()
        {
            base.OnMediaPluginLoaded();
            this.ActiveMediaPlugin.LicenseAcquirer = CreateWSPRLicenseAcquirer();
        }

        /// <summary>
        /// Null when the plugin's acquirer is not a WSPRLicenseAcquirer.
        /// </summary>
        public WSPRLicenseAcquirer ActiveLicenseAcquirer
        {
            get
            {
                return ActiveMediaPlugin.LicenseAcquirer as WSPRLicenseAcquirer;
            }
        }

        /// <summary>
        /// Out of browser, the UI needs the text block, the container grid and a WebBrowser. The
        /// browser is subscribed to script notifications, given the redirect page and then pointed
        /// at license_request.html when possible. In the browser, the text block and the HTML host
        /// are required, and a window message listener is attached once.
        /// </summary>
        public void SetUIElements(TextBlock tb, Grid grid, WebBrowser wb, WSHtmlHost wshh)
        {
            this.tbInfo = tb;
            this.wbContainer = grid;
            this.wbHost = wb;
            this.wsHtmlHost = wshh;

            if (Application.Current.IsRunningOutOfBrowser)
            {
                this.UIEnabled = (tb != null) && (grid != null) && (wb != null);
                if (this.wbHost != null)
                {
                    this.wbHost.ScriptNotify += this.wbHost_ScriptNotify;
                    this.wbHost.NavigateToString(browser_redirect_html_oob.Trim());
                    this.wbHost.LoadCompleted += this.wbHost_LoadCompleted;
                    this.NavigateToLicenseRequestHtml();
                }
            }
            else
            {
                this.UIEnabled = (tb != null) && (wshh != null);
                if (!this.message_event_attached)
                {
                    HtmlPage.Window.AttachEvent("message", message_handler);
                    this.message_event_attached = true;
                }
            }
        }

        private void wbHost_LoadCompleted(object sender, NavigationEventArgs e)
        {
            this.license_request_html_loaded = true;
        }

        private void NavigateToLicenseRequestHtml()
        {
            if (!this.license_request_html_loaded)
            {
                if (Application.Current.IsRunningOutOfBrowser && Environment.OSVersion.Platform == PlatformID.Win32NT)
                {
                    string s = Application.Current.Host.Source.GetComponents(UriComponents.Scheme | UriComponents.UserInfo | UriComponents.Host | UriComponents.Port | UriComponents.Path, UriFormat.SafeUnescaped);
                    int last_slash = s.LastIndexOf('/');
                    if (last_slash >= 0)
                    {
                        string path = s.Substring(0, last_slash + 1) + "license_request.html";
                        this.wbHost.Navigate(new Uri(path));
                    }
                    else
                    {
                        this.license_request_html_loaded = true;
                    }
                }
                else
                {
                    this.license_request_html_loaded = true;
                }
            }
        }

        /// <summary>
        /// Applies in the browser while the HTML license host is visible in full screen. With
        /// IsChanged true (the user just entered full screen) it leaves full screen and then
        /// explains. With false (the license page is about to show) it explains first and then
        /// leaves.
        /// </summary>
        private void StopFullscreenForAcquireUI(bool IsChanged)
        {
            if (!Application.Current.IsRunningOutOfBrowser && Application.Current.Host.Content.IsFullScreen && this.wsHtmlHost != null && this.wsHtmlHost.HostVisible)
            {
                if (IsChanged)
                {
                    Application.Current.Host.Content.IsFullScreen = false;
                    MessageBox.Show(this.ui_culture_is_ja ? "ライセンス取得中は全画面表示にできません" : "Cannot enter full-screen mode while acquiring license.");
                }
                else
                {
                    MessageBox.Show(this.ui_culture_is_ja ? "ライセンス取得のため全画面表示を終了します" : "Exit full-screen mode for acquire license.");
                    Application.Current.Host.Content.IsFullScreen = false;
                }
            }
        }

        private bool IsValidMessageOrigin(string origin)
        {
            const string license_domain = "media-license.example";
            Uri origin_uri;
            if (string.IsNullOrEmpty(origin) || !Uri.TryCreate(origin, UriKind.Absolute, out origin_uri))
            {
                return false;
            }
            string host = origin_uri.Host;
            if (string.Equals(host, license_domain, StringComparison.OrdinalIgnoreCase) ||
                host.EndsWith("." + license_domain, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            return false;
        }

        private void wbHost_ScriptNotify(object sender, NotifyEventArgs e)
        {
            try
            {
                // The embedded page builds this JSON by hand from event.origin and event.data,
                // escaping quotes and backslashes. A message that still fails to parse is dropped
                // by the catch below.
                string json = e.Value;
                // A missing key or a non-string value throws in the cast and is caught, so such a
                // message is dropped.
                JsonObject json_obj = JsonValue.Parse(json) as JsonObject;
                string data = (string)(json_obj["data"]);
                string origin = (string)(json_obj["origin"]);
                if (IsValidMessageOrigin(origin))
                {
                    acquireUI_CustomDataCallback(data);
                }
            }
            catch { }
        }

        /// <summary>
        /// In-browser counterpart of wbHost_ScriptNotify: reads origin and data from the DOM
        /// message event and applies the same origin check.
        /// </summary>
        private void message_handler(object sender, HtmlEventArgs e)
        {
            string data = e.EventObject.GetProperty("data") as string;
            string origin = e.EventObject.GetProperty("origin") as string;
            if (IsValidMessageOrigin(origin))
            {
                acquireUI_CustomDataCallback(data);
            }
        }

        /// <summary>
        /// Hides status text and both browser hosts. The changes are queued through SmartDispatcher
        /// so this can be called from acquirer events as well as from UI events.
        /// </summary>
        private void UIReset()
        {
            if (this.UIEnabled)
            {
                Action disp_act = () =>
                {
                    this.tbInfo.Visibility = Visibility.Collapsed;
                    if (this.wbContainer != null)
                    {
                        this.wbContainer.Visibility = Visibility.Collapsed;
                    }
                    if (this.wsHtmlHost != null)
                    {
                        this.wsHtmlHost.HostVisible = false;
                    }
                };
                SmartDispatcher.BeginInvoke(disp_act);
            }
        }

        /// <summary>
        /// The preparing-for-playback text is shown only in the browser.
        /// </summary>
        private void UIOpening()
        {
            if (this.UIEnabled && !Application.Current.IsRunningOutOfBrowser)
            {
                Action disp_act = () =>
                {
                    this.tbInfo.Text = this.ui_culture_is_ja ? "再生の準備をしています（しばらくお待ちください）" : "Preparing for playback... (wait a moment)";
                    this.tbInfo.Visibility = Visibility.Visible;
                };
                SmartDispatcher.BeginInvoke(disp_act);
            }
        }

        /// <summary>
        /// Runs synchronously rather than through the dispatcher; its caller, Player_MediaFailed,
        /// is a player event handler.
        /// </summary>
        private void UIOpened()
        {
            if (this.UIEnabled && !Application.Current.IsRunningOutOfBrowser)
            {
                this.tbInfo.Visibility = Visibility.Collapsed;
            }
        }

        private void UIIndividualizing()
        {
            if (this.UIEnabled)
            {
                Action disp_act = () =>
                {
                    this.tbInfo.Text = this.ui_culture_is_ja ? "ライセンス初期化（しばらくお待ちください）" : "Individualizing... (wait a moment)";
                    this.tbInfo.Visibility = Visibility.Visible;
                };
                SmartDispatcher.BeginInvoke(disp_act);
            }
        }

        /// <summary>
        /// Also starts loading the helper page, so it is ready before a RedirectUrl response
        /// arrives.
        /// </summary>
        private void UIStart()
        {
            if (this.UIEnabled)
            {
                Action disp_act = () =>
                {
                    this.tbInfo.Text = this.ui_culture_is_ja ? "ライセンスを取得" : "Acquiring license...";
                    this.tbInfo.Visibility = Visibility.Visible;
                    this.NavigateToLicenseRequestHtml();
                };
                SmartDispatcher.BeginInvoke(disp_act);
            }
        }

        /// <summary>
        /// Out of browser, the URL goes to the page's redirect() script; in the browser, the HTML
        /// host shows it. Full screen is then left, since the page has to be visible.
        /// </summary>
        private void UIBrowseUrl(string url)
        {
            if (this.UIEnabled && this.license_request_html_loaded)
            {
                Action disp_act = () =>
                {
                    this.tbInfo.Visibility = Visibility.Collapsed;
                    if (this.wbContainer != null)
                    {
                        this.wbContainer.Visibility = Visibility.Visible;
                    }
                    if (this.wbHost != null)
                    {
                        this.wbHost.InvokeScript("redirect", url);
                    }
                    if (this.wsHtmlHost != null)
                    {
                        this.wsHtmlHost.HostVisible = true;
                        this.wsHtmlHost.NavigationUrl = url;
                    }
                    this.StopFullscreenForAcquireUI(false);
                };
                SmartDispatcher.BeginInvoke(disp_act);
            }
        }

        private void UIOK()
        {
            this.UIReset();
        }

        /// <summary>
        /// Hides both browser hosts and shows the failure text, which stays until the next reset.
        /// </summary>
        private void UICancel()
        {
            if (this.UIEnabled)
            {
                Action disp_act = () =>
                {
                    if (this.wbContainer != null)
                    {
                        this.wbContainer.Visibility = Visibility.Collapsed;
                    }
                    if (this.wsHtmlHost != null)
                    {
                        this.wsHtmlHost.HostVisible = false;
                    }
                    this.tbInfo.Text = this.ui_culture_is_ja ? "ライセンスの取得に失敗しました" : "Failed in acquiring license.";
                    this.tbInfo.Visibility = Visibility.Visible;
                };
                SmartDispatcher.BeginInvoke(disp_act);
            }
        }

        /// <summary>
        /// Width and height of the forced ratio, e.g. (16, 9); set from fix_aspect_ratio in
        /// InitAspectRatio, and null means no override.
        /// </summary>
        public Tuple<int, int> player_aspect_ratio { get; set; }
        public IFixAspectRatio fix_aspect_ratio { get; set; }

        /// <summary>
        /// Detaches the size handler first so repeated MediaOpened calls do not stack handlers. The
        /// plugin falls back to Uniform stretch; an override switches it to Fill with margins that
        /// box the picture to the ratio. A ratio set earlier still applies when fix_aspect_ratio is
        /// null.
        /// </summary>
        public void InitAspectRatio()
        {
            this.MediaPresenterElement.SizeChanged -= this.MediaPresenterElement_SizeChanged;
            this.MediaPresenterElement_SizeChanged_attached = false;

            IMediaPlugin plugin = this.ActiveMediaPlugin;

            if (plugin != null)
            {
                plugin.Stretch = Stretch.Uniform;

                // The override applies only when the presenter is showing this plugin's visual
                // element.
                if (this.MediaPresenterElement != null && this.MediaPresenterElement.Content.Equals(plugin.VisualElement))
                {
                    MediaElement mediaelement = plugin.VisualElement as MediaElement;
                    if (mediaelement != null && this.fix_aspect_ratio != null)
                    {
                        Uri la_url = this.GetCurrentPlayItemLicenseServerUri();
                        string la_url_str = la_url != null ? la_url.ToString() : null;

                        this.player_aspect_ratio = this.fix_aspect_ratio.GetOverrideAspectRatio(la_url_str, mediaelement.NaturalVideoWidth, mediaelement.NaturalVideoHeight);
                    }
                    if (this.player_aspect_ratio != null)
                    {
                        plugin.Stretch = Stretch.Fill;
                        this.SetVisualElementMarginToFitAspectRatio();

                        this.MediaPresenterElement.SizeChanged += this.MediaPresenterElement_SizeChanged;
                        this.MediaPresenterElement_SizeChanged_attached = true;
                    }
                }
            }
        }

        /// <summary>
        /// Computes margins from the presenter size. E.g. 800x600 at 16:9 gives calc_w = 1066.7,
        /// which is not below 800, so calc_h = 450 and top and bottom margins are 75. E.g. 1000x450
        /// at 4:3 gives calc_w = 600, so left and right margins are 200.
        /// </summary>
        private void SetVisualElementMarginToFitAspectRatio()
        {
            IMediaPlugin plugin = this.ActiveMediaPlugin;
            FrameworkElement pluginVisualElement = plugin != null ? plugin.VisualElement : null;
            ContentControl mpe = this.MediaPresenterElement;
            if (pluginVisualElement != null && mpe != null && this.player_aspect_ratio != null)
            {
                plugin.Stretch = Stretch.Fill;

                int ar_w = this.player_aspect_ratio.Item1;
                int ar_h = this.player_aspect_ratio.Item2;
                Thickness mrg = new Thickness(0.0);
                double calc_w = mpe.ActualHeight * ar_w / ar_h;
                if (mpe.ActualWidth > calc_w)
                {
                    mrg.Left = mrg.Right = (mpe.ActualWidth - calc_w) * 0.5f;
                }
                else
                {
                    double calc_h = mpe.ActualWidth * ar_h / ar_w;
                    mrg.Top = mrg.Bottom = (mpe.ActualHeight - calc_h) * 0.5f;
                }
                pluginVisualElement.Margin = mrg;
            }
        }

        /// <summary>
        /// Margins depend on the presenter's size, so they are recomputed whenever it changes.
        /// </summary>
        private void MediaPresenterElement_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            this.SetVisualElementMarginToFitAspectRatio();
        }

        /// <summary>
        /// Supplies the Minimum and Maximum playback rate; when null, the speed buttons are hidden
        /// and rate changes are not applied.
        /// </summary>
        public IPlaySpeedControl play_speed_control { get; set; }

        private void InitSpeedChildren()
        {
            Grid PlaySpeedControlContainer = GetTemplateChild("PlaySpeedControlContainer") as Grid;
            if (PlaySpeedControlContainer != null)
            {
                if (this.play_speed_control != null)
                {
                    PlaySpeedControlContainer.Visibility = Visibility.Visible;

                    ButtonBase PlaySpeedUpBtn = GetTemplateChild("PlaySpeedUpBtn") as ButtonBase;
                    if (PlaySpeedUpBtn != null)
                    {
                        PlaySpeedUpBtn.Click += this.PlaySpeedUpBtn_Click;
                    }
                    ButtonBase PlaySpeedDnBtn = GetTemplateChild("PlaySpeedDnBtn") as ButtonBase;
                    if (PlaySpeedDnBtn != null)
                    {
                        PlaySpeedDnBtn.Click += this.PlaySpeedDnBtn_Click;
                    }
                }
                else
                {
                    PlaySpeedControlContainer.Visibility = Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Decimal steps keep the rate exact, e.g. 1.0 plus 0.1 is exactly 1.1, so the range checks
        /// and the label do not drift.
        /// </summary>
        private void PlaySpeedUpBtn_Click(object sender, RoutedEventArgs e)
        {
            this.SelectedPlaybackRate += 0.1M;
        }

        private void PlaySpeedDnBtn_Click(object sender, RoutedEventArgs e)
        {
            this.SelectedPlaybackRate -= 0.1M;
        }

        /// <summary>
        /// If the rate is already 1.0 the setter does nothing; the field starts at 0, so the first
        /// reset does apply 1.0 when the range allows it.
        /// </summary>
        private void ResetPlaySpeed()
        {
            this.SelectedPlaybackRate = 1.0M;
        }

        private Decimal _selected_playback_rate;
        /// <summary>
        /// Applies a rate only when it differs from the last one, a progressive plugin and a speed
        /// control exist, and the value lies within Minimum..Maximum; out-of-range values are
        /// ignored. Without a plugin or control the field is set to 1.0. For rates between 0.5 and
        /// 2.0 while unmuted, VolumeLevel is lowered by 0.01 and written back. The label reads e.g.
        /// "x 1.5".
        /// </summary>
        private Decimal SelectedPlaybackRate
        {
            set
            {
                if (this._selected_playback_rate != value)
                {
                    Microsoft.SilverlightMediaFramework.Plugins.Progressive.ProgressiveMediaPlugin plugin = this.ActiveMediaPlugin as Microsoft.SilverlightMediaFramework.Plugins.Progressive.ProgressiveMediaPlugin;
                    IPlaySpeedControl ctrl = this.play_speed_control;
                    if (plugin != null && ctrl != null)
                    {
                        if (ctrl.Minimum <= value && value <= ctrl.Maximum)
                        {
                            plugin.PlaybackRate = (double)value;
                            if (0.49M < value && value < 2.01M && !IsMuted)
                            {
                                VolumeLevel -= 0.01;
                                VolumeLevel = VolumeLevel;
                            }

                            TextBlock PlaySpeedTB = GetTemplateChild("PlaySpeedTB") as TextBlock;
                            if (PlaySpeedTB != null)
                            {
                                PlaySpeedTB.Text = string.Format("x {0:0.0}", value);
                            }
                            this._selected_playback_rate = value;
                        }
                    }
                    else
                    {
                        this._selected_playback_rate = 1.0M;
                    }
                }
            }
            get
            {
                return this._selected_playback_rate;
            }
        }
    }
}
