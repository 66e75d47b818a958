/*
 * Small string helpers: Base64 encoding and decoding over UTF-8, a cautious URL decode, and
 * capitalising the first letter.
 */
using System;
using System.Text;

namespace AIDesktopTools.Utils
{
    public class StringUtils
    {
        public static string ToBase64(string str)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(str);
            return Convert.ToBase64String(bytes);
        }

        /// <summary>
        /// Throws FormatException when the input is not valid Base64.
        /// </summary>
        public static string FromBase64(string base64str)
        {
            byte[] bytes = Convert.FromBase64String(base64str);
            return Encoding.UTF8.GetString(bytes);
        }

        /// <summary>
        /// Returns the decoded text only when re-encoding it reproduces the input exactly and
        /// decoding changed something; otherwise the input comes back unchanged. Example: "a+b"
        /// decodes to "a b", which re-encodes to "a+b", so "a b" is returned. But "a%20b"
        /// re-encodes to "a+b", which differs from the input, so "a%20b" is kept.
        /// </summary>
        public static string URLDecode(string input)
        {
            string decoded = System.Net.WebUtility.UrlDecode(input);
            string recoded = System.Net.WebUtility.UrlEncode(decoded);
            if (input.Equals(recoded) && !decoded.Equals(recoded))
            {
                return decoded;
            }
            return input;
        }

        public static string CapFirstLetter(string input)
        {
            if (string.IsNullOrEmpty(input))
            {
                return input;
            }

            // Upper-cases only the first character, using the current culture; the rest of the
            // string is unchanged.
            return char.ToUpper(input[0]) + input.Substring(1);
        }

    }

}
