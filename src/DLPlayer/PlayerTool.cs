/*
 * Builds player pages and playlist items for local media files and decides per file whether it may
 * be played. CheckLaUrl accepts a file that is MP4 or has no license address when non-DRM content
 * is accepted, or whose license address, after an optional rewrite by the features object, passes
 * validation. CreatePlaylistItem wraps an accepted file with that final address, and StartPlayer
 * installs the playlist, switches to the player page and may enter full screen. GetFinalPath can
 * rename .wmv files before use.
 */
using Microsoft.SilverlightMediaFramework.Plugins.Primitives;
using System;
using System.Windows;
using System.IO;
using Microsoft.SilverlightMediaFramework.Core.Media;
using System.Windows.Input;
using Garteria;
using System.IO.IsolatedStorage;
using System.Collections.ObjectModel;

namespace DLPlayer
{
    public static class PlayerTool
    {
        const string local_file_prefix = "file://";

        static public Garteria.PlayerPage CreatePlayerPage(Features features)
        {
            Garteria.PlayerPage player_page = new Garteria.PlayerPage();
            player_page.Player.ui_culture_is_ja = AppDL.ui_culture_is_ja;
            // The speed control is set only if the features object also implements
            // IPlaySpeedControl; otherwise the as cast yields null.
            if (features.CanChangePlaySpeed)
            {
                player_page.Player.play_speed_control = features as Garteria.IPlaySpeedControl;
            }
            player_page.Player.player_aspect_ratio = null;
            player_page.Player.fix_aspect_ratio = features;
            return player_page;
        }

        static public void StartPlayer(Garteria.PlayerPage player_page, ObservableCollection<Microsoft.SilverlightMediaFramework.Core.Media.PlaylistItem> playlist, Microsoft.SilverlightMediaFramework.Core.Media.PlaylistItem start_item)
        {
            player_page.Player.CurrentPlaylistItem = null;
            player_page.Player.Playlist = playlist;
            if (start_item != null)
            {
                player_page.Player.CurrentPlaylistItem = start_item;
            }
            UserControlContainer.SwitchControl(player_page);
            // プレイヤー再生開始
            bool is_full_screen = false;
            // A missing key, a non-string value or unparsable text throws here and leaves full
            // screen off.
            try
            {
                IsolatedStorageSettings settings = AppSettings.GetSettings();
                is_full_screen = Boolean.Parse(settings[AppSettings.keyPlayerFullScreen] as String);
            }
            catch
            {
            }
            // Holding Shift inverts the saved choice: saved true with Shift gives windowed, saved
            // false with Shift gives full screen.
            is_full_screen ^= !(Keyboard.Modifiers & ModifierKeys.Shift).Equals(ModifierKeys.None);
            if (is_full_screen)
            {
                Application.Current.Host.Content.IsFullScreen = true;
            }
        }


        static public void StartPlayer(Garteria.PlayerPage player_page, Microsoft.SilverlightMediaFramework.Core.Media.PlaylistItem playlist_item)
        {
            ObservableCollection<PlaylistItem> playlist = new ObservableCollection<PlaylistItem>();
            playlist.Add(playlist_item);
            StartPlayer(player_page, playlist, null);
        }

        static public bool CheckLaUrl(out string la_url, Features features, string path)
        {
            la_url = null;
            try
            {
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    if (MP4File.IsMP4File(fs))
                    {
                        // An MP4 file is not inspected for a license address, so it passes only if
                        // non-DRM content is accepted, and la_url stays null.
                        return features.AcceptNonDRM;
                    }
                    AsfEncryptedFile enc_asf = new DLPlayer.AsfEncryptedFile(fs, fs.Length);
                    fs.Close();
                    AsfEncryptedFile.LaInfo la_info = enc_asf.GetLaInfo();
                    la_url = la_info.la_url;
                    if (String.IsNullOrEmpty(la_url))
                    {
                        return features.AcceptNonDRM;
                    }
                    // The override is tried only when wmv/pyv content is accepted; when it
                    // declines, the address from the file is validated unchanged.
                    ILaUrlOverride override_interface = features as ILaUrlOverride;
                    if (features.AcceptWmvPyv && override_interface != null)
                    {
                        string override_url = null;
                        if (override_interface.GetLaUrlOverride(ref override_url, la_url, la_info.content_distributor, la_info.cid))
                        {
                            la_url = override_url;
                        }
                    }
                    if (!features.IsValidLaUrl(la_url))
                    {
                        return false;
                    }
                    return true;
                }
            }
            catch
            {
            }
            // Any exception while opening or parsing the file counts as not playable.
            return false;
        }

        static public PlaylistItem CreatePlaylistItem(Features features, string path, int? index, string title)
        {
            FileInfo fi = new FileInfo(path);
            String la_url;
            // Existence is checked before opening the file; a null result means the file was
            // missing or rejected.
            if (fi.Exists && CheckLaUrl(out la_url, features, path))
            {
                WSPlaylistItem playlist_item = new WSPlaylistItem()
                {
                    index = index,
                    la_url = la_url,
                    MediaSource = new Uri(local_file_prefix + fi.FullName),
                    DeliveryMethod = DeliveryMethods.ProgressiveDownload,
                    Title = title
                };
                return playlist_item;
            }
            return null;
        }

        public static string GetFinalPath(Features features, string path)
        {
            bool is_enabled_rename_wmv = false;
            try
            {
                // All three must hold; a missing or unparsable rename setting throws inside this
                // try and leaves renaming off.
                is_enabled_rename_wmv = features.AcceptWmvPyv && features.CanChangeWmvToWswmv && Boolean.Parse(AppSettings.GetSettings()[AppSettings.keyRenameWmv] as String);
            }
            catch
            {
            }
            FileInfo fi = new FileInfo(path);
            // The extension test ignores case, so a.WMV is also moved, becoming a.wswmv.
            if (is_enabled_rename_wmv && fi.Extension.Equals(".wmv", StringComparison.InvariantCultureIgnoreCase))
            {
                try
                {
                    string orig_path = fi.FullName;
                    string new_path = System.IO.Path.ChangeExtension(orig_path, ".wswmv");
                    File.Move(orig_path, new_path);
                    return new_path;
                }
                catch
                {
                }
            }
            // Reached when renaming is off, the file is not .wmv, or the move failed; the caller
            // then keeps the original path.
            return path;
        }
    }
}
