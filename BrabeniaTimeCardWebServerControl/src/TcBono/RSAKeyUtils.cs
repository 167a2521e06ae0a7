using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace TcBono
{
    /// <summary>
    /// RSA keys in the forms the older terminals (TC6) exchange them.
    /// </summary>
    public static class RSAKeyUtils
    {
        /// <summary>
        /// The RSA key of a PKCS#8 private key (DER): a PrivateKeyInfo, or with a password an
        /// EncryptedPrivateKeyInfo. Throws when the bytes hold no RSA private key.
        /// </summary>
        public static RSACryptoServiceProvider DecodeRSAPkcs8(byte[] pkcs8, char[] password)
        {
            var key = password == null ? PrivateKeyFactory.CreateKey(pkcs8) : PrivateKeyFactory.DecryptKey(password, pkcs8);
            var rsaKey = key as RsaPrivateCrtKeyParameters;
            if (rsaKey == null)
                throw new CryptographicException("Der Schlüssel ist kein privater RSA-Schlüssel.");
            var rsa = new RSACryptoServiceProvider();
            rsa.ImportParameters(DotNetUtilities.ToRSAParameters(rsaKey));
            return rsa;
        }
    }
}
