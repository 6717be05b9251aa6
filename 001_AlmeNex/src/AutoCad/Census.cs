using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;

namespace AlmeNex.AutoCad
{
    /// <summary>
    /// A tally of how many times each object and each hatch pattern appears in a
    /// drawing.
    /// </summary>
    internal sealed class Census
    {
        // Resolved once rather than on every entity we walk.
        private static readonly RXClass References = RXObject.GetClass(typeof(BlockReference));
        /// <summary>
        /// Looked up once, like References, so a per-entity type check compares against a cached
        /// class.
        /// </summary>
        private static readonly RXClass Hatches = RXObject.GetClass(typeof(Hatch));

        /// <summary>Placements in model space, by the blocks they expand to.</summary>
        internal Dictionary<ObjectId, int> Placed { get; } = new Dictionary<ObjectId, int>();

        /// <summary>Nested occurrences.</summary>
        internal Dictionary<ObjectId, int> Nested { get; } = new Dictionary<ObjectId, int>();

        /// <summary>Hatch patterns, counted by name.</summary>
        internal Dictionary<string, int> Patterns { get; } =
            new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Entities per layer.</summary>
        internal Dictionary<ObjectId, int> OnLayer { get; } = new Dictionary<ObjectId, int>();

        /// <summary>
        /// Adds one to the tally for key, starting it at one the first time it is seen.
        /// </summary>
        private static void Count<T>(Dictionary<T, int> counts, T key)
        {
            // TryGetValue with one write avoids a second lookup; a missing key leaves seen at
            // zero, so both branches give the same count.
            counts[key] = counts.TryGetValue(key, out int seen) ? seen + 1 : 1;
        }
    }
}
