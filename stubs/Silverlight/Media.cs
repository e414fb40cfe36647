// Stand-in for the Silverlight runtime: media (the renderer's stand-in), DRM licence acquisition, brushes and animation.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Threading;

namespace System.Windows.Media
{
    public enum Stretch { None, Fill, Uniform, UniformToFill }
    public struct Color { public byte A, R, G, B; }
    /// <summary>
    /// All four channels are zero here, whereas Silverlight's Colors.Transparent is zero alpha over
    /// white.
    /// </summary>
    public static class Colors { public static Color Transparent { get { return new Color(); } } }
    public class Brush : DependencyObject { }
    public class SolidColorBrush : Brush
    {
        public SolidColorBrush(Color color) { Color = color; }
        public Color Color { get; set; }
    }
    public class ImageSource : DependencyObject { }
    public class GeneralTransform
    {
        /// <summary>
        /// This returns the point unchanged, where Silverlight maps it into the other element's
        /// coordinates.
        /// </summary>
        public Point Transform(Point point) { return point; }
    }

    public enum MediaElementState { Closed, Opening, Buffering, Playing, Paused, Stopped, Individualizing, AcquiringLicense }

    public class AcquireLicenseCompletedEventArgs : EventArgs
    {
        public bool Cancelled { get; internal set; }
        public Exception Error { get; internal set; }
    }

    /// <summary>
    /// There is no DRM client here: a licence response is never accepted, so acquisition ends
    /// Cancelled after CancelAsync and with an Error otherwise.
    /// </summary>
    public class LicenseAcquirer
    {
        internal Action<AcquireLicenseCompletedEventArgs> done;
        public Uri LicenseServerUriOverride { get; set; }
        public string ChallengeCustomData { get; set; }
        public event EventHandler<AcquireLicenseCompletedEventArgs> AcquireLicenseCompleted;

        protected virtual void OnAcquireLicense(Stream licenseChallenge, Uri licenseServerUri)
        {
            // The challenge and the licence server address are ignored and nothing is sent.
            // Silverlight's default posts the challenge to the licence server and passes the reply
            // on.
            SetLicenseResponse(Stream.Null);
        }
        internal void Acquire(Stream challenge, Uri uri) { OnAcquireLicense(challenge, uri); }
        public void SetLicenseResponse(Stream licenseResponse)
        {
            Complete(new AcquireLicenseCompletedEventArgs { Error = new InvalidOperationException("6001 The licence response was not accepted: there is no DRM client.") });
        }
        public void CancelAsync() { Complete(new AcquireLicenseCompletedEventArgs { Cancelled = true }); }
        void Complete(AcquireLicenseCompletedEventArgs e)
        {
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                AcquireLicenseCompleted?.Invoke(this, e);
                done?.Invoke(e);
            });
        }
    }
}

namespace System.Windows.Controls
{
    using System.Windows.Media;

    /// <summary>
    /// Opens local files only. MP4: size from the first video track, duration from mvhd, and a
    /// position that moves on a timer. ASF: protected content asks its LicenseAcquirer, which never
    /// grants a licence here.
    /// </summary>
    public class MediaElement : FrameworkElement
    {
        static readonly byte[] asfHeader = new Guid("75B22630-668E-11CF-A6D9-00AA0062CE6C").ToByteArray();
        static readonly byte[] asfEncryption = new Guid("298AE614-2622-4C17-B935-DAE07EE9289C").ToByteArray();
        static readonly byte[] asfFileProperties = new Guid("8CABDCA1-A947-11CF-8EE4-00C00C205365").ToByteArray();
        Uri source;
        DispatcherTimer timer;
        DateTime last_tick;
        MediaElementState state;

        public Uri Source { get { return source; } set { source = value; Close(); if (value != null) Dispatcher.BeginInvoke(Open); } }
        public bool AutoPlay { get; set; } = true;
        public TimeSpan Position { get; set; }
        public TimeSpan NaturalDuration { get; private set; }
        public int NaturalVideoWidth { get; private set; }
        public int NaturalVideoHeight { get; private set; }
        public double Volume { get; set; } = 0.5;
        public bool IsMuted { get; set; }
        public double PlaybackRate { get; set; } = 1.0;
        public Stretch Stretch { get; set; }
        public LicenseAcquirer LicenseAcquirer { get; set; } = new LicenseAcquirer();
        public MediaElementState CurrentState
        {
            get { return state; }
            private set { if (state != value) { state = value; CurrentStateChanged?.Invoke(this, new RoutedEventArgs()); } }
        }
        public event RoutedEventHandler MediaOpened;
        public event EventHandler<ExceptionRoutedEventArgs> MediaFailed;
        public event RoutedEventHandler MediaEnded;
        public event RoutedEventHandler CurrentStateChanged;

        internal override string ScreenText
        {
            get
            {
                string s = source == null ? "" : Path.GetFileName(source.LocalPath);
                return s + " " + state + " " + Position.ToString(@"hh\:mm\:ss\.f") + "/" + NaturalDuration.ToString(@"hh\:mm\:ss\.f");
            }
        }

        void Close()
        {
            timer?.Stop();
            Position = TimeSpan.Zero;
            NaturalDuration = TimeSpan.Zero;
            NaturalVideoWidth = NaturalVideoHeight = 0;
            CurrentState = MediaElementState.Closed;
        }

        void Fail(string message)
        {
            CurrentState = MediaElementState.Closed;
            MediaFailed?.Invoke(this, new ExceptionRoutedEventArgs { ErrorException = new Exception(message) });
        }

        void Open()
        {
            Uri opened = source;
            if (opened == null) return;
            CurrentState = MediaElementState.Opening;
            byte[] data;
            try
            {
                if (!opened.IsFile) throw new IOException();
                data = File.ReadAllBytes(opened.LocalPath);
            }
            catch (Exception)
            {
                Fail("4001 AG_E_NETWORK_ERROR");
                return;
            }
            if (Starts(data, 0, asfHeader))
            {
                OpenAsf(data);
            }
            else if (data.Length >= 8 && Encoding.ASCII.GetString(data, 4, 4) == "ftyp")
            {
                ReadMp4(data, 0, data.Length);
                Opened();
            }
            else
            {
                Fail("3001 AG_E_INVALID_FILE_FORMAT");
            }
        }

        void OpenAsf(byte[] data)
        {
            long header_size = BitConverter.ToInt64(data, 16);
            int pos = 30;
            byte[] drm_header = null;
            while (pos + 24 <= header_size && pos + 24 <= data.Length)
            {
                long size = BitConverter.ToInt64(data, pos + 16);
                if (Starts(data, pos, asfEncryption))
                {
                    drm_header = new byte[BitConverter.ToInt32(data, pos + 24)];
                    Array.Copy(data, pos + 28, drm_header, 0, drm_header.Length);
                }
                else if (Starts(data, pos, asfFileProperties))
                {
                    NaturalDuration = TimeSpan.FromTicks(BitConverter.ToInt64(data, pos + 64) - BitConverter.ToInt64(data, pos + 80) * 10000);
                }
                if (size < 24) break;
                pos += (int)size;
            }
            if (drm_header == null)
            {
                Opened();
                return;
            }
            string header = Encoding.Unicode.GetString(drm_header);
            Match m = Regex.Match(header, "<(LA_URL|LAINFO)>([^<]*)</");
            Match kid = Regex.Match(header, "<KID>([^<]*)</KID>");
            CurrentState = MediaElementState.AcquiringLicense;
            LicenseAcquirer acquirer = LicenseAcquirer;
            Uri opened = source;
            acquirer.done = e =>
            {
                if (source == opened && e.Error != null) Fail(e.Error.Message);
            };
            string challenge = "<?xml version=\"1.0\" encoding=\"utf-8\"?><AcquireLicense><KID>" + kid.Groups[1].Value + "</KID><CustomData>" + acquirer.ChallengeCustomData + "</CustomData></AcquireLicense>";
            acquirer.Acquire(new MemoryStream(Encoding.UTF8.GetBytes(challenge)), m.Success ? new Uri(m.Groups[2].Value) : null);
        }

        /// <summary>Walks the boxes: mvhd gives the duration, the first tkhd with a size the video size.</summary>
        void ReadMp4(byte[] d, int start, int end)
        {
            for (int pos = start; pos + 8 <= end;)
            {
                int size = BE(d, pos);
                string type = Encoding.ASCII.GetString(d, pos + 4, 4);
                if (size < 8 || pos + size > end) break;
                if (type == "moov" || type == "trak") ReadMp4(d, pos + 8, pos + size);
                else if (type == "mvhd" && d[pos + 8] == 0) NaturalDuration = TimeSpan.FromSeconds((double)(uint)BE(d, pos + 24) / BE(d, pos + 20));
                else if (type == "tkhd" && NaturalVideoWidth == 0 && d[pos + 8] == 0)
                {
                    NaturalVideoWidth = BE(d, pos + 84) >> 16;
                    NaturalVideoHeight = BE(d, pos + 88) >> 16;
                }
                pos += size;
            }
        }

        static int BE(byte[] d, int p) { return d[p] << 24 | d[p + 1] << 16 | d[p + 2] << 8 | d[p + 3]; }
        static bool Starts(byte[] d, int p, byte[] guid)
        {
            if (d.Length < p + 16) return false;
            for (int i = 0; i < 16; i++) if (d[p + i] != guid[i]) return false;
            return true;
        }

        void Opened()
        {
            CurrentState = MediaElementState.Stopped;
            MediaOpened?.Invoke(this, new RoutedEventArgs());
            if (AutoPlay) Play();
        }

        public void Play()
        {
            if (state != MediaElementState.Stopped && state != MediaElementState.Paused) return;
            if (timer == null)
            {
                timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
                timer.Tick += (s, e) => Tick();
            }
            last_tick = DateTime.Now;
            timer.Start();
            CurrentState = MediaElementState.Playing;
        }

        void Tick()
        {
            DateTime now = DateTime.Now;
            Position += TimeSpan.FromTicks((long)((now - last_tick).Ticks * PlaybackRate));
            last_tick = now;
            if (Position >= NaturalDuration)
            {
                Position = NaturalDuration;
                timer.Stop();
                CurrentState = MediaElementState.Paused;
                MediaEnded?.Invoke(this, new RoutedEventArgs());
            }
        }

        public void Pause()
        {
            if (state != MediaElementState.Playing) return;
            timer.Stop();
            CurrentState = MediaElementState.Paused;
        }

        public void Stop()
        {
            if (state != MediaElementState.Playing && state != MediaElementState.Paused) return;
            timer.Stop();
            Position = TimeSpan.Zero;
            CurrentState = MediaElementState.Stopped;
        }
    }
}

namespace System.Windows.Media.Imaging
{
    public class BitmapImage : ImageSource
    {
        public BitmapImage(Uri uriSource) { UriSource = uriSource; }
        public Uri UriSource { get; set; }
    }
}

namespace System.Windows.Media.Animation
{
    public class Timeline : DependencyObject
    {
        internal string target_name, target_property;
    }

    public class DoubleAnimation : Timeline
    {
        public double? To { get; set; }
    }

    /// <summary>Begin sets each animation's To on its target at once: there is no renderer to animate.</summary>
    [Markup.ContentProperty("Children")]
    public class Storyboard : Timeline
    {
        internal Dictionary<string, object> names;
        public List<Timeline> Children { get; } = new List<Timeline>();
        public static void SetTargetName(Timeline element, string name) { element.target_name = name; }
        public static void SetTargetProperty(Timeline element, string path) { element.target_property = path; }

        public void Begin()
        {
            foreach (DoubleAnimation a in Children.OfType<DoubleAnimation>())
            {
                object target;
                if (a.To == null || names == null || !names.TryGetValue(a.target_name, out target)) continue;
                // Only the last dotted segment of the property path is used, and it is set as a
                // plain CLR property on the named object at once, so (UIElement.Opacity) sets
                // Opacity immediately. Silverlight resolves the whole path, attached properties
                // included, and animates toward To over the animation's duration.
                target.GetType().GetProperty(a.target_property.Trim('(', ')').Split('.').Last()).SetValue(target, a.To.Value);
            }
        }
    }
}
