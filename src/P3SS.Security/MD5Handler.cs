using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;

namespace P3SS.Security
{
    /// <summary>
    /// Taken from http://msdn.microsoft.com/en-us/library/system.security.cryptography.md5.aspx,
    /// added method to verify hash
    /// </summary>
    public static class MD5Handler
    {
        /// <summary>
        /// Gets MD5 hash from input string.
        /// </summary>
        public static string getMd5Hash(string input)
        {
            // Create a new instance of the MD5 object.
            MD5 md5Hasher = MD5.Create();

            // Convert the input string to a byte array and compute the hash.
            byte[] data = md5Hasher.ComputeHash(Encoding.Default.GetBytes(input));

            // Create a new Stringbuilder to collect the bytes
            // and create a string.
            StringBuilder sBuilder = new StringBuilder();

            // Loop through each byte of the hashed data 
            // and format each one as a hexadecimal string.
            for (int i = 0; i < data.Length; i++)
            {
                // "x2" gives two lowercase hex digits per byte and keeps leading zeros, so 0x0A
                // becomes "0a" and the 16-byte hash gives 32 characters.
                sBuilder.Append(data[i].ToString("x2"));
            }

            // Return the hexadecimal string.
            return sBuilder.ToString();
        }

        // Verify a hash against a string.
        // Taken from http://msdn.microsoft.com/en-us/library/system.security.cryptography.md5.aspx
        public static bool verifyMd5Hash(string input, string hash)
        {
            // Hash the input.
            string hashOfInput = getMd5Hash(input);

            // Create a StringComparer an compare the hashes.
            StringComparer comparer = StringComparer.OrdinalIgnoreCase;

            // The comparison ignores case, so uppercase stored hashes still match. The hash comes
            // from Encoding.Default bytes, which can differ between systems for non-ASCII input.
            if (0 == comparer.Compare(hashOfInput, hash))
            {
                return true;
            }
            else
            {
                return false;
            }
        }
    }
}
