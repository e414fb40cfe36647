/*
 * Application entry for this build: it creates the shared DLPlayer.AppDL helper with itself before
 * loading its XAML, and as a player hook it switches on overlapped controller mode once the
 * player's template is applied.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;


using System.Windows.Controls.Primitives;
using Microsoft.SilverlightMediaFramework.Core.Media;
using Microsoft.SilverlightMediaFramework.Plugins.Primitives;
using Microsoft.SilverlightMediaFramework.Plugins.Progressive;
using Garteria;

namespace DLPlayer_branovik
{
    public partial class App : Application, IPlayerHook
    {
        DLPlayer.AppDL appdl;
        public App()
        {
            appdl = new DLPlayer.AppDL(this);
            this.InitializeComponent();
        }

        void IPlayerHook.OnCreate(WSPlayer player)
        {
        }

        void IPlayerHook.OnApplyTemplate(WSPlayer player)
        {
            player.SetControllerOverlapped(true);
        }

    }
}
