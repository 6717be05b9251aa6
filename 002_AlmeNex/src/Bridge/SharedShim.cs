/*
 * Publishes a per-process JSON announcement in a per-user folder, removes announcements and
 * temporaries left behind by stopped processes, validates one command's arguments, and does plan
 * geometry on plain doubles. Content builds the announcement object and Write saves it under a
 * temporary name before renaming it into place. RemoveStale keeps only names that PidOf attributes
 * to the given product and deletes those whose pid the caller's predicate reports dead;
 * ProcessRuns has the matching shape. Args records every key an accessor touches, so RejectOthers
 * only works when called after all reads. Geometry's Ring cleans an outline that SignedArea,
 * Centroid, Contains and InteriorPoint then consume.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace AlmeNex.Bridge
{
    /// <summary>
    /// The announcement the AlmeNex bridge publishes — "&lt;product&gt;-&lt;pid&gt;.json" in the per-user
    /// AlmeNex/bridge directory.
    /// </summary>
    public static class Announcement
    {
        /// <summary>The shared announcement directory.</summary>
        public static string DefaultDirectory() =>
            Path.Combine(
                Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData,
                    Environment.SpecialFolderOption.DoNotVerify),
                "AlmeNex",
                "bridge");

        /// <summary>The announcement file name for a product at a pid.</summary>
        public static string FileName(string product, int pid) =>
            product + "-" + pid.ToString(CultureInfo.InvariantCulture) + ".json";

        /// <summary>
        /// The announcement object.
        /// </summary>
        public static JsonObject Content(
            string product, string productVersion, int pid, int port, string token,
            DateTime startedUtc) =>
            new JsonObject()
                .Set("protocol", 1)
                .Set("product", product)
                .Set("productVersion", productVersion)
                .Set("pid", pid)
                .Set("port", port)
                .Set("token", token)
                .Set("bridgeVersion", "1.0.3")
                .Set(
                    "started",
                    startedUtc.ToUniversalTime()
                        .ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture));

        /// <summary>Writes the announcement and returns the path written.</summary>
        public static string Write(
            string directory, string product, int pid, JsonObject content)
        {
            // CreateDirectory succeeds when the folder already exists, so the first writer creates
            // it and later writers pass straight through.
            Directory.CreateDirectory(directory);
            // The final name is what PidOf parses back, e.g. product "revit" at pid 4321 gives
            // "revit-4321.json".
            string target = Path.Combine(directory, FileName(product, pid));
            // The temporary carries a leading dot, the same product and pid, and a fresh
            // 32-hex-digit guid, e.g. ".revit-4321-<guid>.tmp". PidOf recognises this shape, so a
            // temporary orphaned by a crashed writer can later be attributed to its pid and
            // removed by RemoveStale.
            string temporary = Path.Combine(
                directory,
                "." + product + "-" + pid.ToString(CultureInfo.InvariantCulture) + "-"
                    + Guid.NewGuid().ToString("N") + ".tmp");
            // UTF8Encoding(false) emits no byte order mark, so the file starts directly with the
            // JSON text.
            byte[] bytes = new UTF8Encoding(false).GetBytes(JsonWriter.Write(content));
            try
            {
                // CreateNew throws rather than overwrite an existing file. WriteThrough together
                // with Flush(true) pushes the bytes to disk before the rename, so the target name
                // only ever points at a completely written file.
                using (var stream = new FileStream(
                    temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096,
                    FileOptions.WriteThrough))
                {
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Flush(true);
                }
                // File.Replace needs an existing destination, so a first write takes the File.Move
                // branch and a rewrite for the same pid takes the Replace branch.
                if (File.Exists(target))
                {
                    // A null backup name means no copy of the previous announcement is kept.
                    File.Replace(temporary, target, null);
                }
                else
                {
                    File.Move(temporary, target);
                }
                return target;
            }
            finally
            {
                // After a successful rename the temporary no longer exists, so this only fires
                // when writing or renaming failed; the exception still propagates after the
                // cleanup.
                if (File.Exists(temporary))
                {
                    TryDelete(temporary);
                }
            }
        }

        /// <summary>
        /// Removes announcements whose process has stopped, and leftover temporaries of this
        /// product whose writer is gone. Removal is best-effort.
        /// </summary>
        public static int RemoveStale(string directory, string product, Func<int, bool> alive)
        {
            // A missing folder means nothing to clean; it is not created here.
            if (!Directory.Exists(directory))
            {
                return 0;
            }
            int removed = 0;
            string[] paths;
            // Failing to list the folder is treated as nothing removed rather than an error, in
            // keeping with best-effort removal.
            try
            {
                paths = Directory.GetFiles(directory);
            }
            catch (IOException)
            {
                return 0;
            }
            catch (UnauthorizedAccessException)
            {
                return 0;
            }
            foreach (string path in paths)
            {
                // PidOf yields null for every name that is not this product's announcement or
                // temporary, so other files are never passed to the predicate. Files of a live pid
                // are kept, including that writer's in-progress temporary.
                int? pid = PidOf(Path.GetFileName(path), product);
                if (pid == null || alive(pid.Value))
                {
                    continue;
                }
                // Only files actually deleted are counted; a file that is locked, denied or
                // already gone adds nothing.
                if (TryDelete(path))
                {
                    removed++;
                }
            }
            return removed;
        }

        /// <summary>
        /// The pid an announcement or writer-temporary name belongs to, under this product
        /// only. "&lt;product&gt;-&lt;digits&gt;.json" and ".&lt;product&gt;-&lt;digits&gt;-&lt;guid&gt;.tmp" are the own
        /// shapes; anything else — including the other product's files — is not this
        /// product's to delete and yields null.
        /// </summary>
        public static int? PidOf(string name, string product)
        {
            // Worked examples for product "revit": "revit-4321.json" gives digits "4321";
            // ".revit-4321-ab12.tmp" gives remainder "4321-ab12.tmp", dash at 4, digits "4321". A
            // name such as "revit-lt-55.json" also matches the prefix, but its digits "lt-55" fail
            // the digit check, so it is not claimed.
            string digits;
            string announcementPrefix = product + "-";
            string announcementSuffix = ".json";
            string temporaryPrefix = "." + product + "-";
            string temporarySuffix = ".tmp";
            if (name.StartsWith(announcementPrefix, StringComparison.Ordinal)
                && name.EndsWith(announcementSuffix, StringComparison.Ordinal))
            {
                // The digits are whatever lies between the product prefix and ".json";
                // "revit-.json" gives an empty string that is refused below.
                digits = name.Substring(
                    announcementPrefix.Length,
                    name.Length - announcementPrefix.Length - announcementSuffix.Length);
            }
            else if (name.StartsWith(temporaryPrefix, StringComparison.Ordinal)
                && name.EndsWith(temporarySuffix, StringComparison.Ordinal))
            {
                string remainder = name.Substring(temporaryPrefix.Length);
                int dash = remainder.IndexOf('-');
                // A dash at 0 means an empty pid segment and a missing dash means no guid part;
                // either way the name is not a writer temporary.
                if (dash <= 0)
                {
                    return null;
                }
                digits = remainder.Substring(0, dash);
            }
            else
            {
                return null;
            }
            // Ten digits is the most an int can hold, so longer runs are refused before parsing.
            if (digits.Length == 0 || digits.Length > 10)
            {
                return null;
            }
            // Only ASCII 0 to 9 are admitted, which turns away signs, spaces and other digit
            // characters.
            foreach (char character in digits)
            {
                if (character < '0' || character > '9')
                {
                    return null;
                }
            }
            int pid;
            // Ten digits can still exceed int.MaxValue, e.g. "9999999999", which makes TryParse
            // fail; pid 0 is refused as well.
            if (!int.TryParse(
                    digits,
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out pid)
                || pid <= 0)
            {
                return null;
            }
            return pid;
        }

        /// <summary>
        /// Whether a process runs at a pid: it exists, has not exited, and carries the
        /// expected executable name. A restarted process may reuse the pid, so the executable
        /// name guards against taking an unrelated process for the host.
        /// </summary>
        public static bool ProcessRuns(int pid, string processName)
        {
            try
            {
                // GetProcessById throws ArgumentException when no process runs at that pid; the
                // using block releases the process handle.
                using (Process process = Process.GetProcessById(pid))
                {
                    // ProcessName carries no file extension, so callers pass the bare executable
                    // name; case is ignored. A pid reused by another program fails the name test
                    // and counts as not running.
                    return !process.HasExited
                        && string.Equals(process.ProcessName, processName, StringComparison.OrdinalIgnoreCase);
                }
            }
            catch (ArgumentException)
            {
                return false; // no such process
            }
            catch (InvalidOperationException)
            {
                // Covers the process having exited or become unqueryable between the lookup and
                // reading its properties.
                return false;
            }
            catch (System.ComponentModel.Win32Exception)
            {
                return true; // exists but is not inspectable: never clean up around it
            }
        }

        /// <summary>Deletes unless absent; reports whether a file was removed.</summary>
        public static bool TryDelete(string path)
        {
            try
            {
                // A file that is already gone reports false, so two cleaners racing on one file
                // count it once between them.
                if (!File.Exists(path))
                {
                    return false;
                }
                File.Delete(path);
                return true;
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }
    }

    /// <summary>A location in plan. No Revit types, so it stays host-neutral.</summary>
    public readonly struct Xy
    {
        /// <summary>
        /// Plain immutable pair; default(Xy) is the origin.
        /// </summary>
        public Xy(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; }

        public double Y { get; }

        public override string ToString() => string.Format("[{0}, {1}]", X, Y);
    }
    /// <summary>
    /// Validated access to one command's arguments. Handlers read through the typed accessors
    /// (which fail with "field: problem") and call RejectOthers last, so an unknown field is a
    /// named error instead of a silent no-op.
    /// </summary>
    public sealed class Args
    {
        /// <summary>
        /// The parsed command object that every accessor reads from; it is never modified here.
        /// </summary>
        private readonly JsonObject values;
        /// <summary>
        /// Keys touched by any accessor, including Has. RejectOthers compares this set against the
        /// object's keys.
        /// </summary>
        private readonly HashSet<string> read = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Where prefixes every error message; it defaults to "params" when no command name is
        /// given.
        /// </summary>
        public Args(JsonObject values, string where = "params")
        {
            this.values = values;
            Where = where;
        }

        /// <summary>The command's dotted name, for error messages.</summary>
        public string Where { get; }

        /// <summary>
        /// Marks the key read even when it is absent. A key whose value is null counts as absent,
        /// matching the accessors' handling of null.
        /// </summary>
        public bool Has(string key)
        {
            read.Add(key);
            object value;
            return values.TryGet(key, out value) && value != null;
        }

        /// <summary>
        /// Records the key before the lookup, so a field counts as read even when its validation
        /// then throws. Callers treat a null result as an absent field.
        /// </summary>
        private object Raw(string key)
        {
            read.Add(key);
            return values[key];
        }

        /// <summary>
        /// Builds the exception without throwing it, so callers write "throw Bad(...)". Example:
        /// Where "params", key "width", problem "is required" gives "params: width is required".
        /// </summary>
        public BridgeException Bad(string key, string problem) => BridgeException.Invalid(Where + ": " + key + " " + problem);

        /// <summary>Length in Unicode code points: surrogate pairs count once.</summary>
        private static int CodePoints(string text)
        {
            // Counts every UTF-16 unit except low surrogates, so a pair counts once: "a" followed
            // by one emoji is three units but two code points. A lone high surrogate still counts
            // one.
            int count = 0;
            foreach (char c in text)
            {
                if (!char.IsLowSurrogate(c))
                {
                    count++;
                }
            }
            return count;
        }
        /// <summary>
        /// Absent or null returns null unless required. An empty string fails the length check even
        /// for optional fields, so "" is never returned.
        /// </summary>
        public string Text(string key, int maxLength = 200, bool required = false)
        {
            object value = Raw(key);
            if (value == null)
            {
                if (required)
                {
                    throw Bad(key, "is required");
                }
                return null;
            }
            string text = value as string;
            if (text == null)
            {
                throw Bad(key, "must be a string");
            }
            int characters = CodePoints(text);
            if (characters < 1 || characters > maxLength)
            {
                throw Bad(key, $"must have 1 to {maxLength} characters");
            }
            return text;
        }

        /// <summary>
        /// Matching is exact and case-sensitive through default string equality; a non-string value
        /// gets the same "must be one of" message as an unlisted string.
        /// </summary>
        public string OneOf(string key, IReadOnlyList<string> allowed, bool required = false)
        {
            object value = Raw(key);
            if (value == null)
            {
                if (required)
                {
                    throw Bad(key, "is required");
                }
                return null;
            }
            string text = value as string;
            if (text == null || !allowed.Contains(text))
            {
                throw Bad(key, "must be one of " + string.Join(", ", allowed));
            }
            return text;
        }

        /// <summary>
        /// Only a boxed double passes; any other boxed type, numeric or not, is refused as "must be
        /// a number". The bounds are inclusive.
        /// </summary>
        public double? Number(string key, double minimum, double maximum, bool required = false)
        {
            object value = Raw(key);
            if (value == null)
            {
                if (required)
                {
                    throw Bad(key, "is required");
                }
                return null;
            }
            double number;
            if (value is double)
            {
                number = (double)value;
            }
            else
            {
                throw Bad(key, "must be a number");
            }
            if (number < minimum || number > maximum)
            {
                throw Bad(key, $"must be between {minimum} and {maximum}");
            }
            return number;
        }

        /// <summary>
        /// The int bounds become double bounds and the range is checked before wholeness: with
        /// range 0 to 10, 2.5 fails as "must be a whole number" and 12 as "must be between 0 and
        /// 10". The cast cannot overflow because the value already lies within int bounds.
        /// </summary>
        public int? Integer(string key, int minimum, int maximum, bool required = false)
        {
            double? number = Number(key, minimum, maximum, required);
            if (number == null)
            {
                return null;
            }
            if (number.Value != Math.Floor(number.Value))
            {
                throw Bad(key, "must be a whole number");
            }
            return (int)number.Value;
        }

        /// <summary>
        /// There is no required option; an absent flag is null and the caller picks the default.
        /// </summary>
        public bool? Flag(string key)
        {
            object value = Raw(key);
            if (value == null)
            {
                return null;
            }
            if (value is bool)
            {
                return (bool)value;
            }
            throw Bad(key, "must be true or false");
        }

        /// <summary>
        /// Coordinates as doubles within ±100000, or null when the list's length or any
        /// value is out of bounds.
        /// </summary>
        private static double[] Coordinates(object value, int minimum, int maximum)
        {
            // The value must be a List<object> whose count lies within minimum and maximum
            // inclusive; a malformed list returns null so that each caller can word its own error.
            List<object> list = value as List<object>;
            if (list == null || list.Count < minimum || list.Count > maximum)
            {
                return null;
            }
            double[] coordinates = new double[list.Count];
            for (int index = 0; index < list.Count; index++)
            {
                // The range check turns away infinities as well.
                double coordinate;
                object item = list[index];
                if (item is double)
                {
                    coordinate = (double)item;
                    // The bounds are inclusive, so exactly ±100000 is accepted.
                    if (!(coordinate < -100000) && !(coordinate > 100000))
                    {
                        coordinates[index] = coordinate;
                        continue;
                    }
                }
                // Reached for an item that is not a double or lies outside the bounds; one bad
                // item rejects the whole list.
                return null;
            }
            return coordinates;
        }

        /// <summary>
        /// Exactly two coordinates; the limit in the message is formatted invariantly so it reads
        /// the same in every culture.
        /// </summary>
        public Xy? Point2(string key, bool required = false)
        {
            object value = Raw(key);
            if (value == null)
            {
                if (required)
                {
                    throw Bad(key, "is required");
                }
                return null;
            }
            double[] coordinates = Coordinates(value, 2, 2);
            if (coordinates == null)
            {
                throw Bad(key, string.Format(CultureInfo.InvariantCulture, "must be [x, y] in metres within ±{0}", 100000));
            }
            return new Xy(coordinates[0], coordinates[1]);
        }

        /// <summary>
        /// Accepts two or three coordinates and returns the array as is, so callers tell 2D from 3D
        /// by its Length.
        /// </summary>
        public double[] Point(string key, bool required = false)
        {
            object value = Raw(key);
            if (value == null)
            {
                if (required)
                {
                    throw Bad(key, "is required");
                }
                return null;
            }
            double[] coordinates = Coordinates(value, 2, 3);
            if (coordinates == null)
            {
                throw Bad(key, string.Format(CultureInfo.InvariantCulture, "must be [x, y] or [x, y, z] in metres within ±{0}", 100000));
            }
            return coordinates;
        }

        /// <summary>
        /// The outer count is checked before any point. An error names the element by index, e.g.
        /// "params: outline[2] must be [x, y] ..."; only the plain key enters the read set.
        /// </summary>
        public List<Xy> Points(string key, int minimum, int maximum, bool required = false)
        {
            object value = Raw(key);
            if (value == null)
            {
                if (required)
                {
                    throw Bad(key, "is required");
                }
                return null;
            }
            List<object> list = value as List<object>;
            if (list == null || list.Count < minimum || list.Count > maximum)
            {
                throw Bad(key, $"must be a list of {minimum} to {maximum} points [x, y]");
            }
            List<Xy> points = new List<Xy>(list.Count);
            for (int index = 0; index < list.Count; index++)
            {
                double[] coordinates = Coordinates(list[index], 2, 2);
                if (coordinates == null)
                {
                    throw Bad($"{key}[{index}]", string.Format(CultureInfo.InvariantCulture, "must be [x, y] in metres within ±{0}", 100000));
                }
                points.Add(new Xy(coordinates[0], coordinates[1]));
            }
            return points;
        }

        private static readonly System.Text.RegularExpressions.Regex ReferencePattern = new System.Text.RegularExpressions.Regex(
            "^(@[0-9]{1,2}\\.[0-9]{1,4}|[^@\\s][^\\s]{0,199})\\z",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        public string Reference(string key, bool required = false)
        {
            object value = Raw(key);
            if (value == null)
            {
                if (required)
                {
                    throw Bad(key, "is required");
                }
                return null;
            }
            string text = value as string;
            if (text == null || !ReferencePattern.IsMatch(text))
            {
                throw Bad(key, "must be an element id or @<step>.<n>");
            }
            return text;
        }

        /// <summary>
        /// Requires 1 to maximum entries, keeps the input order, and throws on the first exact
        /// (ordinal) repeat rather than dropping it.
        /// </summary>
        public List<string> References(string key, int maximum, bool required = false)
        {
            object value = Raw(key);
            if (value == null)
            {
                if (required)
                {
                    throw Bad(key, "is required");
                }
                return null;
            }
            List<object> list = value as List<object>;
            if (list == null || list.Count < 1 || list.Count > maximum)
            {
                throw Bad(key, $"must be a list of 1 to {maximum} element ids");
            }
            List<string> references = new List<string>(list.Count);
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            for (int index = 0; index < list.Count; index++)
            {
                string item = list[index] as string;
                if (item == null || !ReferencePattern.IsMatch(item))
                {
                    throw Bad($"{key}[{index}]", "must be an element id or @<step>.<n>");
                }
                if (!seen.Add(item))
                {
                    throw Bad($"{key}[{index}]", "repeats an earlier id");
                }
                references.Add(item);
            }
            return references;
        }
        /// <summary>
        /// An empty list is allowed because there is no minimum; empty strings are refused. Unlike
        /// References, a repeat is silently dropped, keeping the first occurrence, and the
        /// allowed-list check runs before that deduplication.
        /// </summary>
        public List<string> Strings(string key, int maximum, IReadOnlyList<string> allowed = null, bool required = false)
        {
            object value = Raw(key);
            if (value == null)
            {
                if (required)
                {
                    throw Bad(key, "is required");
                }
                return null;
            }
            List<object> list = value as List<object>;
            if (list == null || list.Count > maximum)
            {
                throw Bad(key, $"must be a list of at most {maximum} strings");
            }
            List<string> names = new List<string>(list.Count);
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            for (int index = 0; index < list.Count; index++)
            {
                string item = list[index] as string;
                if (item == null || item.Length == 0)
                {
                    throw Bad($"{key}[{index}]", "must be a string");
                }
                if (allowed != null && !allowed.Contains(item))
                {
                    throw Bad($"{key}[{index}]", "must be one of " + string.Join(", ", allowed));
                }
                if (seen.Add(item))
                {
                    names.Add(item);
                }
            }
            return names;
        }
        /// <summary>
        /// A missing or null field returns null without checking minimumProperties; only a present
        /// object has its property count checked.
        /// </summary>
        public JsonObject Object(string key, int minimumProperties = 0, bool required = false)
        {
            object value = Raw(key);
            if (value == null)
            {
                if (required)
                {
                    throw Bad(key, "is required");
                }
                return null;
            }
            JsonObject nested = value as JsonObject;
            if (nested == null)
            {
                throw Bad(key, "must be an object");
            }
            if (nested.Count < minimumProperties)
            {
                throw Bad(key, $"needs at least {minimumProperties} properties");
            }
            return nested;
        }
        /// <summary>
        /// Only the list's length is checked; its items are returned unvalidated for the caller to
        /// inspect.
        /// </summary>
        public List<object> List(string key, int minimum, int maximum, bool required = false)
        {
            object value = Raw(key);
            if (value == null)
            {
                if (required)
                {
                    throw Bad(key, "is required");
                }
                return null;
            }
            List<object> list = value as List<object>;
            if (list == null || list.Count < minimum || list.Count > maximum)
            {
                throw Bad(key, $"must be a list of {minimum} to {maximum} items");
            }
            return list;
        }

        /// <summary>Rejects every field the handler did not read — call last.</summary>
        public void RejectOthers()
        {
            // Throws on the first unread key in the object's key order. Called before the other
            // accessors, it would reject fields that were about to be read.
            foreach (string key in values.Keys)
            {
                if (!read.Contains(key))
                {
                    throw Bad(key, "is not a property here");
                }
            }
        }
    }

    /// <summary>
    /// Host-neutral geometry math on plain doubles: polygon rings, containment and centroids.
    /// No document handles in or out.
    /// </summary>
    public static class Geometry
    {
        /// <summary>Points that near are one point.</summary>
        public const double SamePoint = 1e-06;

        /// <summary>
        /// Plain Euclidean distance; Ring compares it against SamePoint.
        /// </summary>
        public static double Distance(Xy a, Xy b)
        {
            double dx = a.X - b.X;
            double dy = a.Y - b.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// A rectangle centred on the points' bounds, each span grown by a fifth, with spans
        /// below 0.1 taken as 0.1. Module-level so the math is unit-testable without Revit.
        /// </summary>
        public static Xy[] PaddedViewBounds(IReadOnlyList<Xy> points)
        {
            // Example: points (0,0) and (10,4) give the centre (5,2), half-width 10 × 0.6 = 6 and
            // half-height 4 × 0.6 = 2.4, so the corners are (-1,-0.4) and (11,4.4). A single point
            // (3,3) has zero spans, which are raised to 0.1, giving corners (2.94,2.94) and
            // (3.06,3.06).
            if (points.Count == 0)
            {
                throw new ArgumentException("No points for the view rectangle.");
            }
            // A non-finite coordinate is a model fault: failing here is clearer than a
            // "rectangle spans the model" pair at the view API below.
            if (points.Any(p => double.IsNaN(p.X) || double.IsInfinity(p.X)
                || double.IsNaN(p.Y) || double.IsInfinity(p.Y)))
            {
                throw new ArgumentException("The view rectangle contains a non-finite coordinate.");
            }
            double minX = points.Min(p => p.X);
            double maxX = points.Max(p => p.X);
            double minY = points.Min(p => p.Y);
            double maxY = points.Max(p => p.Y);
            double centerX = minX + (maxX - minX) / 2;
            double centerY = minY + (maxY - minY) / 2;
            // A factor of 0.6 on the half-span makes the full side 1.2 times the span, which is
            // the fifth added.
            double halfWidth = Math.Max(maxX - minX, 0.1) * 0.6;
            double halfHeight = Math.Max(maxY - minY, 0.1) * 0.6;
            return new[]
            {
                new Xy(centerX - halfWidth, centerY - halfHeight),
                new Xy(centerX + halfWidth, centerY + halfHeight),
            };
        }
        /// <summary>
        /// Drops a repeated closing point and refuses repeated consecutive points and
        /// degenerate outlines.
        /// </summary>
        public static List<Xy> Ring(IReadOnlyList<Xy> points)
        {
            // Works on a copy, so the caller's list is not changed.
            List<Xy> ring = points.ToList();
            // Consecutive duplicates are checked before the closing point is dropped; the reported
            // index is the point's position in the input.
            for (int index = 1; index < ring.Count; index++)
            {
                if (Distance(ring[index - 1], ring[index]) < SamePoint)
                {
                    throw new ArgumentException($"point {index} repeats the point before it");
                }
            }
            // Only one closing point is dropped: [(0,0),(1,0),(1,1),(0,0)] becomes the three-point
            // triangle.
            if (ring.Count > 1 && Distance(ring[0], ring[ring.Count - 1]) < SamePoint)
            {
                ring.RemoveAt(ring.Count - 1);
            }
            if (ring.Count < 3)
            {
                throw new ArgumentException("needs at least 3 different points");
            }
            // The threshold is an absolute area, so collinear points such as (0,0),(1,0),(2,0) are
            // refused here.
            if (Math.Abs(SignedArea(ring)) < 1e-12)
            {
                throw new ArgumentException("encloses no area");
            }
            return ring;
        }

        /// <summary>
        /// Shoelace sum, positive for counterclockwise order with y pointing up. Unit square
        /// (0,0),(1,0),(1,1),(0,1): the cross terms are 0, 1, 1 and 0, so the area is 2 / 2 = 1.
        /// </summary>
        public static double SignedArea(IReadOnlyList<Xy> ring)
        {
            double area = 0;
            for (int index = 0; index < ring.Count; index++)
            {
                Xy a = ring[index];
                Xy b = ring[(index + 1) % ring.Count];
                area += a.X * b.Y - b.X * a.Y;
            }
            return area / 2;
        }

        /// <summary>
        /// Returns a copy that is reversed only for negative area; a zero-area ring keeps its
        /// order.
        /// </summary>
        public static List<Xy> CounterClockwise(IReadOnlyList<Xy> ring)
        {
            List<Xy> result = ring.ToList();
            if (SignedArea(result) < 0)
            {
                result.Reverse();
            }
            return result;
        }

        /// <summary>Even-odd point-in-polygon test.</summary>
        public static bool Contains(IReadOnlyList<Xy> ring, Xy point)
        {
            // Casts a ray towards +x and flips on each edge crossed. The && only evaluates the
            // division when the edge straddles point.Y, so b.Y - a.Y is never zero there. A point
            // lying exactly on an edge may land either way.
            bool inside = false;
            for (int index = 0, previous = ring.Count - 1; index < ring.Count; previous = index++)
            {
                Xy a = ring[index];
                Xy b = ring[previous];
                if ((a.Y > point.Y) != (b.Y > point.Y)
                    && point.X < (b.X - a.X) * (point.Y - a.Y) / (b.Y - a.Y) + a.X)
                {
                    inside = !inside;
                }
            }
            return inside;
        }

        /// <summary>
        /// The centroid when it lies inside the ring, otherwise the middle of the widest
        /// inside span along a horizontal cut.
        /// </summary>
        public static Xy InteriorPoint(IReadOnlyList<Xy> ring)
        {
            // Convex rings always contain their centroid and return here; U and L shapes can put
            // it outside.
            Xy centroid = Centroid(ring);
            if (Contains(ring, centroid))
            {
                return centroid;
            }

            // Concave footprints put the centroid outside the outline: scan horizontal cuts
            // for the widest inside span and take its middle point.
            double minimum = ring.Min(p => p.Y);
            double maximum = ring.Max(p => p.Y);
            Xy best = centroid;
            double bestWidth = -1;
            const int cuts = 64;
            // Cuts run at 1/64 to 63/64 of the height, skipping the extreme rows where only a
            // vertex would be touched.
            for (int index = 1; index < cuts; index++)
            {
                double cut = minimum + (maximum - minimum) * index / cuts;
                List<double> crossings = new List<double>();
                for (int j = 0, i = ring.Count - 1; j < ring.Count; i = j++)
                {
                    Xy a = ring[j];
                    Xy b = ring[i];
                    if ((a.Y > cut) != (b.Y > cut))
                    {
                        crossings.Add(
                            (b.X - a.X) * (cut - a.Y) / (b.Y - a.Y) + a.X);
                    }
                }
                // Sorted crossings pair up by the even-odd rule: (0,1), (2,3) and so on are inside
                // spans.
                crossings.Sort();
                for (int left = 0; left + 1 < crossings.Count; left += 2)
                {
                    double width = crossings[left + 1] - crossings[left];
                    // The strict comparison keeps the lowest cut among equal widths.
                    if (width > bestWidth)
                    {
                        bestWidth = width;
                        best = new Xy((crossings[left] + crossings[left + 1]) / 2, cut);
                    }
                }
            }
            // bestWidth stays -1 when no cut crosses the outline at all; a zero-width best span is
            // refused as well.
            if (bestWidth <= 0)
            {
                throw new ArgumentException("the outline has no inside");
            }
            return best;
        }

        public static Xy Centroid(IReadOnlyList<Xy> ring)
        {
            // A zero-area ring falls back to the average of its vertices.
            double area = SignedArea(ring);
            if (Math.Abs(area) < 1e-12)
            {
                return new Xy(
                    ring.Average(p => p.X),
                    ring.Average(p => p.Y));
            }
            double cx = 0;
            double cy = 0;
            for (int index = 0; index < ring.Count; index++)
            {
                Xy a = ring[index];
                Xy b = ring[(index + 1) % ring.Count];
                double cross = a.X * b.Y - b.X * a.Y;
                cx += (a.X + b.X) * cross;
                cy += (a.Y + b.Y) * cross;
            }
            // Standard polygon centroid. Both sums and the area change sign together, so the
            // ring's orientation does not matter. Unit square: cx and cy both sum to 3 and 6 × 1 =
            // 6, giving (0.5, 0.5).
            return new Xy(cx / (6 * area), cy / (6 * area));
        }

        /// <summary>
        /// Rounds a value to nine decimals, folding -0 into 0 — binary noise never fails an
        /// otherwise exact comparison.
        /// </summary>
        public static double Clean(double value)
        {
            // Rounds half away from zero, e.g. 0.0000000005 becomes 0.000000001. A result of -0
            // equals 0, so -1e-10 rounds to -0 and is returned as +0 below.
            double rounded = Math.Round(value, 9, MidpointRounding.AwayFromZero);
            if (rounded != 0)
            {
                return rounded;
            }
            return 0d;
        }

        /// <summary>
        /// Width and height of a PNG's IHDR chunk, validated against the PNG magic bytes,
        /// so the capture contract reports the real image size.
        /// </summary>
        public static int[] PngSize(byte[] png)
        {
            // Reads four bytes big-endian. A first byte of 128 or more makes the int negative,
            // which the size check then refuses.
            int BigEndian(int at) => png[at] << 24 | png[at + 1] << 16 | png[at + 2] << 8 | png[at + 3];
            byte[] magic = { 137, 80, 78, 71, 13, 10, 26, 10 };
            // 24 bytes cover the 8-byte signature, the 4-byte chunk length, the 4-byte chunk type
            // and the 8 bytes of width and height.
            if (png.Length < 24)
            {
                throw new ArgumentException("not a PNG");
            }
            for (int index = 0; index < magic.Length; index++)
            {
                if (png[index] != magic[index])
                {
                    throw new ArgumentException("not a PNG");
                }
            }
            // The first chunk is IHDR in every PNG.
            if (png[12] != (byte)'I' || png[13] != (byte)'H' || png[14] != (byte)'D' || png[15] != (byte)'R')
            {
                throw new ArgumentException("PNG without IHDR");
            }
            // Width starts at offset 16 and height at 20, just past the chunk type.
            int width = BigEndian(16);
            int height = BigEndian(20);
            if (width <= 0 || height <= 0)
            {
                throw new ArgumentException("PNG without size");
            }
            return new[] { width, height };
        }
    }
    /// <summary>
    /// Limits for the bridge's TCP listener and request handling.
    /// </summary>
    public sealed class ServerOptions
    {
        /// <summary>Maximum body bytes, validated against Content-Length before reading.
        /// 8 MiB.</summary>
        public int MaxBodyBytes { get; set; } = 8388608;

        /// <summary>Maximum request-head bytes before the blank line ending the headers.</summary>
        public int MaxHeaderBytes { get; set; } = 16384;

        /// <summary>Total milliseconds one connection may spend reading a request head, from
        /// accept. Bounds slow-drip header trickles, which idle timeouts alone do not.</summary>
        public int ReadDeadlineMs { get; set; } = 30000;

        /// <summary>Milliseconds without a single received byte before the connection is
        /// dropped.</summary>
        public int ReadIdleMs { get; set; } = 10000;

        /// <summary>Response write timeout.</summary>
        public int WriteTimeoutMs { get; set; } = 120000;

        /// <summary>Maximum concurrent connections.</summary>
        public int MaxConnections { get; set; } = 16;
    }
}
