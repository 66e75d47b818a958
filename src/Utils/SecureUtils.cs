/*
 * Computes the MD5 digest of a string's UTF-8 bytes and writes it as 32 hex characters, lowercase
 * unless isUppper is true.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace AIDesktopTools.Utils
{

    public class SecureUtils
    {
        /// <summary>
        /// Each of the 16 hash bytes becomes two hex digits through "x2", so 0x0A becomes 0a. A
        /// null input throws from GetBytes.
        /// </summary>
        public static string getMD5(string input, bool isUppper = false)
        {
            using (MD5 md5 = MD5.Create())
            {
                byte[] inputBytes = Encoding.UTF8.GetBytes(input);
                byte[] hashBytes = md5.ComputeHash(inputBytes);

                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < hashBytes.Length; i++)
                {
                    sb.Append(hashBytes[i].ToString("x2"));
                }
                if (isUppper)
                {
                    return sb.ToString().ToUpper();
                }
                else
                {
                    return sb.ToString();
                }
            }
        }
    }

}
