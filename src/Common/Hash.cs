using System.Security.Cryptography;
using System.Text;

namespace DALRITRO.Common
{
    public class Hash
    {
        /// <summary>
        /// SHA-1 digest of the text's UTF-8 bytes, used as the salt of AESEncryption
        /// </summary>
        /// <param name="text">text to hash</param>
        public byte[] SHA1AlgorithmWithSalt(string text)
        {
            using (SHA1 sha1 = SHA1.Create())
            {
                return sha1.ComputeHash(Encoding.UTF8.GetBytes(text));
            }
        }
    }
}
