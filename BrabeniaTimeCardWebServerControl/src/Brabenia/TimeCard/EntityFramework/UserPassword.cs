/*
 * Derives a 32-byte PBKDF2 hash over a fresh random 16-byte salt and stores the count, salt and
 * hash as one '$'-joined text. Verify re-derives with the stored salt and count, so old hashes
 * still verify if Iterations changes.
 */
using System;
using System.Security.Cryptography;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// Salted PBKDF2 hashes of the users' passwords ("iterations$salt$hash", Base64).
    /// </summary>
    internal static class UserPassword
    {
        private const int Iterations = 10000;

        public static string Hash(string password)
        {
            var salt = new byte[16];
            using (var random = RandomNumberGenerator.Create())
                random.GetBytes(salt);
            return Iterations + "$" + Convert.ToBase64String(salt) + "$" + Convert.ToBase64String(Derive(password, salt, Iterations));
        }

        public static bool Verify(string password, string stored)
        {
            var parts = (stored ?? string.Empty).Split('$');
            if (parts.Length != 3 || password == null)
                return false;
            // Bad Base64 or a non-numeric count throws FormatException instead of returning false.
            byte[] expected = Convert.FromBase64String(parts[2]);
            byte[] actual = Derive(password, Convert.FromBase64String(parts[1]), int.Parse(parts[0]));
            // Starting from the XOR of the lengths makes unequal lengths fail, and the loop reads
            // every byte without an early exit.
            int difference = expected.Length ^ actual.Length;
            for (int i = 0; i < Math.Min(expected.Length, actual.Length); i++)
                difference |= expected[i] ^ actual[i];
            return difference == 0;
        }

        private static byte[] Derive(string password, byte[] salt, int iterations)
        {
            using (var pbkdf2 = new Rfc2898DeriveBytes(password, salt, iterations))
                return pbkdf2.GetBytes(32);
        }
    }
}
