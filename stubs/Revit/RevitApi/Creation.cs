// Stand-in for Revit's Autodesk.Revit.Creation.Document (not the real RevitAPI): the creation
// methods the add-in calls, each adding plain elements to the document.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.Creation
{
    public partial class Document
    {
        private readonly DB.Document document;
        internal Document(DB.Document document) { this.document = document; }

        public FootPrintRoof NewFootPrintRoof(CurveArray footPrint, Level level, RoofType roofType, out ModelCurveArray footPrintToModelCurvesMapping)
        {
            if (footPrint == null || footPrint.Size < 3) throw new Autodesk.Revit.Exceptions.ArgumentException("The footprint is not a closed loop.");
            if (level == null || roofType == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("level or roofType");
            // Only each curve's start point is kept, so arcs become straight edges, and the curves
            // are not checked to form one closed loop, which Revit requires of a footprint.
            var roof = document.Add(new FootPrintRoof(document, footPrint.Select(c => c.GetEndPoint(0)).ToList(), roofType.Id, level.Id));
            footPrintToModelCurvesMapping = new ModelCurveArray();
            foreach (var curve in footPrint)
            {
                var sketch = new ModelCurve(document, BuiltInCategory.OST_SketchLines, curve);
                sketch.Put("HostId", roof.Id);
                footPrintToModelCurvesMapping.Append(document.Add(sketch));
            }
            return roof;
        }

        public ModelCurveArray NewRoomBoundaryLines(SketchPlane sketchPlane, CurveArray curves, View view)
        {
            if (!(view is ViewPlan) || view.GenLevel == null) throw new Autodesk.Revit.Exceptions.ArgumentException("The view is not a plan view.");
            var lines = new ModelCurveArray();
            foreach (var curve in curves)
            {
                var line = new ModelCurve(document, BuiltInCategory.OST_RoomSeparationLines, curve);
                line.Put("LevelId", view.GenLevel.Id);
                line.Put("SketchPlaneId", sketchPlane.Id);
                lines.Append(document.Add(line));
            }
            return lines;
        }

        /// <summary>A room at the point; one outside every enclosure is placed with Revit's warning.</summary>
        public Room NewRoom(Level level, UV point)
        {
            if (level == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("level");
            int number = 1;
            var taken = new HashSet<string>(document.Elements.OfType<Room>().Select(r => r.Number));
            while (taken.Contains(number.ToString())) number++;
            var room = document.Add(new Room(document, level, new XYZ(point.U, point.V, level.ProjectElevation), number.ToString()));
            if (room.Loop() == null) Failures.Post(document, FailureSeverity.Warning, "Room is not in a properly enclosed region");
            return room;
        }

        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Element host, Level level, StructuralType structuralType)
        {
            if (!(host is Wall wall)) throw new Autodesk.Revit.Exceptions.ArgumentException("The host is not a wall.");
            var instance = Place(symbol, level, structuralType);
            instance.Put("Point", location);
            instance.Put("HostId", host.Id);
            // Windows get a fixed sill height and other hosted families none, rather than the
            // family's default sill height that Revit uses.
            instance.Put("p:Sill Height", instance.Is(BuiltInCategory.OST_Windows) ? 900 / 304.8 : 0.0);
            var along = wall.Curve.Project(location);
            if (along.Distance > wall.Width / 2 + 1e-6) throw new Autodesk.Revit.Exceptions.ArgumentException("The point is not on the host wall.");
            return document.Add(instance);
        }

        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Level level, StructuralType structuralType)
        {
            var instance = Place(symbol, level, structuralType);
            instance.Put("Point", location);
            if (instance.Is(BuiltInCategory.OST_Columns) || instance.Is(BuiltInCategory.OST_StructuralColumns))
            {
                var above = document.Elements.OfType<Level>().Where(l => l.ProjectElevation > level.ProjectElevation).OrderBy(l => l.ProjectElevation).FirstOrDefault();
                instance.Put("p:Top Level", (above ?? level).Id);
                instance.Put("p:Top Offset", above == null ? 10.0 : 0.0);
            }
            return document.Add(instance);
        }

        public FamilyInstance NewFamilyInstance(Curve curve, FamilySymbol symbol, Level level, StructuralType structuralType)
        {
            var instance = Place(symbol, level, structuralType);
            instance.Put("Curve", curve);
            instance.Put("p:Start Level Offset", 0.0);
            instance.Put("p:End Level Offset", 0.0);
            return document.Add(instance);
        }

        /// <summary>
        /// The structural type is ignored here, so no instance becomes structural as it can in
        /// Revit.
        /// </summary>
        private FamilyInstance Place(FamilySymbol symbol, Level level, StructuralType structuralType)
        {
            if (symbol == null || level == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("symbol or level");
            if (!symbol.IsActive) throw new Autodesk.Revit.Exceptions.ArgumentException("The symbol is not active.");
            var instance = new FamilyInstance(document, symbol);
            instance.Put("LevelId", level.Id);
            return instance;
        }

        public DetailCurve NewDetailCurve(View view, Curve geometryCurve)
        {
            if (view == null || !view.TakesDetail) throw new Autodesk.Revit.Exceptions.ArgumentException("The view takes no detail lines.");
            return document.Add(new DetailLine(document, geometryCurve, view));
        }
    }
}
