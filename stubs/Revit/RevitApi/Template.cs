// Stand-in for Revit's default architectural template (not Revit's own): two levels with their
// plans, a ceiling plan, "{3D}", a drafting view, and one or more types of each kind with
// Revit's defaults set.
using System.Collections.Generic;
using Autodesk.Revit.DB.Architecture;

namespace Autodesk.Revit.DB
{
    internal static partial class Template
    {
        private static double Mm(double millimetres) => millimetres / 304.8;

        internal static void Fill(Document d)
        {
            // Materials and types here are built with constructors and handed to d.Add, a route
            // that exists only in this stub. In Revit, a material comes from
            // Material.Create(document, name), which returns an ElementId, and a new wall, floor
            // or other type is made by calling Duplicate(name) on an existing ElementType.
            var concrete = d.Add(new Material(d, "Concrete, Cast-in-Place gray"));
            var board = d.Add(new Material(d, "Gypsum Wall Board"));
            var studs = d.Add(new Material(d, "Metal Stud Layer"));
            var brick = d.Add(new Material(d, "Brick, Common"));
            var tile = d.Add(new Material(d, "Acoustic Ceiling Tile 600 x 600mm"));
            var membrane = d.Add(new Material(d, "Roofing, EPDM Membrane"));
            var wood = d.Add(new Material(d, "Door - Frame/Mullion"));
            var glass = d.Add(new Material(d, "Glass"));

            CompoundStructure Layers(params (double Mm, MaterialFunctionAssignment Function, Material Material)[] layers)
            {
                var list = new List<CompoundStructureLayer>();
                foreach (var l in layers) list.Add(new CompoundStructureLayer(Mm(l.Mm), l.Function, l.Material.Id));
                return CompoundStructure.CreateSimpleCompoundStructure(list);
            }

            var generic = d.Add(new WallType(d, "Generic - 200mm", WallKind.Basic, Layers((200, MaterialFunctionAssignment.Structure, concrete))));
            d.Add(new WallType(d, "Interior - 138mm Partition (1-hr)", WallKind.Basic, Layers(
                (12.5, MaterialFunctionAssignment.Finish2, board), (113, MaterialFunctionAssignment.Structure, studs), (12.5, MaterialFunctionAssignment.Finish2, board))));
            d.Add(new WallType(d, "Exterior - Brick on Mtl. Stud", WallKind.Basic, Layers(
                (90, MaterialFunctionAssignment.Finish1, brick), (50, MaterialFunctionAssignment.Insulation, studs), (152, MaterialFunctionAssignment.Structure, studs), (12.5, MaterialFunctionAssignment.Finish2, board))));
            var floor = d.Add(new FloorType(d, "Generic 150mm", Layers((150, MaterialFunctionAssignment.Structure, concrete)), false));
            d.Add(new FloorType(d, "Foundation Slab 300mm", Layers((300, MaterialFunctionAssignment.Structure, concrete)), true));
            var ceiling = d.Add(new CeilingType(d, "600 x 600mm Grid", Layers((20, MaterialFunctionAssignment.Finish2, tile))));
            var roof = d.Add(new RoofType(d, "Generic - 400mm", Layers((5, MaterialFunctionAssignment.Membrane, membrane), (395, MaterialFunctionAssignment.Structure, concrete))));

            FamilySymbol Symbol(BuiltInCategory category, string family, FamilyPlacementType placement, string name, double width, double height, Material material)
            {
                var f = d.Add(new Family(d, category, family, placement));
                return d.Add(new FamilySymbol(d, f, name, Mm(width), Mm(height), material?.Id ?? ElementId.InvalidElementId));
            }

            var door = Symbol(BuiltInCategory.OST_Doors, "Single-Flush", FamilyPlacementType.OneLevelBasedHosted, "0915 x 2134mm", 915, 2134, wood);
            var window = Symbol(BuiltInCategory.OST_Windows, "Fixed", FamilyPlacementType.OneLevelBasedHosted, "0915 x 1220mm", 915, 1220, glass);
            var column = Symbol(BuiltInCategory.OST_Columns, "Rectangular Column", FamilyPlacementType.OneLevelBased, "610 x 610mm", 0, 0, concrete);
            var structural = Symbol(BuiltInCategory.OST_StructuralColumns, "Concrete-Rectangular-Column", FamilyPlacementType.OneLevelBased, "300 x 450mm", 0, 0, concrete);
            var beam = Symbol(BuiltInCategory.OST_StructuralFraming, "Concrete-Rectangular Beam", FamilyPlacementType.CurveDrivenStructural, "300 x 600mm", 0, 0, concrete);
            var desk = Symbol(BuiltInCategory.OST_Furniture, "Desk", FamilyPlacementType.OneLevelBased, "1525 x 762mm", 0, 0, wood);

            var stairs = d.Add(new StairsType(d, "190mm max riser 250mm going"));
            var railing = d.Add(new RailingType(d, "900mm"));
            var text = d.Add(new TextNoteType(d, "2.5mm Arial"));
            d.Add(new TextNoteType(d, "5mm Arial"));
            var dimension = d.Add(new DimensionType(d, "Diagonal - 2.5mm Arial"));
            var solid = d.Add(new FilledRegionType(d, "Solid Black"));
            d.Add(new FilledRegionType(d, "Diagonal Crosshatch"));
            var levelHead = d.Add(new LevelType(d, "Circle Head"));
            var grid = d.Add(new GridType(d, "6.5mm Bubble"));

            var plans = d.Add(new ViewFamilyType(d, "Floor Plan", ViewFamily.FloorPlan));
            var ceilings = d.Add(new ViewFamilyType(d, "Ceiling Plan", ViewFamily.CeilingPlan));
            var threeD = d.Add(new ViewFamilyType(d, "3D View", ViewFamily.ThreeDimensional));
            var drafting = d.Add(new ViewFamilyType(d, "Drafting View", ViewFamily.Drafting));

            var level1 = Level.Create(d, 0);
            var level2 = Level.Create(d, Mm(3000));
            ViewPlan.Create(d, plans.Id, level1.Id);
            ViewPlan.Create(d, plans.Id, level2.Id);
            ViewPlan.Create(d, ceilings.Id, level1.Id);
            d.Add(new View3D(d, "{3D}", threeD.Id));
            d.Add(new ViewDrafting(d, "Drafting 1", drafting.Id));

            d.SetDefaultElementTypeId(ElementTypeGroup.WallType, generic.Id);
            d.SetDefaultElementTypeId(ElementTypeGroup.FloorType, floor.Id);
            d.SetDefaultElementTypeId(ElementTypeGroup.CeilingType, ceiling.Id);
            d.SetDefaultElementTypeId(ElementTypeGroup.RoofType, roof.Id);
            d.SetDefaultElementTypeId(ElementTypeGroup.StairsType, stairs.Id);
            d.SetDefaultElementTypeId(ElementTypeGroup.StairsRailingType, railing.Id);
            d.SetDefaultElementTypeId(ElementTypeGroup.TextNoteType, text.Id);
            d.SetDefaultElementTypeId(ElementTypeGroup.LinearDimensionType, dimension.Id);
            d.SetDefaultElementTypeId(ElementTypeGroup.FilledRegionType, solid.Id);
            d.SetDefaultElementTypeId(ElementTypeGroup.LevelType, levelHead.Id);
            d.SetDefaultElementTypeId(ElementTypeGroup.GridType, grid.Id);
            d.SetDefaultElementTypeId(ElementTypeGroup.ViewTypeFloorPlan, plans.Id);
            d.SetDefaultElementTypeId(ElementTypeGroup.ViewTypeCeilingPlan, ceilings.Id);
            d.SetDefaultElementTypeId(ElementTypeGroup.ViewType3D, threeD.Id);
            d.SetDefaultElementTypeId(ElementTypeGroup.ViewTypeDrafting, drafting.Id);
            foreach (var symbol in new[] { door, window, column, structural, beam, desk })
                d.SetDefaultFamilyTypeId(symbol.Category.Id, symbol.Id);
        }
    }
}
