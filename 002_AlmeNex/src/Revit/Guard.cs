using System.Linq;
using Autodesk.Revit.DB;
using AlmeNex.Bridge;

namespace AlmeNex.Revit
{
    /// <summary>Stable identifiers and category access over the Revit API.</summary>
    internal static class Ids
    {
        /// <summary>The element id widened to a 64-bit value.</summary>
        internal static long Value(ElementId id) => id.IntegerValue;

        internal static bool Valid(ElementId id) => id != null && id != ElementId.InvalidElementId;

        internal static BuiltInCategory? Category(Category category)
        {
            if (category == null) return null;
            var value = Value(category.Id);
            // Built-in categories carry negative ids; anything zero or above is user-defined, and
            // a value below int range cannot be cast to the enum without wrapping.
            if (value >= 0 || value < int.MinValue) return null; // only negative ids within int range are built-in
            var built = (BuiltInCategory)(int)value;
            // A negative id that names no enum member still yields null rather than an undefined
            // enum value.
            return System.Enum.IsDefined(typeof(BuiltInCategory), built) ? built : (BuiltInCategory?)null;
        }

        internal static bool Is(Element element, params BuiltInCategory[] categories)
        {
            var category = Category(element.Category);
            return category.HasValue && System.Linq.Enumerable.Contains(categories, category.Value);
        }
    }

    /// <summary>Revit's native units are internal feet; everything on the wire is a decimal SI value (`Client.md` Units).</summary>
    internal static class Si
    {
        private const double MetresPerFoot = 0.3048;

        /// <summary>
        /// One foot gives 0.3048 m before cleaning; areas and volumes apply the factor two and
        /// three times.
        /// </summary>
        internal static double M(double feet) => Geometry.Clean(feet * MetresPerFoot);
        internal static double M2(double squareFeet) => Geometry.Clean(squareFeet * MetresPerFoot * MetresPerFoot);
        internal static double M3(double cubicFeet) => Geometry.Clean(cubicFeet * MetresPerFoot * MetresPerFoot * MetresPerFoot);

        internal static double Ft(double metres) => metres / MetresPerFoot;
        internal static double Degrees(double radians) => Geometry.Clean(radians * 180.0 / System.Math.PI);
        internal static double Radians(double degrees) => degrees * System.Math.PI / 180.0;

        internal static System.Collections.Generic.List<object> Point(XYZ p) =>
            new System.Collections.Generic.List<object> { M(p.X), M(p.Y), M(p.Z) };

        internal static System.Collections.Generic.List<object> Plan(XYZ p) =>
            new System.Collections.Generic.List<object> { M(p.X), M(p.Y) };

        internal static XYZ At(Bridge.Xy p, double zFeet) => new XYZ(Ft(p.X), Ft(p.Y), zFeet);

        /// <summary>
        /// Two values give a move in plan with no vertical change; three add a vertical metre
        /// offset; fewer than two throw.
        /// </summary>
        internal static XYZ Offset(double[] by) => new XYZ(Ft(by[0]), Ft(by[1]), by.Length > 2 ? Ft(by[2]) : 0.0);
    }

    /// <summary>
    /// Maps a native Revit category to its stable, product-neutral name (`Client.md` § Category vocabulary).
    /// Neutral names are ours and do not drift with a Revit release; the native name is reported alongside.
    /// </summary>
    internal static class Categories
    {
        private const int MaxAncestry = 3;

        internal static readonly BuiltInCategory[] ObjectCategories = new BuiltInCategory[]
            {
                BuiltInCategory.OST_Furniture, BuiltInCategory.OST_FurnitureSystems, BuiltInCategory.OST_Casework, BuiltInCategory.OST_GenericModel,
                BuiltInCategory.OST_SpecialityEquipment, BuiltInCategory.OST_PlumbingFixtures, BuiltInCategory.OST_LightingFixtures, BuiltInCategory.OST_ElectricalFixtures,
                BuiltInCategory.OST_ElectricalEquipment, BuiltInCategory.OST_MechanicalEquipment, BuiltInCategory.OST_Planting, BuiltInCategory.OST_Entourage,
                BuiltInCategory.OST_Parking, BuiltInCategory.OST_DetailComponents, BuiltInCategory.OST_Signage, BuiltInCategory.OST_FoodServiceEquipment,
                BuiltInCategory.OST_MedicalEquipment, BuiltInCategory.OST_FireProtection,
            };

        private static readonly System.Collections.Generic.Dictionary<BuiltInCategory, string> Neutral = Build();

        private static System.Collections.Generic.Dictionary<BuiltInCategory, string> Build()
        {
            var built = new System.Collections.Generic.Dictionary<BuiltInCategory, string>
            {
                [BuiltInCategory.OST_Walls] = "wall",
                [BuiltInCategory.OST_Floors] = "floor",
                [BuiltInCategory.OST_Ceilings] = "ceiling",
                [BuiltInCategory.OST_Roofs] = "roof",
                [BuiltInCategory.OST_Rooms] = "room",
                [BuiltInCategory.OST_Doors] = "door",
                [BuiltInCategory.OST_Windows] = "window",
                [BuiltInCategory.OST_Columns] = "column",
                [BuiltInCategory.OST_StructuralColumns] = "column",
                [BuiltInCategory.OST_StructuralFraming] = "beam",
                [BuiltInCategory.OST_Stairs] = "stair",
                [BuiltInCategory.OST_StairsRailing] = "railing",
                // Kept so an explicit request still resolves to opening rather than falling back to other.
                [BuiltInCategory.OST_ShaftOpening] = "opening",
                [BuiltInCategory.OST_ArcWallRectOpening] = "opening",
                [BuiltInCategory.OST_SWallRectOpening] = "opening",
                [BuiltInCategory.OST_FloorOpening] = "opening",
                [BuiltInCategory.OST_RoofOpening] = "opening",
                [BuiltInCategory.OST_CeilingOpening] = "opening",
                [BuiltInCategory.OST_StructuralFramingOpening] = "opening",
                [BuiltInCategory.OST_ColumnOpening] = "opening",
                [BuiltInCategory.OST_Lines] = "line",
                [BuiltInCategory.OST_TextNotes] = "text",
                [BuiltInCategory.OST_Dimensions] = "dimension",
                [BuiltInCategory.OST_SpotElevations] = "dimension",
                [BuiltInCategory.OST_SpotCoordinates] = "dimension",
                [BuiltInCategory.OST_SpotSlopes] = "dimension",
                [BuiltInCategory.OST_Levels] = "level",
                [BuiltInCategory.OST_Grids] = "grid",
            };
            // Runs after the named entries, so an object category would overwrite any entry for
            // the same key with "object".
            foreach (var category in ObjectCategories) built[category] = "object";
            return built;
        }

        /// <summary>The neutral vocabulary name for an element, resolved through the category's own ancestry.</summary>
        internal static string Of(Element element)
        {
            // Checked before the category walk, so a filled region reports "shape" whatever its
            // category maps to.
            if (element is FilledRegion) return "shape";

            var category = element.Category;
            // Walks at most three levels up, so a subcategory resolves through its parent; a
            // category that reaches the limit or a null parent falls back to "other".
            for (int depth = 0; category != null && depth < MaxAncestry; depth++, category = category.Parent)
            {
                var built = Ids.Category(category);
                if (built.HasValue && Neutral.TryGetValue(built.Value, out var name)) return name;
            }
            return "other";
        }

        /// <summary>The native category name, reported alongside the neutral one (`Client.md` Category vocabulary).</summary>
        internal static string Native(Element element)
        {
            var category = element.Category;
            if (category == null) return null;
            var built = Ids.Category(category);
            // Falls back to the display name for categories that are not built-in.
            return built.HasValue ? built.Value.ToString() : category.Name;
        }

        /// <summary>Categories to collect for the requested neutral names; null when everything is wanted.</summary>
        internal static System.Collections.Generic.ICollection<BuiltInCategory> For(System.Collections.Generic.IEnumerable<string> neutral)
        {
            var wanted = new System.Collections.Generic.HashSet<string>(neutral, System.StringComparer.Ordinal);
            // Asking for "other" widens the request to everything, because unmapped categories
            // have no list to collect.
            if (wanted.Contains("other")) return null; // unmapped categories cannot be selected as a whole

            var result = new System.Collections.Generic.HashSet<BuiltInCategory>(
                Neutral.Where(pair => wanted.Contains(pair.Value)).Select(pair => pair.Key));
            // A filled region has no entry in the map, so "shape" selects it through the detail
            // component category instead.
            if (wanted.Contains("shape")) result.Add(BuiltInCategory.OST_DetailComponents);
            return result;
        }

        /// <summary>Listed elements, and views that are not templates.</summary>
        internal static bool Guarded(Element element) => IsListed(element) || element is View view && !view.IsTemplate;

        /// <summary>Elements of model and annotation categories, excluding element types and views.</summary>
        internal static bool IsListed(Element element)
        {
            // Types and views are kept out even when their category is model or annotation.
            if (element is ElementType || element is View) return false;
            var category = element.Category;
            if (category == null) return false;
            return category.CategoryType == CategoryType.Model || category.CategoryType == CategoryType.Annotation;
        }
    }
}
