// Stand-in for the Silverlight Media Framework: the player control, its playlist, plugins and volume control.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.SilverlightMediaFramework.Core.Media;
using Microsoft.SilverlightMediaFramework.Utilities.Extensions;
using Microsoft.SilverlightMediaFramework.Plugins.Primitives;
using Microsoft.SilverlightMediaFramework.Plugins.Progressive;

namespace Microsoft.SilverlightMediaFramework.Core
{
    public class CustomEventArgs<T> : EventArgs
    {
        public CustomEventArgs(T value) { Value = value; }
        public T Value { get; private set; }
    }

    /// <summary>Plays its Playlist through a ProgressiveMediaPlugin shown in MediaPresenterElement.</summary>
    public class SMFPlayer : Control
    {
        ObservableCollection<PlaylistItem> playlist;
        ProgressiveMediaPlugin plugin;
        MediaPluginState state = MediaPluginState.Stopped;
        double volume = 0.5;
        bool muted;
        int loads;

        public event EventHandler MediaOpened;
        public event EventHandler<CustomEventArgs<Exception>> MediaFailed;
        public event EventHandler<CustomEventArgs<MediaPluginState>> PlayStateChanged;
        public event EventHandler<CustomEventArgs<double>> VolumeLevelChanged;
        public event EventHandler<CustomEventArgs<bool>> IsMutedChanged;
        public event EventHandler<CustomEventArgs<IList<PlaylistItem>>> PlaylistChanged;
        public event EventHandler PlaylistReachedEnd;

        public bool AutoPlay { get; set; } = true;
        public bool AllowFullScreenPinning { get; set; }
        public PlaylistItem CurrentPlaylistItem { get; set; }
        public Grid PlayerRoot { get; private set; }
        public ContentControl MediaPresenterElement { get; private set; }
        public IMediaPlugin ActiveMediaPlugin { get { return plugin; } }
        public TimeSpan PlaybackPosition { get { return plugin != null ? plugin.media.Position : TimeSpan.Zero; } }
        public TimeSpan EndPosition { get { return plugin != null ? plugin.media.NaturalDuration : TimeSpan.Zero; } }

        /// <summary>With AutoPlay, the current (else first) item loads on the dispatcher.</summary>
        public ObservableCollection<PlaylistItem> Playlist
        {
            get { return playlist; }
            set
            {
                playlist = value;
                int load = ++loads;
                PlaylistChanged?.Invoke(this, new CustomEventArgs<IList<PlaylistItem>>(value));
                if (value == null) Unload();
                else if (AutoPlay && value.Count > 0)
                    Dispatcher.BeginInvoke(() =>
                    {
                        if (load == loads && playlist.Count > 0) Load(playlist.Contains(CurrentPlaylistItem) ? CurrentPlaylistItem : playlist[0]);
                    });
            }
        }

        public MediaPluginState PlayState
        {
            get { return state; }
            private set
            {
                if (state == value) return;
                state = value;
                PlayStateChanged?.Invoke(this, new CustomEventArgs<MediaPluginState>(value));
            }
        }

        public double VolumeLevel
        {
            get { return volume; }
            set
            {
                if (volume == value) return;
                volume = value;
                if (plugin != null) plugin.media.Volume = value;
                VolumeLevelChanged?.Invoke(this, new CustomEventArgs<double>(value));
            }
        }

        public bool IsMuted
        {
            get { return muted; }
            set
            {
                if (muted == value) return;
                muted = value;
                if (plugin != null) plugin.media.IsMuted = value;
                IsMutedChanged?.Invoke(this, new CustomEventArgs<bool>(value));
            }
        }

        internal override string ScreenText { get { return PlayState.ToString(); } }

        public override void OnApplyTemplate()
        {
            PlayerRoot = GetTemplateChild("PlayerRoot") as Grid;
            MediaPresenterElement = GetTemplateChild("MediaPresenterElement") as ContentControl;
            var volume_control = GetTemplateChild("VolumeElement") as VolumeControl;
            if (volume_control != null) volume_control.player = this;
        }

        public virtual void Play() { plugin?.media.Play(); }
        public virtual void Pause() { plugin?.media.Pause(); }

        /// <summary>Moves to the next item, or raises PlaylistReachedEnd after the last.</summary>
        protected virtual void OnMediaEnded()
        {
            int next = playlist != null ? playlist.IndexOf(CurrentPlaylistItem) + 1 : 0;
            if (playlist != null && next > 0 && next < playlist.Count) Load(playlist[next]);
            else PlaylistReachedEnd?.Invoke(this, EventArgs.Empty);
        }

        protected virtual void OnMediaPluginLoaded() { }

        /// <summary>Builds a one-item Playlist from MediaUrl, DeliveryMethod and AutoPlay.</summary>
        public void LoadInitParams(IDictionary<string, string> initParams)
        {
            bool auto_play;
            if (bool.TryParse(initParams.GetEntryIgnoreCase("AutoPlay"), out auto_play)) AutoPlay = auto_play;
            if (!initParams.ContainsKeyIgnoreCase("MediaUrl")) return;
            DeliveryMethods delivery;
            Enum.TryParse(initParams.GetEntryIgnoreCase("DeliveryMethod"), true, out delivery);
            var item = new PlaylistItem { MediaSource = new Uri(initParams.GetEntryIgnoreCase("MediaUrl"), UriKind.RelativeOrAbsolute), DeliveryMethod = delivery };
            Playlist = new ObservableCollection<PlaylistItem> { item };
        }

        void Unload()
        {
            if (plugin == null) return;
            var media = plugin.media;
            plugin = null;
            media.Source = null;
            if (MediaPresenterElement != null) MediaPresenterElement.Content = null;
            PlayState = MediaPluginState.Stopped;
        }

        void Load(PlaylistItem item)
        {
            Unload();
            CurrentPlaylistItem = item;
            PlayState = MediaPluginState.Opening;
            // Adaptive streaming items always fail in this stub. The real framework plays them
            // through its Smooth Streaming plugin when that plugin is present.
            if (item.DeliveryMethod == DeliveryMethods.AdaptiveStreaming)
            {
                PlayState = MediaPluginState.Closed;
                MediaFailed?.Invoke(this, new CustomEventArgs<Exception>(new NotSupportedException("No media plugin plays adaptive streaming here.")));
                return;
            }
            plugin = new ProgressiveMediaPlugin();
            OnMediaPluginLoaded();
            var loaded = plugin;
            MediaElement media = plugin.media;
            if (MediaPresenterElement != null) MediaPresenterElement.Content = media;
            media.Volume = volume;
            media.IsMuted = muted;
            media.LicenseAcquirer = plugin.LicenseAcquirer;
            media.CurrentStateChanged += (s, e) => { if (plugin == loaded) PlayState = (MediaPluginState)Enum.Parse(typeof(MediaPluginState), media.CurrentState.ToString()); };
            media.MediaOpened += (s, e) =>
            {
                if (plugin != loaded) return;
                if (item.StartPosition != null) media.Position = item.StartPosition.Value;
                MediaOpened?.Invoke(this, EventArgs.Empty);
            };
            media.MediaFailed += (s, e) => { if (plugin == loaded) MediaFailed?.Invoke(this, new CustomEventArgs<Exception>(e.ErrorException)); };
            media.MediaEnded += (s, e) => { if (plugin == loaded) OnMediaEnded(); };
            media.Source = item.MediaSource;
        }
    }

    /// <summary>The template's volume control; the player follows its mute and level.</summary>
    public class VolumeControl : Control
    {
        internal SMFPlayer player;
        bool muted;
        double level = 0.5;
        public bool IsMuted
        {
            get { return player != null ? player.IsMuted : muted; }
            set { muted = value; if (player != null) player.IsMuted = value; }
        }
        public double VolumeLevel
        {
            get { return player != null ? player.VolumeLevel : level; }
            set { level = value; if (player != null) player.VolumeLevel = value; }
        }
        internal override string ScreenText { get { return "volume " + VolumeLevel + (IsMuted ? " muted" : ""); } }
        internal override void CommandClick() { IsMuted = !IsMuted; }
        internal override void CommandVolume(double level) { VolumeLevel = level; }
    }
}

namespace Microsoft.SilverlightMediaFramework.Core.Media
{
    public class PlaylistItem
    {
        public Uri MediaSource { get; set; }
        public DeliveryMethods DeliveryMethod { get; set; }
        public string Title { get; set; }
        public TimeSpan? StartPosition { get; set; }
    }
}

namespace Microsoft.SilverlightMediaFramework.Plugins.Primitives
{
    public enum MediaPluginState { Closed, Opening, Buffering, Playing, Paused, Stopped, Individualizing, AcquiringLicense, ClipPlaying }
    public enum DeliveryMethods { NotSpecified, ProgressiveDownload, AdaptiveStreaming }

    public interface IMediaPlugin
    {
        LicenseAcquirer LicenseAcquirer { get; set; }
        Stretch Stretch { get; set; }
        FrameworkElement VisualElement { get; }
    }
}

namespace Microsoft.SilverlightMediaFramework.Plugins.Progressive
{
    public class ProgressiveMediaPlugin : IMediaPlugin
    {
        internal readonly MediaElement media = new MediaElement();
        public LicenseAcquirer LicenseAcquirer { get; set; } = new LicenseAcquirer();
        public Stretch Stretch { get { return media.Stretch; } set { media.Stretch = value; } }
        public FrameworkElement VisualElement { get { return media; } }
        public double PlaybackRate { get { return media.PlaybackRate; } set { media.PlaybackRate = value; } }
    }
}

namespace Microsoft.SilverlightMediaFramework.Utilities.Extensions
{
    public static class DictionaryExtensions
    {
        public static bool ContainsKeyIgnoreCase(this IDictionary<string, string> dictionary, string key)
        {
            return dictionary.Keys.Any(k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase));
        }
        public static string GetEntryIgnoreCase(this IDictionary<string, string> dictionary, string key)
        {
            return dictionary.FirstOrDefault(kv => string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase)).Value;
        }
    }
}
