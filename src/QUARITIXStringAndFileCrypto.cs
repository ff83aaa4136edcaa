using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace QUARITIXMailQueueController
{
    /// <summary>
    /// Reads what "openssl enc -aes-256-cbc -pbkdf2 -a -A -pass pass:KEY" prints: base64 of
    /// "Salted__", an 8-byte salt and the ciphertext. Key and IV are 48 bytes of PBKDF2-SHA256 with
    /// 10000 iterations. A value it can't decrypt throws.
    /// </summary>
    public static class QUARITIXStringAndFileCrypto
    {
        public static string Decrypt(string cipherText, string key)
        {
            byte[] data = Convert.FromBase64String(cipherText);
            if (data.Length < 32 || Encoding.ASCII.GetString(data, 0, 8) != "Salted__")
                throw new CryptographicException("Not an openssl salted value.");
            byte[] salt = data.Skip(8).Take(8).ToArray();
            using (Rfc2898DeriveBytes pbkdf2 = new Rfc2898DeriveBytes(key, salt, 10000, HashAlgorithmName.SHA256))
            using (Aes aes = Aes.Create())
            {
                byte[] keyAndIV = pbkdf2.GetBytes(48);
                aes.Key = keyAndIV.Take(32).ToArray();
                aes.IV = keyAndIV.Skip(32).ToArray();
                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                {
                    return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, 16, data.Length - 16));
                }
            }
        }
    }
}
