using System;
using System.Security.Cryptography;
using System.Text;

namespace AlmeNex.Bridge;

/// <summary>
/// Random values and their comparison. Nothing here reads the file system; the
/// callers decide where a secret is kept and with what permissions.
/// </summary>
public static class Secrets
{
    /// <summary>256 bits from the operating system, lower-case hex.</summary>
    public static string NewToken()
    {
        var bytes = new byte[32];
        using (var random = RandomNumberGenerator.Create())
        {
            random.GetBytes(bytes);
        }

        var text = new StringBuilder(64);
        // Two hex digits per byte give exactly 64 characters for the 32 bytes.
        foreach (var b in bytes) text.Append(b.ToString("x2", System.Globalization.CultureInfo.InvariantCulture));
        return text.ToString();
    }

    /// <summary>
    /// Comparison in a time that depends only on the expected length; a
    /// different length makes the answer false.
    /// </summary>
    public static bool FixedTimeEquals(byte[] given, byte[] expected)
    {
        // Different lengths start the difference non-zero, so the loop can not make it equal; a
        // shorter given array is padded with zeros.
        var difference = given.Length ^ expected.Length;
        for (var i = 0; i < expected.Length; i++)
        {
            // The loop always runs over the expected length and never exits early, so timing does
            // not reveal where the first difference is.
            var other = i < given.Length ? given[i] : 0;
            difference |= other ^ expected[i];
        }

        return difference == 0;
    }
}
