/*
 * Fixes this build's feature answers as constants and routes license-address rewriting and
 * validation to the inherited LaUrl helpers, so the player reads one object for flags, address
 * overrides and aspect ratio.
 */
using System;
using Garteria;

namespace DLPlayer
{
    public class Features : DLPlayer.LaUrl, DLPlayer.ILaUrlOverride, DLPlayer.IDLFreatures, Garteria.IFixAspectRatio
    {
        public Features() : base()
        {
        }

        /// <summary>
        /// Returns true only when the inherited rewrite has set override_url; otherwise
        /// override_url is left as passed in.
        /// </summary>
        public bool GetLaUrlOverride(ref string override_url, string la_url, string content_distributor, string cid)
        {
            if (GetLaUrlOverride_branovik(ref override_url, la_url, content_distributor, cid))
            {
                return true;
            }
            return false;
        }

        public bool AcceptNonDRM { get { return true; } }
        public bool HideFileListFromLauncher { get { return false; } }
        public bool AcceptWmvPyv { get { return true; } }
        public bool CanChangeWmvToWswmv { get { return false; } }
        public bool IsValidLaUrl(string la_url)
        {
            return IsValidLaUrl_branovik(la_url);
        }

        public bool CanChangePlaySpeed { get { return false; } }
        public bool CanUseMultiLanguage { get { return true; } }

        public Tuple<int, int> GetOverrideAspectRatio(string la_url, int width, int height)
        {
            // 720 x 480 .. 16:9
            if (width == 720 && height == 480)
            {
                return new Tuple<int, int>(16, 9);
            }
            // Null means the video's own aspect ratio is kept; la_url is not consulted for this
            // decision.
            return null;
        }

    }
}
