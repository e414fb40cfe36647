using System;
using System.Collections.Generic;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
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
using System.IO;
using System.Text;
using System.Reflection;
using System.Windows.Browser;

namespace Garteria
{
    /// <summary>
    /// Acquires DRM licenses through Silverlight's LicenseAcquirer without applying the server
    /// reply itself. OnAcquireLicense saves the challenge and a scheme-matched server URL, then
    /// POSTs the challenge asynchronously. The response text is passed to OnAquireResponse, whose
    /// handler must hand a license back through SetLicenseString or retry through
    /// RetryAcquireLicense with custom data. Any failure cancels through CancelAsync.
    /// GetChallengeCustomData builds the base64 JSON client description.
    /// </summary>
    public class WSPRLicenseAcquirer : LicenseAcquirer
    {
        public class OnAcquireResponseEventArgs : EventArgs
        {
            public string responseStr { get; set; }
        }
        public event EventHandler<EventArgs> OnAquireStart = delegate { };
        public event EventHandler<OnAcquireResponseEventArgs> OnAquireResponse = delegate { };

        /// <summary>
        /// Kept after the first request so RetryAcquireLicense can resend the same challenge to the
        /// same URL.
        /// </summary>
        protected string challenge_string;
        protected string resolved_la_url;

        public WSPRLicenseAcquirer()
        {
        }

        #region override protected method of LicenseAcquirer

        protected override void OnAcquireLicense(Stream licenseChallenge, Uri licenseServerUri)
        {
            OnAquireStart(this, EventArgs.Empty);

            try
            {
                var sr = new StreamReader(licenseChallenge);
                this.challenge_string = sr.ReadToEnd();
                // A set LicenseServerUriOverride wins over the URI from the content.
                string la_url = (LicenseServerUriOverride == null) ? licenseServerUri.ToString() : LicenseServerUriOverride.ToString();
                {//scheme mode feature
                    string scheme = Application.Current.Host.Source.Scheme;
                    if (scheme == Uri.UriSchemeHttps)
                    {
                        la_url = la_url.Replace("http://", "https://");
                    }
                    else if (scheme == Uri.UriSchemeHttp)
                    {
                        la_url = la_url.Replace("https://", "http://");
                    }
                }
                this.resolved_la_url = la_url;
                DoAcquireLicense(la_url);
            }
            catch (System.Exception)
            {
                CancelAcquireLicense();
            }

        }
        #endregion

        #region local functions
        
        private void DoAcquireLicense(string la_url)
        {
            try
            {
                HttpWebRequest webrequest = WebRequest.Create(new Uri(la_url)) as HttpWebRequest;
                webrequest.Method = "POST";
                webrequest.ContentType = "text/xml";
                webrequest.Headers["msprdrm_server_redirect_compat"] = "false";
                webrequest.Headers["msprdrm_server_exception_compat"] = "false";
                webrequest.BeginGetRequestStream(RequestStreamCallback, webrequest);
            }
            catch (System.Exception)
            {
                CancelAcquireLicense();
            }
        }

        public void RetryAcquireLicense(string ext_custom_data)
        {
            OnAquireStart(this, EventArgs.Empty);
            string la_url = resolved_la_url;
            la_url = la_url + (la_url.IndexOf('?') < 0 ? '?' : '&') + "custom_data=" + ext_custom_data;
            DoAcquireLicense(la_url);
        }

        private void RequestStreamCallback(IAsyncResult ar) 
		{
            try
            {
                var req = ar.AsyncState as HttpWebRequest;
                req.ContentType = "text/xml";
                var reqStream = req.EndGetRequestStream(ar);
                var writer = new StreamWriter(reqStream, System.Text.Encoding.UTF8);
                writer.Write(this.challenge_string);
                writer.Close();

                req.BeginGetResponse(ResponseCallback, req);
            }
            catch(System.Exception)
            {
                CancelAcquireLicense();
            }
        }

        /// <summary>
        /// A WebException's response is used, so a non-200 reply is checked by status rather than
        /// thrown; any status other than OK cancels.
        /// </summary>
        private void ResponseCallback(IAsyncResult ar)
        {
            try
            {
                var req = ar.AsyncState as HttpWebRequest;
                HttpWebResponse response;
                try
                {
                    response = req.EndGetResponse(ar) as HttpWebResponse;
                }
                catch (WebException we)
                {
                    response = we.Response as HttpWebResponse;
                }

                if (response.StatusCode != HttpStatusCode.OK)
                {
                    response.Close();
                    CancelAcquireLicense();
                    return;
                }

                Stream respStream = response.GetResponseStream();
                var reader = new StreamReader(respStream);
                string respStr = reader.ReadToEnd();
                reader.Close();

                // Handlers get the raw text and decide what to do with it; nothing is applied
                // here.
                OnAquireResponse(this, new OnAcquireResponseEventArgs{ responseStr = respStr });
            }
            catch (System.Exception)
            {
                CancelAcquireLicense();
            }
        }
        
        /// <summary>
        /// Passes the license text as UTF-8 bytes to SetLicenseResponse.
        /// </summary>
        public void SetLicenseString(string license)
        {
            MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(license));
            SetLicenseResponse(stream);
        }

        private void CancelAcquireLicense()
        {
            this.CancelAsync();
        }

        #endregion
        
        #region challenge custom data

        /// <summary>
        /// Returns standard base64 of UTF-8 JSON holding client_info (OS, runtime and xap version,
        /// plus browser data only in the browser), xap_path and, when present, auth_token. The
        /// input is base64url JSON, and only its auth_token is copied. A decode or parse failure is
        /// skipped, so the other fields are still returned.
        /// </summary>
        public static string GetChallengeCustomData(string init_custom_data)
        {
            Dictionary<string, JsonValue> client_info_values = new Dictionary<string, JsonValue>();
            {
                client_info_values.Add("os_version", Environment.OSVersion.ToString());
                client_info_values.Add("silverlight_version", Environment.Version.ToString());
                var asm = System.Reflection.Assembly.GetExecutingAssembly();
                object[] attrs = asm.GetCustomAttributes(typeof(AssemblyFileVersionAttribute), false);
                if (attrs != null && attrs.Length > 0)
                {
                    AssemblyFileVersionAttribute afva = attrs[0] as AssemblyFileVersionAttribute;
                    client_info_values.Add("xap_version", afva.Version);
                }
                if (Application.Current.IsRunningOutOfBrowser == false)
                {
                    client_info_values.Add("browser_name", HtmlPage.BrowserInformation.Name);
                    client_info_values.Add("browser_version", HtmlPage.BrowserInformation.BrowserVersion.ToString());
                    client_info_values.Add("browser_platform", HtmlPage.BrowserInformation.Platform);
                }
            }
            KeyValuePair<string, JsonValue> client_info = new KeyValuePair<string, JsonValue>("client_info", new JsonObject(client_info_values));

            JsonObject custom_data = new JsonObject(client_info);
            {
                // Scheme, user info, host and path only; the query and fragment are dropped.
                string xap_path = Application.Current.Host.Source.GetComponents(UriComponents.SchemeAndServer | UriComponents.UserInfo | UriComponents.Path, UriFormat.SafeUnescaped);
                custom_data.Add("xap_path", xap_path);
            }
            if (!String.IsNullOrEmpty(init_custom_data))
            {
                try
                {
                    byte[] init_bytes = CommonTool.FromBase64UrlString(init_custom_data);
                    string init_str = Encoding.UTF8.GetString(init_bytes, 0, init_bytes.Length);
                    JsonObject init_json = JsonValue.Parse(init_str) as JsonObject;
                    string field = "auth_token";
                    if (init_json.ContainsKey(field))
                    {
                        custom_data.Add(field, init_json[field]);
                    }
                }
                catch
                {
                }
            }
            string custom_data_str = custom_data.ToString();
            var custom_data_bytes = System.Text.Encoding.UTF8.GetBytes(custom_data_str);

            return Convert.ToBase64String(custom_data_bytes);
        }

        #endregion
    }
}
