/*
 * Out-of-browser main page. It keeps a list of media file paths taken from the open button, a drop
 * or the launcher, and plays them as one playlist. AddFile appends to paths and to the list box
 * together, so a list box index is also an index into paths. DoPlay turns every path into a
 * playlist item through PlayerTool and starts the selected one on a player page that is made once
 * and then reused. The player's return button pauses playback and puts this page back in the
 * container.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.SilverlightMediaFramework.Core.Media;
using Garteria;

namespace DLPlayer
{
    /// <summary>
    /// The main screen out of browser: the files taken in by the open button or by a drop, played
    /// as one playlist from the selected one.
    /// </summary>
    public class FileListPage : UserControl
    {
        Features features = new Features();
        /// <summary>
        /// Parallel to file_list.Items: entry i here is the full path of list item i.
        /// </summary>
        List<string> paths = new List<string>();
        ListBox file_list = new ListBox();
        Button update_button;
        /// <summary>
        /// Created on the first successful DoPlay and kept, so later plays reuse the same page and
        /// its single ReturnClick handler.
        /// </summary>
        PlayerPage player_page = null;

        public FileListPage()
        {
            bool is_ja = AppDL.ui_culture_is_ja;
            StackPanel panel = new StackPanel();
            Button open_button = new Button() { Content = is_ja ? "ファイルを開く..." : "Open File..." };
            open_button.Click += (sender, e) => DoOpenFile();
            panel.Children.Add(open_button);
            Button play_button = new Button() { Content = is_ja ? "再生" : "Play" };
            play_button.Click += (sender, e) => DoPlay();
            panel.Children.Add(play_button);
            Button settings_button = new Button() { Content = is_ja ? "設定..." : "Settings..." };
            settings_button.Click += (sender, e) => new CWPlayerSettings().Show();
            panel.Children.Add(settings_button);
            update_button = new Button() { Content = is_ja ? "更新する" : "Update", Visibility = Visibility.Collapsed };
            update_button.Click += (sender, e) => AppDL.update_check.StartUpdate();
            panel.Children.Add(update_button);
            panel.Children.Add(file_list);
            Content = panel;

            AllowDrop = true;
            Drop += new DragEventHandler(FileListPage_Drop);

            // AppDL makes its update check and takes the launcher's file just around this page's
            // creation, so both are looked at once the page is in place.
            Dispatcher.BeginInvoke(() =>
            {
                if (AppDL.update_check != null)
                {
                    // StatusChanged may be raised off the UI thread, so the visibility change is
                    // passed through SmartDispatcher.
                    AppDL.update_check.StatusChanged += (sender, e) => SmartDispatcher.BeginInvoke(ShowUpdateButton);
                    // Called once straight away, because the check may already have finished
                    // before the handler was attached.
                    ShowUpdateButton();
                }
                if (AppDL.is_from_launchaer && !String.IsNullOrEmpty(AppDL.filepath_from_launcher))
                {
                    AddFile(AppDL.filepath_from_launcher);
                    // AddFile appends, so the last index is the launcher's file; selecting it
                    // makes DoPlay start there.
                    file_list.SelectedIndex = paths.Count - 1;
                    DoPlay();
                }
            });
        }

        void ShowUpdateButton()
        {
            update_button.Visibility = AppDL.update_check.status == UpdateCheck.Status.UpdateExists ? Visibility.Visible : Visibility.Collapsed;
        }

        void AddFile(string path)
        {
            paths.Add(path);
            file_list.Items.Add(Path.GetFileName(path));
        }

        void DoOpenFile()
        {
            FileInfo file = AppDL.ChooseFile();
            if (file != null)
            {
                AddFile(file.FullName);
            }
        }

        void FileListPage_Drop(object sender, DragEventArgs e)
        {
            // Nothing happens when the drop carries no data or no FileInfo array. Handled is set
            // only when files were taken.
            var files = e.Data != null ? e.Data.GetData(DataFormats.FileDrop) as FileInfo[] : null;
            if (files != null && files.Length > 0)
            {
                foreach (FileInfo file in files)
                {
                    AddFile(file.FullName);
                }
                e.Handled = true;
            }
        }

        /// <summary>
        /// Files that cannot be played are left out of the playlist; when the selected one is such
        /// a file, nothing plays.
        /// </summary>
        void DoPlay()
        {
            // An empty list does nothing and shows no message.
            if (paths.Count == 0)
            {
                return;
            }
            // SelectedIndex is -1 when nothing is selected, so playback then starts from the first
            // file.
            int selected = Math.Max(file_list.SelectedIndex, 0);
            ObservableCollection<PlaylistItem> playlist = new ObservableCollection<PlaylistItem>();
            PlaylistItem start_item = null;
            for (int i = 0; i < paths.Count; ++i)
            {
                // The resolved path is written back into paths, so later plays start from it; the
                // name shown in file_list is not changed.
                paths[i] = PlayerTool.GetFinalPath(features, paths[i]);
                // The index i is passed along even when earlier items were dropped, so it matches
                // the position in paths, not in the playlist. For example, with paths A, B, C
                // where B gives null and C is selected, the playlist is [A, C] and starts at C.
                PlaylistItem item = PlayerTool.CreatePlaylistItem(features, paths[i], i, Path.GetFileName(paths[i]));
                if (item != null)
                {
                    playlist.Add(item);
                    if (i == selected)
                    {
                        start_item = item;
                    }
                }
            }
            // start_item stays null when the selected file gave no item. The other files are then
            // not played either.
            if (start_item == null)
            {
                string mes = AppDL.ui_culture_is_ja ? "再生できないファイルです" : "Not supported file.";
                MessageBox.Show(mes, Application.Current.MainWindow.Title, MessageBoxButton.OK);
                return;
            }
            // The handler is attached only here, on creation, so repeated plays do not stack
            // ReturnClick handlers.
            if (player_page == null)
            {
                player_page = PlayerTool.CreatePlayerPage(features);
                player_page.Player.ReturnClick += new RoutedEventHandler(Player_ReturnClick);
            }
            PlayerTool.StartPlayer(player_page, playlist, start_item);
        }

        void Player_ReturnClick(object sender, RoutedEventArgs e)
        {
            // Paused before switching back so the kept player does not go on playing while the
            // list is shown.
            player_page.Player.Pause();
            UserControlContainer.SwitchControl(this);
        }
    }
}
