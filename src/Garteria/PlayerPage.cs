/*
 * Builds the player page in code. A WSPlayer takes its template from the embedded
 * WSPlayerTemplate.xaml resource, and a centred message TextBlock and a collapsed host grid are
 * stacked after it in one Grid, so they draw over the player. Only one of wb and wshh is created;
 * the other is passed as null to SetUIElements.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace Garteria
{
    /// <summary>
    /// The player with its template, and over it a message line and the sign-in page: a WebBrowser
    /// out of browser, a WSHtmlHost in browser.
    /// </summary>
    public class PlayerPage : UserControl
    {
        public WSPlayer Player { get; private set; }

        public PlayerPage()
        {
            Player = new WSPlayer();
            // The resource name must match exactly. If it does not, the stream is null and the
            // StreamReader constructor throws.
            using (var reader = new StreamReader(typeof(PlayerPage).Assembly.GetManifestResourceStream("WSPlayerTemplate.xaml")))
            {
                // The "as" cast gives a null template if the XAML's root element is not a
                // ControlTemplate.
                Player.Template = XamlReader.Load(reader.ReadToEnd()) as ControlTemplate;
            }
            TextBlock tb = new TextBlock()
            {
                Visibility = Visibility.Collapsed,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid wb_container = new Grid() { Visibility = Visibility.Collapsed };
            WebBrowser wb = null;
            WSHtmlHost wshh = null;
            if (Application.Current.IsRunningOutOfBrowser)
            {
                wb = new WebBrowser();
                wb_container.Children.Add(wb);
            }
            else
            {
                wshh = new WSHtmlHost();
                wb_container.Children.Add(wshh);
            }
            Grid root = new Grid();
            root.Children.Add(Player);
            root.Children.Add(tb);
            root.Children.Add(wb_container);
            Content = root;
            Player.SetUIElements(tb, wb_container, wb, wshh);
        }
    }
}
