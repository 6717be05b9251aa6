using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using AlmeNex.Bridge;

namespace AlmeNex.Drawing
{
    /// <summary>
    /// Reads one drawing step and enforces the limits that are its own. <see cref="Read"/> is handed
    /// <b>only</b> a drawing step: a model step is refused, and so is any name a drawing does not accept.
    /// </summary>
    public static class DrawingStepReader
    {
        /// <summary>
        /// Scale factors are bounded by magnitude, so a negative factor such as -2 passes while 0
        /// and anything beyond a million do not; the same minimum also serves as the distance below
        /// which two points count as the same.
        /// </summary>
        public const double MinFactor = 0.000001, MaxFactor = 1000000;
        public const double MinTextHeight = 0.0001, MaxTextHeight = 1000;
        /// <summary>
        /// The longest symbol name AutoCAD stores; it also serves as the upper bound of a layer
        /// colour number and the length limit of layer, view and block names.
        /// </summary>
        public const int MaxSymbolName = 255;
        /// <summary>The characters a symbol name must not contain.</summary>
        public const string InvalidNameCharacters = "<>/\\\":;?*|=`";
        // The furthest a dimension line may be offset from the points it measures.
        private const double Far = 100000;

        /// <summary>
        /// Whether the operation creates something new in the drawing: a create step or a copy.
        /// </summary>
        public static bool Creates(string op) => op.StartsWith("create", StringComparison.Ordinal) || op == "copy";

        /// <summary>
        /// Refuses model steps before unknown ones, so a caller who sent a building-model step
        /// hears which steps a drawing takes rather than just "unknown".
        /// </summary>
        public static Step Read(object raw, int index)
        {
            var where = "step " + index.ToString(CultureInfo.InvariantCulture);
            if (!(raw is JsonObject obj))
                throw BridgeException.Invalid($"{where}: must be an object {{\"op\": …}}");
            if (!(obj["op"] is string name))
                throw BridgeException.Invalid($"{where}: op must be a string");
            // Only the first 60 characters of the name go into an error message, so a long op
            // string cannot swell the reply.
            var shown = name.Length > 60 ? name.Substring(0, 60) : name;
            if (Dialect.ModelSteps.Contains(name))
                throw new BridgeException("UNKNOWN_COMMAND",
                    $"{where}: {shown} belongs to a building model; a drawing takes {string.Join(", ", Dialect.Operations)}");
            if (!Dialect.Operations.Contains(name))
                throw new BridgeException("UNKNOWN_COMMAND", $"{where}: unknown step '{shown}'");

            // The edit steps leave here before the Args reader is made, so their fields are
            // checked only by the shared reader and not by RejectOthers below.
            switch (name)
            {
                // setParameters may need its scale settled first; the other edits of something
                // already in the drawing are read by the shared reader unchanged.
                case "setParameters":
                    return SetParameters(obj, index, where);
                case "move":
                case "rotate":
                case "copy":
                case "delete":
                    return StepReader.Read(raw, index);
            }

            var a = new Args(obj, where);
            // Marks "op" as read so that RejectOthers does not report it as an unexpected field.
            a.Has("op");
            Step step;
            switch (name)
            {
                case "createLayer":
                    step = new CreateLayerStep(index)
                    {
                        Name = SymbolName(a, "name", true),
                        Color = a.Integer("color", 1, MaxSymbolName),
                        Linetype = a.Text("linetype", MaxSymbolName),
                    };
                    break;
                case "createLine":
                    var line = new DrawLineStep(index) { Points = a.Points("points", 2, 1000, true), Closed = a.Flag("closed") ?? false };
                    Place(a, line);
                    // A point that repeats the point before it would draw a zero-length edge.
                    for (var i = 1; i < line.Points.Count; i++)
                        if (Geometry.Distance(line.Points[i - 1], line.Points[i]) < MinFactor)
                            throw a.Bad($"points[{i}]", "repeats the point before it");
                    // A closed line of two points would retrace its single edge, so closing needs
                    // three or more.
                    if (line.Closed && line.Points.Count < 3)
                        throw a.Bad("points", "needs at least 3 points to be closed");
                    step = line;
                    break;
                case "createRegion":
                    var region = new DrawRegionStep(index)
                    {
                        Outline = Ring(a, "outline"),
                        Type = a.Text("type", 200),
                        Scale = a.Number("scale", MinFactor, MaxFactor),
                        Angle = a.Number("angle", -360, 360),
                        Spacing = a.Number("spacing", MinTextHeight, MaxTextHeight),
                    };
                    Place(a, region);
                    // A spacing draws parallel lines, so it takes neither a pattern type nor a scale.
                    if (region.Spacing.HasValue && region.Type != null)
                        throw a.Bad("spacing", "draws parallel lines and takes no type");
                    if (region.Spacing.HasValue && region.Scale.HasValue)
                        throw a.Bad("spacing", "draws parallel lines and takes no scale");
                    step = region;
                    break;
                case "createText":
                    var text = new DrawTextStep(index)
                    {
                        Point = a.Point2("point", true).Value,
                        Text = a.Text("text", 2000, true),
                        Height = a.Number("height", MinTextHeight, MaxTextHeight),
                        Rotation = a.Number("rotation", -360, 360),
                        Type = a.Text("type", 200),
                    };
                    Place(a, text);
                    step = text;
                    break;
                case "createDimension":
                    var dimension = new DrawDimensionStep(index)
                    {
                        Start = a.Point2("start", true).Value,
                        End = a.Point2("end", true).Value,
                        Offset = a.Number("offset", -Far, Far),
                        Type = a.Text("type", 200),
                        Height = a.Number("height", MinTextHeight, MaxTextHeight),
                    };
                    Place(a, dimension);
                    // Start and end closer than MinFactor would measure a zero length.
                    if (Geometry.Distance(dimension.Start, dimension.End) < MinFactor)
                        throw a.Bad("end", "is the same point as start");
                    step = dimension;
                    break;
                case "createObject":
                    var insert = new InsertBlockStep(index)
                    {
                        Point = a.Point2("point", true).Value,
                        Type = a.Text("type", MaxSymbolName, true),
                        Rotation = a.Number("rotation", -360, 360),
                        Scale = Factors(a, obj, "scale"),
                        Attributes = Attributes(a, "attributes"),
                    };
                    Place(a, insert);
                    step = insert;
                    break;
                default:
                    // Reached only if an op is listed in Dialect.Operations but has no case here.
                    throw new BridgeException("UNKNOWN_COMMAND", $"{where}: unknown step '{shown}'");
            }
            // Runs after every field was read, so any key the step did not ask for is refused.
            a.RejectOthers();
            return step;
        }

        /// <summary>
        /// <b>setParameters</b>. A <c>scale</c> given as a list is handed to the shared reader as a
        /// stand-in of 1, and the three factors it names are put back once the rest was accepted.
        /// </summary>
        private static Step SetParameters(JsonObject obj, int index, string where)
        {
            var parameters = obj["values"] as JsonObject;
            object scale;
            // A scale given as a single number, or no values object at all, goes to the shared
            // reader untouched.
            if (parameters == null || !((scale = parameters["scale"]) is List<object>))
                return StepReader.Read(obj, index);
            var values = new JsonObject();
            foreach (var field in parameters)
                values.Set(field.Key, field.Key == "scale" ? (object)1d : field.Value);
            var stripped = new JsonObject();
            foreach (var member in obj)
                stripped.Set(member.Key, member.Key == "values" ? values : member.Value);
            var step = (AlmeNex.Bridge.SetParametersStep)StepReader.Read(stripped, index);
            // The shared reader only saw the stand-in, so the list itself is checked here.
            var factors = DrawingStepReader.FactorsOf(scale) ??
                          throw BridgeException.Invalid($"{where}: values.scale {DrawingStepReader.FactorsRule}");
            var settled = new List<object>();
            foreach (var factor in factors)
                settled.Add(factor);
            // Writes the three checked factors back as a list of doubles; a single number in the
            // list form becomes three equal factors, e.g. [2, 2, 2].
            step.Values.Set("scale", settled);
            return step;
        }

        private static void Place(Args a, DrawStep step)
        {
            // Layer and view are shared by every drawn step and are only length-checked here, not
            // checked as symbol names.
            step.Layer = a.Text("layer", MaxSymbolName);
            step.View = a.Text("view", MaxSymbolName);
        }

        /// <summary>Names a symbol AutoCAD can store: no control characters, none of
        /// <see cref="InvalidNameCharacters"/>, and no space at either end.</summary>
        public static string SymbolName(Args a, string key, bool required)
        {
            var value = a.Text(key, MaxSymbolName, required);
            if (value == null) return null;
            foreach (var c in value)
            {
                if (char.IsControl(c)) throw a.Bad(key, "must not contain control characters");
                if (InvalidNameCharacters.IndexOf(c) >= 0) throw a.Bad(key, $"must not contain any of {InvalidNameCharacters}");
            }
            // The emptiness check is left to a.Text with its required flag; if a.Text can hand
            // back an empty string, value[0] here would throw rather than answer a.Bad.
            if (char.IsWhiteSpace(value[0]) || char.IsWhiteSpace(value[value.Length - 1]))
                throw a.Bad(key, "must not begin or end with a space");
            return value;
        }

        private static List<Xy> Ring(Args a, string key)
        {
            var points = a.Points(key, 3, 500, true);
            if (points == null) return null;
            // Geometry.Ring reports a bad outline through ArgumentException, which is turned into
            // a step error naming the key.
            try { return Geometry.Ring(points); }
            catch (ArgumentException error) { throw a.Bad(key, error.Message); }
        }

        /// <summary>
        /// Only a double counts, so an integer-typed value or a string never passes as a factor.
        /// </summary>
        private static bool IsFactor(object value) =>
            value is double && Math.Abs((double)value) >= MinFactor && Math.Abs((double)value) <= MaxFactor;

        public static string FactorsRule => $"must be a number or [x, y, z], each between {MinFactor} and {MaxFactor} in size";

        /// <summary>The factors a JSON value holds — one is all three, anything else needs three numbers
        /// — or nothing.</summary>
        public static double[] FactorsOf(object value)
        {
            if (IsFactor(value)) return new[] { (double)value, (double)value, (double)value };
            // A list must hold exactly three factors; two, four, or any non-number gives null.
            if (value is List<object> three && three.Count == 3 && three.All(IsFactor)) return three.Select(i => (double)i).ToArray();
            return null;
        }

        /// <summary>A factor is one number — applied to all three axes — or three: <c>[x, y, z]</c>.</summary>
        private static double[] Factors(Args a, JsonObject obj, string key)
        {
            if (!a.Has(key)) return null;
            return FactorsOf(obj[key]) ?? throw a.Bad(key, FactorsRule);
        }

        /// <summary>Attribute values by tag, in the order given. AutoCAD does not tell tags apart by
        /// case, so no two tags may differ only by case.</summary>
        private static List<KeyValuePair<string, string>> Attributes(Args a, string key)
        {
            // Treats a missing attributes object as no attributes, so the result is empty rather
            // than null.
            var obj = a.Object(key, 0);
            var result = new List<KeyValuePair<string, string>>();
            if (obj == null) return result;
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in obj)
            {
                var tag = pair.Key;
                if (tag.Length == 0 || tag.Length > MaxSymbolName || tag.Any(c => char.IsWhiteSpace(c) || char.IsControl(c)))
                    throw a.Bad(key, "has a tag that is empty, longer than 255 characters or contains a space");
                if (!seen.Add(tag)) throw a.Bad($"{key}.{tag}", "repeats a tag (AutoCAD does not tell tags apart by case)");
                if (!(pair.Value is string stored))
                    throw a.Bad($"{key}.{tag}", "must be text");
                // Counts characters by code point, so a surrogate pair counts once: 2000 emoji
                // pass although they are 4000 chars.
                if (stored.Count(c => !char.IsLowSurrogate(c)) > 2000)
                    throw a.Bad($"{key}.{tag}", "must have at most 2000 characters");
                result.Add(new KeyValuePair<string, string>(tag, stored));
            }
            return result;
        }
    }
}
