/*
 * Shows a context menu of labelled actions in a popup that spans the whole plugin area. A
 * transparent canvas fills the popup, so a click outside the list closes it, and the list is
 * anchored with its bottom-right corner at the given point. Choosing an entry hides the popup
 * first and then runs that entry's action.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace DLPlayer
{
    public class ListBoxMenu
    {
        /// <summary>
        /// Label and action pairs in display order; the list is held by reference and read on each
        /// Open, so later changes show next time.
        /// </summary>
        List<System.Tuple<string, System.Action>> _items = null;
        Popup _popup = null;

        public ListBoxMenu(List<System.Tuple<string, System.Action>> items)
        {
            _items = items;
        }

        public void Open(Point point)
        {
            ShowPopup(point);
        }

        public void Close()
        {
            HidePopup();
        }

        private void ShowPopup(Point point)
        {
            // Reopening closes and drops the previous popup, so only one menu is shown at a time.
            if (_popup != null)
            {
                _popup.IsOpen = false;
                _popup = null;
            }
            _popup = CreateContextMenu(point);
            _popup.IsOpen = true;
        }

        void HidePopup()
        {
            // Only hides the popup; it stays referenced until the next ShowPopup replaces it.
            _popup.IsOpen = false;
        }

        Popup CreateContextMenu(Point point)
        {
            Popup popup = new Popup();

            Grid grid = new Grid();
            popup.Child = grid;
            {
                Canvas cover = new Canvas();
                cover.MouseLeftButtonDown += (sender, e) =>
                {
                    HidePopup();
                };
                cover.MouseRightButtonDown += (sender, e) =>
                {
                    // Handling the right click keeps the default Silverlight context menu from
                    // appearing while the cover closes this one.
                    e.Handled = true;
                    HidePopup();
                };
                cover.Background = new SolidColorBrush(Colors.Transparent);
                grid.Children.Add(cover);
                grid.Children.Add(CreateContextMenuItems(point));
                grid.Width = Application.Current.Host.Content.ActualWidth;
                grid.Height = Application.Current.Host.Content.ActualHeight;

                cover.Width = grid.Width;
                cover.Height = grid.Height;
            }
            return popup;
        }

        FrameworkElement CreateContextMenuItems(Point point)
        {
            ListBox listBox = new ListBox();
            foreach (var item in _items)
            {
                TextBlock textBlock = new TextBlock()
                {
                    Text = item.Item1,
                };

                textBlock.MouseLeftButtonUp += (sender, e) =>
                {
                    HidePopup();

                    item.Item2();
                };
                listBox.Items.Add(textBlock);
            }

            // Right and bottom margins are the distances from the point to the far edges; for
            // point (600, 400) in an 800 by 600 area both are 200, so the list ends at the point.
            Grid grid = new Grid()
            {
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                VerticalAlignment = System.Windows.VerticalAlignment.Bottom,
                Margin = new Thickness(
                    0,
                    0,
                    Application.Current.Host.Content.ActualWidth - point.X,
                    Application.Current.Host.Content.ActualHeight - point.Y
                )
            };
            grid.Children.Add(listBox);
            return grid;
        }
    }
}
