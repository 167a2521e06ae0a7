using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Brabenia.TimeCard.Core
{
    /// <summary>
    /// Encrypts texts (report layouts) with AES under the key the caller gives (16, 24 or 32
    /// bytes). The encrypted bytes begin with the random initialisation vector, followed by the
    /// UTF-8 text encrypted in CBC mode with PKCS7 padding.
    /// </summary>
    public static class CryptoUtils
    {
        public static byte[] EncryptString(string plainText, byte[] key)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = key;
                aes.GenerateIV();
                using (var output = new MemoryStream())
                {
                    output.Write(aes.IV, 0, aes.IV.Length);
                    using (var crypto = new CryptoStream(output, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        byte[] plain = Encoding.UTF8.GetBytes(plainText);
                        crypto.Write(plain, 0, plain.Length);
                    }
                    return output.ToArray();
                }
            }
        }

        public static string DecryptBytes(byte[] cipherBytes, byte[] key)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = key;
                byte[] iv = new byte[aes.BlockSize / 8];
                Array.Copy(cipherBytes, iv, iv.Length);
                aes.IV = iv;
                using (var input = new MemoryStream(cipherBytes, iv.Length, cipherBytes.Length - iv.Length))
                using (var crypto = new CryptoStream(input, aes.CreateDecryptor(), CryptoStreamMode.Read))
                using (var reader = new StreamReader(crypto, Encoding.UTF8))
                {
                    return reader.ReadToEnd();
                }
            }
        }
    }
}
