using System.Windows;
using Garteria;

namespace WebEmbed
{
    /// <summary>
    /// Example: a web page's own Silverlight app embedding the player, loaded with the page's init
    /// params (MediaUrl, AutoPlay, PosterUrl, BeaconInterval, LAUrl, ...).
    /// </summary>
    public class App : Application
    {
        public App()
        {
            this.Startup += new StartupEventHandler(App_Startup);
        }

        private void App_Startup(object sender, StartupEventArgs e)
        {
            // The player posts to the UI thread through SmartDispatcher, so it is initialized first, as AppDL does.
            System.Windows.Threading.SmartDispatcher.Initialize();
            PlayerPage page = new PlayerPage();
            this.RootVisual = page;
            page.Player.LoadInitParams(e.InitParams);
        }
    }
}
