/*
 * Converts between AutoCAD object handles and their text form by delegating to the shared
 * HandleText formatter, parser and canonicaliser.
 */
namespace AlmeNex.AutoCad
{
    using Autodesk.AutoCAD.DatabaseServices;

    internal static class Handles
    {
        internal static string Of(ObjectId id) =>
            AlmeNex.Drawing.HandleText.Format(id.Handle.Value);

        internal static bool TryParse(string text, out long value) =>
            AlmeNex.Drawing.HandleText.TryParse(text, out value);

        internal static string Canonical(string text) =>
            AlmeNex.Drawing.HandleText.Canonical(text);
    }
}
