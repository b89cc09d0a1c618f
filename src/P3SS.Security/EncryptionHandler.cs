using System;
using System.Text;
using System.Security.Cryptography;
namespace P3SS.Security
{
    /// <summary>
    /// Encapsulation class for encryptiong and decrypting strings using
    /// local machine key store.
    /// </summary>
    public class EncryptionHandler
    {
        /// <summary>
        /// Encrypt a string using the ProtectData class and DPAPI, and return data as base64.
        /// </summary>
        /// <param name="input">Cleartext string to encrypt</param>
        /// <returns>Base64 representation of encrypted data</returns>
        public static string EncryptString(string input)
        {
            // This overload uses the fixed ENTROPY, so its output can only be read back by the
            // one-argument DecryptString, or by the two-argument one given the same salt.
            return EncryptString(input, ENTROPY);
        }

        /// <summary>
        /// Encrypts a string using the ProtectData class and DPAPI and an entropy salt,
        /// and returns base64 of encrypted data
        /// </summary>
        /// <param name="input">Cleartext input</param>
        /// <param name="salt">Additional entropy</param>
        /// <returns>Base64 representation of encypted data</returns>
        public static string EncryptString(string input, string salt)
        {
            // LocalMachine scope lets any account on this machine unprotect the data, but not
            // another machine. The plaintext is UTF-16 and the salt UTF-8, and decryption must use
            // the same encodings.
            byte[] encryptedData = ProtectedData.Protect(
                Encoding.Unicode.GetBytes(input),
                Encoding.UTF8.GetBytes(salt),
                DataProtectionScope.LocalMachine);

            // Base64 keeps the result storable as text and grows it by 4 characters for every 3
            // bytes.
            return Convert.ToBase64String(encryptedData);
        }

        /// <summary>
        /// De-crypt a string encrypted using this class's EncryptString method. This method
        /// swallows all exceptions and returns a 0 length string on failure.
        /// </summary>
        /// <param name="encryptedData">Data to de-crypt</param>
        /// <returns>Decrypted data</returns>
        public static string DecryptString(string encryptedData)
        {
            return DecryptString(encryptedData, ENTROPY);
        }

        /// <summary>
        /// De-crypt a string encrypted using this class's EncryptString method. This method
        /// swallows all exceptions and returns a 0 length string on failure.
        /// </summary>
        /// <param name="encryptedData">Data to de-crypt</param>
        /// <param name="salt">Additional entropy</param>
        /// <returns>Decrypted data</returns>
        public static string DecryptString(string encryptedData, string salt)
        {
            // Any failure leaves this empty, whether from bad base64, a wrong salt or another
            // machine. An encrypted empty string also decrypts to empty.
            string returnValue = "";
            try
            {
                byte[] decryptedData = ProtectedData.Unprotect(
                    Convert.FromBase64String(encryptedData),
                    Encoding.UTF8.GetBytes(salt),
                    DataProtectionScope.LocalMachine);
                // This must stay Encoding.Unicode to match EncryptString.
                returnValue = Encoding.Unicode.GetString(decryptedData);
            }
            catch 
            {
            }

            return returnValue;
        }

        // Entropy to be added during encryption
        private const string ENTROPY = "Salt Is Not A Password";
    }
}
