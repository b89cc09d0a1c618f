/*
 * Produces MD5 digests as lowercase hex and compares them, for example the APOP digest of the
 * server timestamp plus password.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace P3SS.MailEngine
{
    public static class MD5Handler
    {
        public static string getMd5Hash(string input)
        {
            MD5 md5Hash = MD5.Create();
            // Bytes come from Encoding.Default, so hashes of non-ASCII text depend on the
            // platform's default encoding.
            byte[] data = md5Hash.ComputeHash(Encoding.Default.GetBytes(input));
            StringBuilder sBuilder = new StringBuilder();
            for (int i = 0; i < data.Length; i++)
                sBuilder.Append(data[i].ToString("x2"));
            return sBuilder.ToString();
        }

        public static bool verifyMd5Hash(string input, string hash)
        {
            string hashOfInput = getMd5Hash(input);
            StringComparer comparer = StringComparer.OrdinalIgnoreCase;
            // Case-insensitive, so an uppercase hex hash still matches.
            if (0 == comparer.Compare(hashOfInput, hash))
                return true;
            return false;
        }
    }
}
