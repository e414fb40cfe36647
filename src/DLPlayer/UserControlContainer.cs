using System.Windows;
using System.Windows.Controls;

namespace DLPlayer
{
    /// <summary>
    /// The application's RootVisual; shows one page at a time.
    /// </summary>
    public class UserControlContainer : UserControl
    {
        public static void SwitchControl(UIElement control)
        {
            UserControlContainer container = Application.Current.RootVisual as UserControlContainer;
            container.Content = control;
        }
    }
}
