/*
 * Base32 without padding. Encode feeds bytes into a bit buffer and emits one alphabet character
 * per 5 bits. Decode reverses this, 8 bits per byte. Random draws cryptographic random bytes and
 * encodes them.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Brabenia.TimeCard.Core.Totp
{
    /// <summary>
    /// Base32 (RFC 4648) as authenticator apps use it for shared secrets.
    /// </summary>
    public static class Base32
    {
        private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

        /// <summary>
        /// A new random secret of the given number of bytes, Base32 encoded.
        /// </summary>
        public static string Random(int length)
        {
            // The length is in bytes: 20 bytes give 160 bits, so 32 characters.
            var bytes = new byte[length];
            using (var random = RandomNumberGenerator.Create())
                random.GetBytes(bytes);
            return Encode(bytes);
        }

        public static string Encode(byte[] data)
        {
            var text = new StringBuilder();
            int buffer = 0, bits = 0;
            foreach (byte b in data)
            {
                // Bits shifted out of the int's top are never read, since at most 12 unread bits
                // remain.
                buffer = (buffer << 8) | b;
                bits += 8;
                while (bits >= 5)
                {
                    text.Append(Alphabet[(buffer >> (bits - 5)) & 31]);
                    bits -= 5;
                }
            }
            // Remaining bits are padded with zeros on the right. One byte, 8 bits, gives two
            // characters.
            if (bits > 0)
                text.Append(Alphabet[(buffer << (5 - bits)) & 31]);
            return text.ToString();
        }

        public static byte[] Decode(string text)
        {
            // Padding and spaces are dropped, and lower case is accepted.
            text = text.TrimEnd('=').Replace(" ", string.Empty).ToUpperInvariant();
            // Leftover bits that make no whole byte are dropped: 32 characters give 20 bytes.
            var data = new byte[text.Length * 5 / 8];
            int buffer = 0, bits = 0, index = 0;
            foreach (char c in text)
            {
                int value = Alphabet.IndexOf(c);
                if (value < 0)
                    throw new FormatException("Kein Base32: " + c);
                buffer = (buffer << 5) | value;
                bits += 5;
                if (bits >= 8)
                {
                    data[index++] = (byte)(buffer >> (bits - 8));
                    bits -= 8;
                }
            }
            return data;
        }
    }
}
