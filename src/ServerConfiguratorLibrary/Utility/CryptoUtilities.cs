using System;
using System.Security.Cryptography;
using System.Text;

namespace NationalInstruments.Skyline.ServerConfiguratorLibrary.Utility
{
    /// <summary>
    /// Encrypts the secrets that service descriptors store.
    /// </summary>
    public static class CryptoUtilities
    {
        /// <summary>
        /// Encrypts a text with RSA (OAEP padding) and returns it as Base64.
        /// </summary>
        /// <param name="text">The text to encrypt; its UTF-8 bytes are encrypted.</param>
        /// <param name="rsa">The key to encrypt with; the public key is enough.</param>
        /// <returns>The encrypted text, Base64-encoded.</returns>
        public static string EncryptString(string text, RSACryptoServiceProvider rsa)
        {
            return Convert.ToBase64String(rsa.Encrypt(Encoding.UTF8.GetBytes(text), true));
        }
    }
}
