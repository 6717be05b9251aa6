/*
 * Sorts AutoCAD entity classes into the bridge's coarse labels "text", "shape", "line",
 * "dimension", "object" and "other". Labels are cached by RX class name.
 */
namespace AlmeNex.AutoCad
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Autodesk.AutoCAD.DatabaseServices;
    using Autodesk.AutoCAD.Runtime;

    internal static class Kinds
    {
        private static readonly Type[] Texts =
        {
            typeof(DBText), typeof(MText), typeof(Leader), typeof(MLeader)
        };

        private static readonly Type[] Shapes =
        {
            typeof(Hatch), typeof(Region), typeof(Solid), typeof(Wipeout)
        };

        private static readonly Type[] Lines =
        {
            typeof(Line), typeof(Polyline), typeof(Polyline2d), typeof(Polyline3d), typeof(Arc),
            typeof(Circle), typeof(Ellipse), typeof(Spline), typeof(Xline), typeof(Ray)
        };

        private static readonly Dictionary<string, string> Cache =
            new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// GetClass can yield null for a managed type, and a null class never counts as a match.
        /// </summary>
        private static bool Is(RXClass type, Type managed)
        {
            RXClass wanted = RXObject.GetClass(managed);
            return wanted != null && type.IsDerivedFrom(wanted);
        }

        /// <summary>
        /// Order matters: Table derives from BlockReference and AttributeReference from DBText, so
        /// both are tested first to label them "other". For example, MText gives "text", Circle
        /// gives "line", and anything unmatched gives "other".
        /// </summary>
        internal static string Of(RXClass type)
        {
            if (Cache.TryGetValue(type.Name, out string known))
            {
                return known;
            }

            string label;
            if (Is(type, typeof(Table))) label = "other";
            else if (Is(type, typeof(BlockReference))) label = "object";
            else if (Is(type, typeof(Dimension))) label = "dimension";
            else if (Is(type, typeof(AttributeReference))) label = "other";
            else if (Texts.Any(managed => Is(type, managed))) label = "text";
            else if (Shapes.Any(managed => Is(type, managed))) label = "shape";
            else if (Lines.Any(managed => Is(type, managed))) label = "line";
            else label = "other";

            // The label is stored under the class name, so later calls for the same class skip the
            // derivation tests.
            Cache[type.Name] = label;
            return label;
        }

        internal static string Category(Entity entity, Transaction transaction)
        {
            string label = Of(entity.GetRXClass());
            // Only block references can carry the label "object". Those whose block definition
            // comes from an external reference are reported as "other".
            return label == "object" && IsXref((BlockReference)entity, transaction) ? "other" : label;
        }

        internal static bool IsXref(BlockReference reference, Transaction transaction)
        {
            return transaction.GetObject(reference.BlockTableRecord, OpenMode.ForRead) is BlockTableRecord block
                && block.IsFromExternalReference;
        }

        /// <summary>
        /// Prefers the DXF name and falls back to the RX class name when the DXF name is empty.
        /// </summary>
        internal static string Native(RXClass type) =>
            string.IsNullOrEmpty(type.DxfName) ? type.Name : type.DxfName;
    }
}
