/*
 * Rewrites license addresses on the old request path to a rights-manager base chosen by the page's
 * host, and accepts only addresses on that rights-manager path. The rewrite and the check are
 * paired: every rewritten address passes IsValidLaUrl_branovik, because the staging and production
 * bases both contain ".drm-provider.example/wsprapi/" and the appended "un/gigadoga/" supplies
 * "/un/gigadoga/".
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace DLPlayer
{
    public class LaUrl {
		public string GetOverrideLaUrlBase()
		{
			// A match anywhere in the host name, not only as a prefix, selects the staging base.
			if (Application.Current.Host.Source.Host.IndexOf("wspr-staging") >= 0)
			{
                return "http://wspr-staging.drm-provider.example/wsprapi/rightsmanager/";
			}
			else
			{
                return "http://wspr.drm-provider.example/wsprapi/rightsmanager/";
			}
		}

		protected bool GetLaUrlOverride_branovik(ref string override_url, string la_url, string content_distributor, string cid)
		{
			// For distributor 00002003 on the production host the result is the production base,
			// then un/gigadoga/, then zeu00002003_wm.
			string ov_url = GetOverrideLaUrlBase() + "un/gigadoga/";
			// Only addresses on the old request path are rewritten, keyed by content distributor.
			// Unknown distributors keep their address, which then fails IsValidLaUrl_branovik.
			if (la_url.IndexOf("http://license.drm-provider.example/branovik/request/") >= 0)
			{
				switch (content_distributor)
				{
				case "00002001":
				    override_url = ov_url + "zen00002001_wm";
				    return true;
				case "00002002":
				    override_url = ov_url + "gig00002002_wm";
				    return true;
				case "00002003":
				    override_url = ov_url + "zeu00002003_wm";
				    return true;
			    case "00002004":
				    override_url = ov_url + "ryo00002004_wm";
				    return true;
				case "00002005":
				    override_url = ov_url + "gal00002005_wm";
				    return true;
				case "00002006":
				    override_url = ov_url + "yat00002006_wm";
				    return true;
				case "00002007":
				    override_url = ov_url + "suk00002007_wm";
				    return true;
				case "00002008":
				    override_url = ov_url + "ghi00002008_wm";
				    return true;
				}
			}
			return false;
		}

        protected bool IsValidLaUrl_branovik(String la_url)
        {
            // Both fragments must appear, in any order; a null address yields false rather than
            // throwing.
            if (la_url != null && la_url.IndexOf(".drm-provider.example/wsprapi/") >= 0 && la_url.IndexOf("/un/gigadoga/") >= 0)
            {
                return true;
            }
            return false;
        }
    }
}
