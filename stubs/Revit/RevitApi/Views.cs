// Stand-in for Revit's views (not the real RevitAPI): plans, 3D, drafting and schedule views with
// their crop and temporary isolation; no drawing.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class View : Element
    {
        private HashSet<ElementId> isolated;

        internal View(Document document, ViewType viewType, string name, ElementId typeId) : base(document, BuiltInCategory.OST_Views)
        {
            Put("ViewType", viewType);
            Put("Name", name);
            Put("TypeId", typeId ?? ElementId.InvalidElementId);
            Put("p:Crop View", 0);
            Put("p:Crop Region Visible", 0);
        }

        public ViewType ViewType => (ViewType)Get("ViewType");
        /// <summary>
        /// This is always false here. In Revit a view template gives true.
        /// </summary>
        public bool IsTemplate => false;
        public Level GenLevel => Document.GetElement(Get("GenLevelId") as ElementId) as Level;
        public override ElementId LevelId => ElementId.InvalidElementId;
        /// <summary>
        /// This is always the zero point here. Revit gives the view's own origin.
        /// </summary>
        public XYZ Origin => XYZ.Zero;
        public virtual XYZ RightDirection => XYZ.BasisX;
        public virtual XYZ UpDirection => XYZ.BasisY;
        public virtual bool CanBePrinted => true;
        public SketchPlane SketchPlane => Document.GetElement(Get("SketchPlaneId") as ElementId) as SketchPlane;

        public bool CropBoxActive
        {
            get => Get("p:Crop View") is 1;
            set => Put("p:Crop View", value ? 1 : 0);
        }

        /// <summary>Plans and drafting views take detail lines, text and regions.</summary>
        internal bool TakesDetail => ViewType == ViewType.FloorPlan || ViewType == ViewType.CeilingPlan
            || ViewType == ViewType.AreaPlan || ViewType == ViewType.EngineeringPlan || ViewType == ViewType.DraftingView;

        /// <summary>Height over width of an exported picture.</summary>
        internal double Aspect() => 0.75;

        internal override bool DependsOn(Element other) => other.Id == (Get("GenLevelId") as ElementId);
        internal override void Transform(Transform transform, double angle) => throw new Exceptions.ArgumentException("A view cannot be moved.");

        // Temporary hide/isolate is a state of the window, not of the model.
        public void IsolateElementsTemporary(ICollection<ElementId> elementIds)
        {
            if (elementIds == null || elementIds.Count == 0) throw new Exceptions.ArgumentException("elementIds is empty.");
            isolated = new HashSet<ElementId>(elementIds);
        }

        public bool IsInTemporaryViewMode(TemporaryViewMode mode) => mode == TemporaryViewMode.TemporaryHideIsolate && isolated != null;

        public void DisableTemporaryViewMode(TemporaryViewMode mode)
        {
            if (mode == TemporaryViewMode.TemporaryHideIsolate) isolated = null;
        }

        internal override IEnumerable<ParameterSpec> Specs() => base.Specs().Concat(Own);
        private static readonly ParameterSpec[] Own =
        {
            new ParameterSpec(BuiltInParameter.VIEWER_CROP_REGION, "Crop View", StorageType.Integer, SpecTypeId.Boolean.YesNo),
            new ParameterSpec(BuiltInParameter.VIEWER_CROP_REGION_VISIBLE, "Crop Region Visible", StorageType.Integer, SpecTypeId.Boolean.YesNo),
        };
    }

    public partial class ViewPlan : View
    {
        internal ViewPlan(Document document, ViewType viewType, Level level, ElementId typeId) : base(document, viewType, level.Name, typeId)
        {
            Put("GenLevelId", level.Id);
        }

        public static ViewPlan Create(Document document, ElementId viewFamilyTypeId, ElementId levelId)
        {
            var type = document.GetElement(viewFamilyTypeId) as ViewFamilyType;
            if (type == null || (type.ViewFamily != ViewFamily.FloorPlan && type.ViewFamily != ViewFamily.CeilingPlan))
                throw new Exceptions.ArgumentException("viewFamilyTypeId is not a plan view type.");
            var level = document.GetElement(levelId) as Level ?? throw new Exceptions.ArgumentException("levelId is not a level.");
            var kind = type.ViewFamily == ViewFamily.FloorPlan ? ViewType.FloorPlan : ViewType.CeilingPlan;
            return document.Add(new ViewPlan(document, kind, level, viewFamilyTypeId));
        }
    }

    public partial class View3D : View
    {
        internal View3D(Document document, string name, ElementId typeId) : base(document, ViewType.ThreeD, name, typeId) { }
        /// <summary>
        /// This is always false here, even for a 3D view that Revit would report as perspective.
        /// </summary>
        public bool IsPerspective => false;
        public override XYZ RightDirection => new XYZ(Math.Sqrt(0.5), Math.Sqrt(0.5), 0);
        public override XYZ UpDirection => new XYZ(-0.4082482904638631, 0.4082482904638631, 0.8164965809277261);
    }

    public partial class ViewDrafting : View
    {
        internal ViewDrafting(Document document, string name, ElementId typeId) : base(document, ViewType.DraftingView, name, typeId) { }
    }

    public partial class ViewSchedule : View
    {
        private ViewSchedule(Document document, string name) : base(document, ViewType.Schedule, name, null) { }

        public static ViewSchedule CreateSchedule(Document document, ElementId categoryId)
        {
            var category = Category.Of((BuiltInCategory)(int)categoryId.Value);
            return document.Add(new ViewSchedule(document, category.Name + " Schedule"));
        }

        /// <summary>A schedule is a table, not a picture: it is not printed as an image here.</summary>
        public override bool CanBePrinted => false;
    }
}
