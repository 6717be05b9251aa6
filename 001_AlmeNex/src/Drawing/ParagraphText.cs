namespace AlmeNex.Drawing {
    /// <summary>The inline escapes of a paragraph (MTEXT).
    /// A line break is \P; backslash opens an escape and \{ \} group, so they double when literal.</summary>
    public static class ParagraphText {
        /// <summary>
        /// Only text with line breaks needs the paragraph form; other text fits single-line text.
        /// </summary>
        public static bool Needed(string text) => text.IndexOf('\n') >= 0 || text.IndexOf('\r') >= 0;

        /// <summary>
        /// Backslashes double first; doing it later would double the escapes just added. "a{b}\nc"
        /// becomes a\{b\}\Pc.
        /// </summary>
        public static string Contents(string text) => text
            .Replace("\\", "\\\\").Replace("{", "\\{").Replace("}", "\\}")
            .Replace("\r\n", "\\P").Replace("\n", "\\P").Replace("\r", "\\P");
    }
}
