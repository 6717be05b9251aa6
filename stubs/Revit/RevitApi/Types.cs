// Stand-in for Revit's element types, families and materials (not the real RevitAPI).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class ElementType : Element
    {
        internal ElementType(Document document, BuiltInCategory? category, string familyName, string name) : base(document, category)
        {
            Put("FamilyName", familyName);
            Put("Name", name);
        }

        public virtual string FamilyName => Get("FamilyName") as string ?? "";
        internal override void Transform(Transform transform, double angle) => throw new Exceptions.ArgumentException("A type has no place.");
    }

    public partial class Material : Element
    {
        internal Material(Document document, string name) : base(document, BuiltInCategory.OST_Materials) { Put("Name", name); }
    }

    public partial class CompoundStructureLayer
    {
        public CompoundStructureLayer(double width, MaterialFunctionAssignment function, ElementId materialId)
        {
            Width = width;
            Function = function;
            MaterialId = materialId;
        }
        public double Width { get; set; }
        public MaterialFunctionAssignment Function { get; set; }
        public ElementId MaterialId { get; set; }
    }

    public partial class CompoundStructure
    {
        private readonly List<CompoundStructureLayer> layers;
        private CompoundStructure(IEnumerable<CompoundStructureLayer> layers) { this.layers = layers.ToList(); }
        /// <summary>
        /// Layers are stored exactly as given, in a copy of the caller's list. Revit's
        /// CreateSimpleCompoundStructure instead checks the layers and throws an ArgumentException
        /// when they do not form a valid structure. This stub makes no such check, so widths, order
        /// and layer functions are never checked.
        /// </summary>
        public static CompoundStructure CreateSimpleCompoundStructure(IList<CompoundStructureLayer> layers) => new CompoundStructure(layers);
        public IList<CompoundStructureLayer> GetLayers() => layers.ToList();
        public double GetWidth() => layers.Sum(l => l.Width);
    }

    /// <summary>A system type made of layers.</summary>
    public partial class HostObjAttributes : ElementType
    {
        internal HostObjAttributes(Document document, BuiltInCategory category, string familyName, string name, CompoundStructure structure)
            : base(document, category, familyName, name)
        {
            Put("Structure", structure);
        }

        public CompoundStructure GetCompoundStructure() => Get("Structure") as CompoundStructure;
        internal double Thickness => GetCompoundStructure()?.GetWidth() ?? 0;
        internal IEnumerable<ElementId> MaterialIds => GetCompoundStructure()?.GetLayers().Select(l => l.MaterialId).Where(id => id != ElementId.InvalidElementId).Distinct() ?? Enumerable.Empty<ElementId>();
    }

    public partial class WallType : HostObjAttributes
    {
        internal WallType(Document document, string name, WallKind kind, CompoundStructure structure)
            : base(document, BuiltInCategory.OST_Walls, kind == WallKind.Stacked ? "Stacked Wall" : kind == WallKind.Curtain ? "Curtain Wall" : "Basic Wall", name, structure)
        {
            Kind = kind;
        }

        public WallKind Kind { get; }
        public double Width => Thickness;

        internal override IEnumerable<ParameterSpec> Specs() => base.Specs().Concat(Own);
        private static readonly ParameterSpec[] Own =
        {
            ParameterSpec.Length(BuiltInParameter.WALL_ATTR_WIDTH_PARAM, "Width", e => ((WallType)e).Width),
        };
    }

    public partial class FloorType : HostObjAttributes
    {
        internal FloorType(Document document, string name, CompoundStructure structure, bool foundation)
            : base(document, foundation ? BuiltInCategory.OST_Floors : BuiltInCategory.OST_Floors, "Floor", name, structure)
        {
            IsFoundationSlab = foundation;
        }

        public bool IsFoundationSlab { get; }
    }

    public partial class CeilingType : HostObjAttributes
    {
        internal CeilingType(Document document, string name, CompoundStructure structure)
            : base(document, BuiltInCategory.OST_Ceilings, "Compound Ceiling", name, structure) { }
    }

    public partial class RoofType : HostObjAttributes
    {
        internal RoofType(Document document, string name, CompoundStructure structure)
            : base(document, BuiltInCategory.OST_Roofs, "Basic Roof", name, structure) { }
    }

    public partial class Family : Element
    {
        internal Family(Document document, BuiltInCategory category, string name, FamilyPlacementType placement) : base(document, null)
        {
            FamilyCategory = Category.Of(category);
            FamilyPlacementType = placement;
            Put("Name", name);
        }

        public Category FamilyCategory { get; }
        public FamilyPlacementType FamilyPlacementType { get; }
    }

    public partial class FamilySymbol : ElementType
    {
        internal FamilySymbol(Document document, Family family, string name, double width, double height, ElementId material)
            : base(document, family.FamilyCategory.BuiltInCategory, family.Name, name)
        {
            Put("FamilyId", family.Id);
            Put("p:Width", width > 0 ? width : (object)null);
            Put("p:Height", height > 0 ? height : (object)null);
            Put("Material", material);
        }

        public Family Family => Document.GetElement(Get("FamilyId") as ElementId) as Family;
        public bool IsActive => Get("Active") is true;
        public void Activate() => Put("Active", true);
        internal ElementId MaterialId => Get("Material") as ElementId ?? ElementId.InvalidElementId;
        internal double Width => get_Parameter(BuiltInParameter.FAMILY_WIDTH_PARAM)?.AsDouble() ?? 0;
        internal double Height => get_Parameter(BuiltInParameter.FAMILY_HEIGHT_PARAM)?.AsDouble() ?? 0;

        // Doors and windows carry their size as type parameters.
        internal override IEnumerable<ParameterSpec> Specs()
            => base.Specs().Concat(Get("p:Width") != null ? Sizes : Array.Empty<ParameterSpec>());
        private static readonly ParameterSpec[] Sizes =
        {
            ParameterSpec.Length(BuiltInParameter.FAMILY_WIDTH_PARAM, "Width"),
            ParameterSpec.Length(BuiltInParameter.FAMILY_HEIGHT_PARAM, "Height"),
        };
    }

    public partial class TextNoteType : ElementType
    {
        internal TextNoteType(Document document, string name) : base(document, BuiltInCategory.OST_TextNotes, "Text", name) { }
    }

    public partial class DimensionType : ElementType
    {
        internal DimensionType(Document document, string name) : base(document, BuiltInCategory.OST_Dimensions, "Linear Dimension Style", name) { }
    }

    public partial class FilledRegionType : ElementType
    {
        internal FilledRegionType(Document document, string name) : base(document, BuiltInCategory.OST_DetailComponents, "Filled region", name) { }
    }

    public partial class LevelType : ElementType
    {
        internal LevelType(Document document, string name) : base(document, BuiltInCategory.OST_Levels, "Level", name) { }
    }

    public partial class GridType : ElementType
    {
        internal GridType(Document document, string name) : base(document, BuiltInCategory.OST_Grids, "Grid", name) { }
    }

    public partial class ViewFamilyType : ElementType
    {
        internal ViewFamilyType(Document document, string name, ViewFamily family) : base(document, null, "", name)
        {
            ViewFamily = family;
        }

        public ViewFamily ViewFamily { get; }
    }
}

namespace Autodesk.Revit.DB.Architecture
{
    public partial class StairsType : ElementType
    {
        internal StairsType(Document document, string name) : base(document, BuiltInCategory.OST_Stairs, "Cast-In-Place Stair", name) { }
    }

    public partial class RailingType : ElementType
    {
        internal RailingType(Document document, string name) : base(document, BuiltInCategory.OST_StairsRailing, "Railing", name) { }
    }
}
