using System;

namespace Garteria
{
    public static class CommonTool
    {
        /// <summary>
        /// Decodes base64url ('-' and '_' in place of '+' and '/', padding left out).
        /// </summary>
        public static byte[] FromBase64UrlString(string s)
        {
            string b64 = s.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '='));
        }
    }
}
