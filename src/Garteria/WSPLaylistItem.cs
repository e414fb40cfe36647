/*
 * Extends the media framework's PlaylistItem with an optional index and a license acquisition URL
 * string.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Interop;
using System.Windows.Messaging;
using Microsoft.SilverlightMediaFramework.Core;
using Microsoft.SilverlightMediaFramework.Plugins;
using Microsoft.SilverlightMediaFramework.Plugins.Primitives;
using Microsoft.SilverlightMediaFramework.Utilities.Extensions;
using Microsoft.SilverlightMediaFramework.Core.Media;
using System.Xml.XPath;
using System.Json;
using System.Windows.Messaging;
using System.Net.Browser;
using System.Windows.Browser;

namespace Garteria
{
    public class WSPlaylistItem : PlaylistItem 
    {
        /// <summary>
        /// Nullable, so an item can have no index.
        /// </summary>
        public int? index { get; set; }
        public string la_url { get; set; }
    }
}
