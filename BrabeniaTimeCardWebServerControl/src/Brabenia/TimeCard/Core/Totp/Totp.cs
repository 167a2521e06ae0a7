using System;
using System.Security.Cryptography;

namespace Brabenia.TimeCard.Core.Totp
{
    /// <summary>
    /// Time-based one-time codes (RFC 6238) from a Base32 secret.
    /// </summary>
    public class Totp
    {
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        private readonly string secret;
        private readonly byte[] key;
        private readonly int period;
        private readonly Digest digest;
        private readonly int digits;

        public string Issuer { get; }

        /// <param name="secret">The shared secret, Base32.</param>
        /// <param name="issuer">The name an authenticator app shows.</param>
        /// <param name="period">Seconds a code is valid.</param>
        public Totp(string secret, string issuer = "timeCard", int period = 30, Digest digest = Digest.Sha1, int digits = 6)
        {
            this.secret = secret;
            key = Base32.Decode(secret);
            Issuer = issuer;
            this.period = period;
            this.digest = digest;
            this.digits = digits;
        }

        /// <summary>
        /// The code of the time step that holds the moment (a time without kind counts as UTC).
        /// </summary>
        public string At(DateTime time)
        {
            if (time.Kind == DateTimeKind.Local)
                time = time.ToUniversalTime();
            long counter = (long)Math.Floor((DateTime.SpecifyKind(time, DateTimeKind.Utc) - Epoch).TotalSeconds / period);
            var message = new byte[8];
            for (int i = 7; i >= 0; i--)
            {
                message[i] = (byte)(counter & 0xff);
                counter >>= 8;
            }
            byte[] hash;
            using (HMAC hmac = digest == Digest.Sha256 ? new HMACSHA256(key) : digest == Digest.Sha512 ? (HMAC)new HMACSHA512(key) : new HMACSHA1(key))
                hash = hmac.ComputeHash(message);
            int offset = hash[hash.Length - 1] & 0x0f;
            int binary = ((hash[offset] & 0x7f) << 24) | (hash[offset + 1] << 16) | (hash[offset + 2] << 8) | hash[offset + 3];
            return (binary % (int)Math.Pow(10, digits)).ToString().PadLeft(digits, '0');
        }
    

        /// <summary>
        /// The otpauth URI an authenticator app reads (from a QR code) to enrol the secret for the account.
        /// </summary>
        public string ProvisioningUri(string account)
        {
            string label = Uri.EscapeDataString(Issuer) + ":" + Uri.EscapeDataString(account ?? string.Empty);
            return "otpauth://totp/" + label + "?secret=" + secret + "&issuer=" + Uri.EscapeDataString(Issuer)
                + "&algorithm=" + digest.ToString().ToUpperInvariant() + "&digits=" + digits + "&period=" + period;
        }
    }
}
