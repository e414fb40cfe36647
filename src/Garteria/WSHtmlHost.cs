using System.Windows;
using System.Windows.Browser;

namespace Garteria
{
    /// <summary>
    /// In browser, shows the sign-in page in an iframe laid over the plug-in, through the HTML
    /// bridge. The iframe is made at first use. While visible it follows this element's place and
    /// size; the plug-in fills the page, so the element's place in the root visual is its place there.
    /// </summary>
    public class WSHtmlHost : FrameworkElement
    {
        private HtmlElement iframe;
        private bool host_visible = false;
        private string navigation_url = null;

        public WSHtmlHost()
        {
            SizeChanged += (sender, e) =>
            {
                if (host_visible)
                {
                    Place();
                }
            };
        }

        private void Place()
        {
            Point origin = TransformToVisual(Application.Current.RootVisual).Transform(new Point(0, 0));
            Frame.SetStyleAttribute("left", origin.X + "px");
            Frame.SetStyleAttribute("top", origin.Y + "px");
            Frame.SetStyleAttribute("width", ActualWidth + "px");
            Frame.SetStyleAttribute("height", ActualHeight + "px");
        }

        private HtmlElement Frame
        {
            get
            {
                if (iframe == null)
                {
                    iframe = HtmlPage.Document.CreateElement("iframe");
                    iframe.SetStyleAttribute("position", "absolute");
                    HtmlPage.Document.Body.AppendChild(iframe);
                }
                return iframe;
            }
        }

        public bool HostVisible
        {
            get { return host_visible; }
            set
            {
                host_visible = value;
                if (value)
                {
                    Place();
                }
                Frame.SetStyleAttribute("display", value ? "block" : "none");
            }
        }

        public string NavigationUrl
        {
            get { return navigation_url; }
            set
            {
                navigation_url = value;
                Frame.SetAttribute("src", value);
            }
        }
    }
}
