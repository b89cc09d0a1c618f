/*
 * Protects strings with Windows DPAPI at machine scope and a fixed entropy value, returning
 * Base64, and reverses it; decryption returns an empty string when the input is not valid Base64
 * or can't be unprotected on this machine.
 */
using System;
using System.Security.Cryptography;
using System.Text;


namespace P3SS.MailEngine
{
    public enum EncryptionType { None, Implicit, Explicit };

    public class EncryptionHandler
    {
        /// <summary>
        /// Protect and Unprotect must get the same bytes, or stored values no longer decrypt.
        /// </summary>
        static byte[] entropy = Encoding.Unicode.GetBytes("Salt Is Not A Password");

        public static string EncryptString(string input)
        {
            byte[] encryptedData = ProtectedData.Protect(
                Encoding.Unicode.GetBytes(input),
                entropy,
                DataProtectionScope.LocalMachine);
            return Convert.ToBase64String(encryptedData);
        }

        public static string DecryptString(string encryptedData)
        {
            string data = "";
            try
            {
                byte[] decryptedData = ProtectedData.Unprotect(
                    Convert.FromBase64String(encryptedData),
                    entropy,
                    DataProtectionScope.LocalMachine);
                data = Encoding.Unicode.GetString(decryptedData);
            }
            catch { }

            return data;
        }
    }
}
