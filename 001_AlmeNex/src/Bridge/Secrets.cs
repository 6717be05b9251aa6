using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace AlmeNex.Bridge
{
    /// <summary>
    /// The program's secret and the comparison that must not leak it: a comparison that stops sooner
    /// when a byte is wrong tells an attacker, a byte at a time, what the secret is.
    /// </summary>
    public static class Secrets
    {
        /// <summary>A fresh secret: 32 bytes from the operating system's own random source, as 64
        /// lower-case hexadecimal digits.</summary>
        public static string NewToken()
        {
            var bytes = new byte[32];
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(bytes);
            }

            var hex = new StringBuilder(64);
            foreach (var b in bytes)
            {
                hex.Append(b.ToString("x2", CultureInfo.InvariantCulture));
            }

            return hex.ToString();
        }

        /// <summary>Equal, decided in the same time whether it is right or not. The loop runs over the
        /// expected token's length, a difference in length counts as a difference, and there is no
        /// early exit at the first differing byte.</summary>
        public static bool FixedTimeEquals(byte[] given, byte[] expected)
        {
            // A difference in length alone makes the result false, even when one token is a prefix
            // of the other.
            var difference = given.Length ^ expected.Length;
            for (var i = 0; i < expected.Length; i++)
            {
                // Past the end of a shorter given token, 0 is compared so that the loop still runs
                // for the full expected length.
                var givenByte = i < given.Length ? given[i] : 0;
                difference |= givenByte ^ expected[i];
            }

            return difference == 0;
        }
    }
}
