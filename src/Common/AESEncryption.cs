using System;
using System.Security.Cryptography;
using System.Text;

namespace DALRITRO.Common
{
    public class AESEncryption
    {
        /// <summary>
        /// Encrypt a text with AES (CBC, PKCS7); the cipher text is returned as Base64
        /// </summary>
        /// <param name="plainText">text to encrypt</param>
        /// <param name="salt">salt the key and IV are derived from</param>
        public string Encrypt(string plainText, byte[] salt)
        {
            using (Aes aes = CreateAes(salt))
            using (ICryptoTransform encryptor = aes.CreateEncryptor())
            {
                byte[] data = Encoding.UTF8.GetBytes(plainText);
                return Convert.ToBase64String(encryptor.TransformFinalBlock(data, 0, data.Length));
            }
        }

        /// <summary>
        /// Decrypt a Base64 cipher text made by Encrypt with the same salt
        /// </summary>
        /// <param name="cipherText">Base64 cipher text</param>
        /// <param name="salt">salt the key and IV are derived from</param>
        public string Decrypt(string cipherText, byte[] salt)
        {
            if (string.IsNullOrEmpty(cipherText))
            {
                return string.Empty;
            }

            using (Aes aes = CreateAes(salt))
            using (ICryptoTransform decryptor = aes.CreateDecryptor())
            {
                byte[] data = Convert.FromBase64String(cipherText);
                return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, 0, data.Length));
            }
        }

        private static Aes CreateAes(byte[] salt)
        {
            using (Rfc2898DeriveBytes keyGenerator = new Rfc2898DeriveBytes(salt, salt, 1000))
            {
                Aes aes = Aes.Create();
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                aes.Key = keyGenerator.GetBytes(32);
                aes.IV = keyGenerator.GetBytes(16);
                return aes;
            }
        }
    }
}
