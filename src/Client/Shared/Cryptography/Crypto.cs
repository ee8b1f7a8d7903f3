using System.Security.Cryptography;
using System.Text;

namespace Shared.Cryptography
{
    /// <summary>
    ///     Symmetric decryption of secrets sent by the UI.
    /// </summary>
    public static class Crypto
    {
        private const int NonceSize = 12;
        private const int TagSize = 16;

        /// <summary>
        ///     Decrypts AES-256-GCM data: <paramref name="encrypted" /> is Base64 of nonce (12 bytes) | ciphertext | tag (16 bytes),
        ///     the AES key is SHA-256 of the UTF-8 <paramref name="key" />. Returns the UTF-8 plain text.
        /// </summary>
        /// <exception cref="CryptographicException">The data was not encrypted with this key.</exception>
        /// <exception cref="FormatException"><paramref name="encrypted" /> is not Base64.</exception>
        public static string DecryptUsingKey(string encrypted, string key)
        {
            var data = Convert.FromBase64String(encrypted);
            if (data.Length < NonceSize + TagSize)
                throw new CryptographicException("Encrypted data is too short.");

            var aesKey = SHA256.HashData(Encoding.UTF8.GetBytes(key));
            var nonce = data.AsSpan(0, NonceSize);
            var cipherText = data.AsSpan(NonceSize, data.Length - NonceSize - TagSize);
            var tag = data.AsSpan(data.Length - TagSize);
            var plainText = new byte[cipherText.Length];

            using var aes = new AesGcm(aesKey, TagSize);
            aes.Decrypt(nonce, cipherText, tag, plainText);
            return Encoding.UTF8.GetString(plainText);
        }
    }
}
