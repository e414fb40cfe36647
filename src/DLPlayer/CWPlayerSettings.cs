/*
 * Builds the settings dialog in code. A full-screen check box is always shown, and a rename-.wmv
 * check box is shown only when both Features flags allow it; each box starts from its stored value
 * through ReadSetting. OK writes the boxes back into isolated storage as "True"/"False" strings
 * and saves them, while Cancel closes without writing anything.
 */
using System;
using System.IO.IsolatedStorage;
using System.Windows;
using System.Windows.Controls;
using Garteria;

namespace DLPlayer
{
    /// <summary>
    /// Edits the settings PlayerTool reads; OK saves them as bool strings.
    /// </summary>
    public class CWPlayerSettings : ChildWindow
    {
        CheckBox cb_full_screen;
        /// <summary>
        /// Stays null when the Features check leaves the box out; OKButton_Click tests for null so
        /// that the stored RenameWmv value is then left as it was.
        /// </summary>
        CheckBox cb_rename_wmv = null;

        public CWPlayerSettings()
        {
            bool is_ja = AppDL.ui_culture_is_ja;
            Features features = new Features();
            Title = is_ja ? "設定" : "Settings";
            StackPanel panel = new StackPanel();
            cb_full_screen = new CheckBox() { Content = is_ja ? "再生開始時に全画面表示にする" : "Full screen at playback start", IsChecked = ReadSetting(AppSettings.keyPlayerFullScreen) };
            panel.Children.Add(cb_full_screen);
            // Both flags must be on. If either is off, no box is made and the user cannot change
            // this setting here.
            if (features.AcceptWmvPyv && features.CanChangeWmvToWswmv)
            {
                cb_rename_wmv = new CheckBox() { Content = is_ja ? ".wmv ファイルを .wswmv に変更する" : "Rename .wmv files to .wswmv", IsChecked = ReadSetting(AppSettings.keyRenameWmv) };
                panel.Children.Add(cb_rename_wmv);
            }
            Button ok_button = new Button() { Content = "OK" };
            ok_button.Click += new RoutedEventHandler(OKButton_Click);
            panel.Children.Add(ok_button);
            Button cancel_button = new Button() { Content = is_ja ? "キャンセル" : "Cancel" };
            cancel_button.Click += (sender, e) =>
            {
                DialogResult = false;
                Close();
            };
            panel.Children.Add(cancel_button);
            Content = panel;
        }

        /// <summary>
        /// Any failure reads as false: a missing key, a value that is not a string, or a string
        /// other than "True"/"False" (case and surrounding spaces ignored by Boolean.Parse).
        /// </summary>
        static bool ReadSetting(string key)
        {
            try
            {
                return Boolean.Parse(AppSettings.GetSettings()[key] as String);
            }
            catch
            {
                return false;
            }
        }

        void OKButton_Click(object sender, RoutedEventArgs e)
        {
            IsolatedStorageSettings settings = AppSettings.GetSettings();
            // IsChecked is a bool?, so comparing with true turns null into false. The stored text
            // is therefore always "True" or "False", which ReadSetting parses back.
            settings[AppSettings.keyPlayerFullScreen] = (cb_full_screen.IsChecked == true).ToString();
            if (cb_rename_wmv != null)
            {
                settings[AppSettings.keyRenameWmv] = (cb_rename_wmv.IsChecked == true).ToString();
            }
            settings.Save();
            DialogResult = true;
            Close();
        }
    }
}
