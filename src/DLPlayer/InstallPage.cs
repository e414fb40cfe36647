/*
 * Builds the in-browser page, a prompt and an Install button worded in Japanese or English, whose
 * click asks Silverlight to install the application out of browser.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace DLPlayer
{
    /// <summary>
    /// The in-browser screen. AppDL's InstallStateChanged handler moves the page on once the
    /// install has run.
    /// </summary>
    public class InstallPage : UserControl
    {
        public InstallPage()
        {
            // The culture is read once here, so the texts stay fixed for the page's life.
            bool is_ja = AppDL.ui_culture_is_ja;
            StackPanel panel = new StackPanel();
            panel.Children.Add(new TextBlock() { Text = is_ja ? "DLPlayer をこのコンピューターにインストールします" : "Install DLPlayer on this computer." });
            Button install_button = new Button() { Content = is_ja ? "インストール" : "Install" };
            install_button.Click += (sender, e) =>
            {
                try
                {
                    // Silverlight accepts Install only from a user-initiated event such as this
                    // click.
                    Application.Current.Install();
                }
                catch (InvalidOperationException)
                {
                    // Already installed.
                }
            };
            panel.Children.Add(install_button);
            Content = panel;
        }
    }
}
