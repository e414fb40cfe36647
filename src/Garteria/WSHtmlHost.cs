using System.Windows;
using System.Windows.Browser;

namespace Garteria
{
    /// <summary>
    /// In browser, shows the sign-in page in an iframe laid over the plug-in, through the HTML
    /// bridge. The iframe is made at first use.
    /// </summary>
    public class WSHtmlHost : FrameworkElement
    {
        private HtmlElement iframe;
        private bool host_visible = false;
        private string navigation_url = null;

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
                    Frame.SetStyleAttribute("width", ActualWidth + "px");
                    Frame.SetStyleAttribute("height", ActualHeight + "px");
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
