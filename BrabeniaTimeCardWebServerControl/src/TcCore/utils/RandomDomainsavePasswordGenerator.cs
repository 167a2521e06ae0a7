using System.Security.Cryptography;
using System.Text;

namespace TcCore.utils
{
    /// <summary>
    /// Random passwords that meet the usual rules of a Windows domain: upper and lower case
    /// letters, digits and special characters.
    /// </summary>
    public static class RandomDomainsavePasswordGenerator
    {
        private static readonly string[] characterSets = { "ABCDEFGHJKLMNPQRSTUVWXYZ", "abcdefghijkmnopqrstuvwxyz", "23456789", "!#$%&*+-=?@_" };

        /// <summary>
        /// A random password of the length (at least four), with a character of every kind.
        /// </summary>
        public static string GetSavePassword(int length)
        {
            if (length < characterSets.Length)
                length = characterSets.Length;
            var password = new StringBuilder(length);
            using (var random = RandomNumberGenerator.Create())
            {
                for (int i = 0; i < length; i++)
                {
                    string set = characterSets[i < characterSets.Length ? i : Next(random, characterSets.Length)];
                    password.Append(set[Next(random, set.Length)]);
                }
                for (int i = length - 1; i > 0; i--)
                {
                    int j = Next(random, i + 1);
                    char swap = password[i];
                    password[i] = password[j];
                    password[j] = swap;
                }
            }
            return password.ToString();
        }

        private static int Next(RandomNumberGenerator random, int below)
        {
            var bytes = new byte[4];
            random.GetBytes(bytes);
            return (int)(System.BitConverter.ToUInt32(bytes, 0) % (uint)below);
        }
    }
}
