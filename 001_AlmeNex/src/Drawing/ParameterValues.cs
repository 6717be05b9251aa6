/*
 * Validates each kind of value that setParameters carries and throws BridgeException with the
 * caller's location in the message. It also decides whether a previous value can be restored by
 * running that value through the same checks. Restorable first passes the old value through the
 * JSON writer and reader, and Check then picks the reader for the parameter name. A rejection from
 * any reader becomes false rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using AlmeNex.Bridge;

namespace AlmeNex.Drawing
{
    /// <summary>
    /// The values setParameters accepts, one reader for each, and whether an old value may be
    /// written back.
    /// </summary>
    public static class ParameterValues
    {
        /// <summary>
        /// This is the location label that Check passes to every reader, so it appears in their
        /// error messages.
        /// </summary>
        private const string WayBack = "way back";

        public static string Text(object value, string name, string where, bool allowEmpty = false)
        {
            // A non-string always fails; an empty string fails unless allowEmpty is set, and the
            // message then asks for a name.
            if (!(value is string text) || !allowEmpty && text.Length == 0)
                throw BridgeException.Invalid(where + ": " + name + " must be " + (allowEmpty ? "text" : "a name"));
            return text;
        }

        public static double Number(object value, string name, string where, double minimum, double maximum)
        {
            // Both bounds are inclusive: with -360 and 360, a rotation of 360 passes and 360.5
            // fails.
            if (value is double number && !(number < minimum) && !(number > maximum))
                return number;
            throw BridgeException.Invalid(string.Format("{0}: {1} must be a number between {2} and {3}", where, name, minimum, maximum));
        }

        public static double Height(object value, string where) =>
            Number(value, "height", where, DrawingStepReader.MinTextHeight, DrawingStepReader.MaxTextHeight);

        public static double Rotation(object value, string where) => Number(value, "rotation", where, -360, 360);

        public static double[] Scale(object value, string where) =>
            DrawingStepReader.FactorsOf(value) ?? throw BridgeException.Invalid(where + ": scale " + DrawingStepReader.FactorsRule);

        /// <summary>One number when all three factors are equal, otherwise the three of them.</summary>
        public static object ScaleValue(double x, double y, double z)
        {
            // For example, (2, 2, 2) gives the number 2 and (1, 2, 1) gives the list [1, 2, 1];
            // these are the two forms that FactorsOf accepts back.
            if (x != y || y != z)
                return new List<object> { x, y, z };
            return x;
        }

        public static bool Closed(object value, string where)
        {
            if (!(value is bool closed))
                throw BridgeException.Invalid(where + ": closed must be true or false");
            return closed;
        }

        public static ColorChoice Color(object value, string where)
        {
            if (value is double number)
            {
                // Only whole numbers from 1 to 255 are colour numbers; 7.5 and 0 fall through to
                // the error.
                if (number == Math.Floor(number) && number >= 1 && number <= 255)
                    return new ColorChoice(ColorKind.Index, (int)number);
            }
            else if (value is string text)
            {
                // The words are matched with exact case, so "bylayer" is refused.
                if (text == "ByLayer")
                    return new ColorChoice(ColorKind.ByLayer);
                if (text == "ByBlock")
                    return new ColorChoice(ColorKind.ByBlock);
                // For example, "#FF8000" parses to 0xFF8000 and splits into red 255, green 128 and
                // blue 0.
                if (text.Length == 7 && text[0] == '#' &&
                    int.TryParse(text.Substring(1), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var rgb))
                    return new ColorChoice(ColorKind.Rgb, 0, (byte)(rgb >> 16), (byte)((rgb >> 8) & 255), (byte)(rgb & 255));
            }
            throw BridgeException.Invalid(where + ": color must be an AutoCAD colour number 1 to 255, ByLayer, ByBlock or #RRGGBB");
        }

        /// <summary>Whether an old value may be written back as it was. It is written and read again
        /// first, so it is checked in the form a request would carry it.</summary>
        public static bool Restorable(string name, object old, bool emptyText)
        {
            if (old == null)
                return false;
            // Writing the value and parsing it again gives it the shape a request would have, so
            // the type checks below see what a new request would send.
            var value = JsonReader.Parse(JsonWriter.Write(old));
            try
            {
                // Check signals a rejection by throwing, and only BridgeException is turned into
                // false.
                Check(name, value, emptyText);
                return true;
            }
            catch (BridgeException)
            {
                return false;
            }
        }

        private static void Check(string name, object value, bool emptyText)
        {
            switch (name)
            {
                // Layer and linetype names must be non-empty text; text may be empty only when
                // emptyText allows it.
                case "layer":
                case "linetype":
                    Text(value, name, WayBack, false);
                    return;
                case "text":
                    Text(value, name, WayBack, emptyText);
                    return;
                case "height":
                    Height(value, WayBack);
                    return;
                case "rotation":
                    Rotation(value, WayBack);
                    return;
                case "scale":
                    Scale(value, WayBack);
                    return;
                case "closed":
                    Closed(value, WayBack);
                    return;
                case "color":
                    Color(value, WayBack);
                    return;
                default:
                    // Every "attribute." name takes any text, empty included, just as the
                    // attribute values of a step may be any text.
                    if (name.StartsWith("attribute.", StringComparison.Ordinal))
                    {
                        Text(value, name, WayBack, true);
                        return;
                    }
                    // No other name can be written back, and this throw makes Restorable answer
                    // false.
                    throw BridgeException.Invalid(WayBack + ": setParameters takes no " + name);
            }
        }
    }
}
