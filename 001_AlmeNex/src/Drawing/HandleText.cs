using System.Globalization;

namespace AlmeNex.Drawing {
    /// <summary>Handle text: 1 to 16 hexadecimal digits, case-insensitive, no 0x prefix.
    /// Upper-case out; anything else is rejected and never reaches the host.</summary>
    public static class HandleText {
        public static bool TryParse(string text, out long value) {
            value = 0;
            // More than 16 digits cannot fit a long, so such text is rejected before parsing.
            if (string.IsNullOrEmpty(text) || text.Length > 16) return false;
            foreach (char c in text)
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F'))) return false;
            // Zero is never a handle, so a parsed 0 fails; 16 digits with the top bit set parse
            // negative and fail too.
            return long.TryParse(text, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out value) && value > 0;
        }

        public static string Format(long value) => value.ToString("X", CultureInfo.InvariantCulture);

        /// <summary>
        /// Text that is not a handle comes back unchanged, so callers can compare handles and other
        /// text alike.
        /// </summary>
        public static string Canonical(string text) => TryParse(text, out long value) ? Format(value) : text;
    }
}
