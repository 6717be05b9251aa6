// Stand-in for Revit's rooms and stairs (not the real RevitAPI): a room is bounded by the wall
// location lines and room separation lines of its level that enclose its point.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class SpatialElementBoundaryOptions { }

    public partial class BoundarySegment
    {
        private readonly Curve curve;
        internal BoundarySegment(Curve curve, ElementId elementId) { this.curve = curve; ElementId = elementId; }
        public Curve GetCurve() => curve;
        public ElementId ElementId { get; }
    }

    public partial class SpatialElement : Element
    {
        internal SpatialElement(Document document, BuiltInCategory category) : base(document, category) { }
        public Level Level => Document.GetElement(LevelId) as Level;

        public string Number
        {
            get => get_Parameter(BuiltInParameter.ROOM_NUMBER)?.AsString();
            set => Put("p:Number", value);
        }
    }
}

namespace Autodesk.Revit.DB.Architecture
{
    public partial class Room : SpatialElement
    {
        internal Room(Document document, Level level, XYZ point, string number) : base(document, BuiltInCategory.OST_Rooms)
        {
            Put("LevelId", level.Id);
            Put("Point", point);
            Put("p:Number", number);
            Put("p:Name", "Room");
            Put("p:Limit Offset", 2438.4 / 304.8);
        }

        public override string Name { get => get_Parameter(BuiltInParameter.ROOM_NAME).AsString(); set => Put("p:Name", value); }
        public override Location Location => new LocationPoint(this);
        internal XYZ Point => (XYZ)Get("Point");
        internal double Limit => (double)Get("p:Limit Offset");

        /// <summary>The smallest loop of the level's bounding lines around the room's point, or none.</summary>
        internal List<(XYZ A, XYZ B, ElementId By)> Loop() => Enclosure.Around(Document, LevelId, Point);

        public double Area => Loop() is { } loop ? Math.Abs(Shapes.SignedArea(loop.Select(s => s.A).ToList())) : 0;
        public double Perimeter => Loop()?.Sum(s => s.A.DistanceTo(s.B)) ?? 0;
        /// <summary>
        /// Volume is always area times the unbounded height in this stub, with no upper level,
        /// ceiling or volume-computation setting taken into account as Revit does.
        /// </summary>
        public double Volume => Area * Limit;

        /// <summary>
        /// The options are ignored: the result holds at most one loop, on the wall location lines,
        /// with no inner loops, where Revit's default options measure to wall finish faces and also
        /// return loops around islands such as columns.
        /// </summary>
        public IList<IList<BoundarySegment>> GetBoundarySegments(SpatialElementBoundaryOptions options)
        {
            var loop = Loop();
            var result = new List<IList<BoundarySegment>>();
            if (loop == null) return result;
            double z = Level?.ProjectElevation ?? 0;
            result.Add(loop.Select(s => new BoundarySegment(Line.CreateBound(new XYZ(s.A.X, s.A.Y, z), new XYZ(s.B.X, s.B.Y, z)), s.By)).ToList());
            return result;
        }

        internal override BoundingBoxXYZ Box()
        {
            double z = Level?.ProjectElevation ?? 0;
            var loop = Loop();
            return Shapes.Box(loop == null ? new List<XYZ> { Point } : loop.Select(s => s.A), z, z + Limit);
        }

        internal override void Transform(Transform transform, double angle) => Put("Point", transform.OfPoint(Point));

        internal override IEnumerable<ParameterSpec> Specs() => base.Specs().Concat(Own);
        private static readonly ParameterSpec[] Own =
        {
            Comments,
            ParameterSpec.Text(BuiltInParameter.ROOM_NAME, "Name"),
            ParameterSpec.Text(BuiltInParameter.ROOM_NUMBER, "Number"),
            ParameterSpec.Text(BuiltInParameter.ROOM_DEPARTMENT, "Department"),
            ParameterSpec.Text(BuiltInParameter.ROOM_OCCUPANCY, "Occupancy"),
            new ParameterSpec(BuiltInParameter.ROOM_AREA, "Area", StorageType.Double, SpecTypeId.Area, e => ((Room)e).Area),
            ParameterSpec.Length(BuiltInParameter.ROOM_PERIMETER, "Perimeter", e => ((Room)e).Perimeter),
            new ParameterSpec(BuiltInParameter.ROOM_VOLUME, "Volume", StorageType.Double, SpecTypeId.Volume, e => ((Room)e).Volume),
            ParameterSpec.Length(BuiltInParameter.ROOM_HEIGHT, "Unbounded Height", e => ((Room)e).Limit),
        };
    }

    /// <summary>Faces of the plan graph that a level's walls and room separation lines make.</summary>
    internal static partial class Enclosure
    {
        internal static List<(XYZ A, XYZ B, ElementId By)> Around(Document document, ElementId levelId, XYZ point)
        {
            var segments = new List<(XYZ A, XYZ B, ElementId By)>();
            foreach (var element in document.Elements)
            {
                // Only elements whose own level is the room's level count here, and every wall
                // bounds whatever its Room Bounding parameter, unlike Revit, which also takes
                // walls reaching up from lower levels and skips non-bounding ones.
                if (element.LevelId != levelId) continue;
                // A wall or separation line counts only as the straight chord between its end
                // points, so a curved wall bounds the room with a straight edge, unlike Revit.
                if (element is Wall wall) segments.Add((Shapes.Flat(wall.Curve.GetEndPoint(0)), Shapes.Flat(wall.Curve.GetEndPoint(1)), wall.Id));
                else if (element is ModelCurve line && line.Category?.BuiltInCategory == BuiltInCategory.OST_RoomSeparationLines)
                    segments.Add((Shapes.Flat(line.GeometryCurve.GetEndPoint(0)), Shapes.Flat(line.GeometryCurve.GetEndPoint(1)), line.Id));
            }
            segments = Split(segments);

            // Half-edges out of each node, sorted by angle.
            var nodes = new Dictionary<(long, long), List<(XYZ From, XYZ To, ElementId By)>>();
            foreach (var s in segments)
            {
                Out(nodes, s.A).Add((s.A, s.B, s.By));
                Out(nodes, s.B).Add((s.B, s.A, s.By));
            }
            foreach (var list in nodes.Values) list.Sort((p, q) => Angle(p).CompareTo(Angle(q)));

            List<(XYZ A, XYZ B, ElementId By)> best = null;
            double bestArea = double.MaxValue;
            var used = new HashSet<(long, long, long, long)>();
            foreach (var start in nodes.Values.SelectMany(l => l))
            {
                if (!used.Add(EdgeKey(start))) continue;
                var face = new List<(XYZ A, XYZ B, ElementId By)> { (start.From, start.To, start.By) };
                var edge = start;
                for (int guard = 0; guard < 10000; guard++)
                {
                    // Leave each node by the edge just clockwise of the way back, keeping the face on the left.
                    var around = nodes[Key(edge.To)];
                    int back = around.FindIndex(h => Key(h.To) == Key(edge.From));
                    edge = around[(back - 1 + around.Count) % around.Count];
                    if (EdgeKey(edge) == EdgeKey(start)) break;
                    used.Add(EdgeKey(edge));
                    face.Add((edge.From, edge.To, edge.By));
                }
                var corners = face.Select(f => f.A).ToList();
                double area = Shapes.SignedArea(corners);
                if (area > 1e-9 && area < bestArea && Shapes.Inside(corners, point.X, point.Y))
                {
                    best = face;
                    bestArea = area;
                }
            }
            return best;
        }

        // Segments are cut where another one ends on them, so T-junctions join.
        private static List<(XYZ A, XYZ B, ElementId By)> Split(List<(XYZ A, XYZ B, ElementId By)> segments)
        {
            var ends = segments.SelectMany(s => new[] { s.A, s.B }).ToList();
            var result = new List<(XYZ, XYZ, ElementId)>();
            foreach (var s in segments)
            {
                var along = s.B - s.A;
                double length = along.GetLength();
                if (length < 1e-9) continue;
                var cuts = ends.Select(p => (p, t: (p - s.A).DotProduct(along) / (length * length)))
                    .Where(c => c.t > 1e-9 && c.t < 1 - 1e-9 && (s.A + along * c.t).DistanceTo(c.p) < 1e-6)
                    .OrderBy(c => c.t).Select(c => c.p).ToList();
                var points = new List<XYZ> { s.A };
                points.AddRange(cuts);
                points.Add(s.B);
                for (int i = 0; i + 1 < points.Count; i++)
                    if (Key(points[i]) != Key(points[i + 1])) result.Add((points[i], points[i + 1], s.By));
            }
            return result;
        }

        private static (long, long) Key(XYZ p) => ((long)Math.Round(p.X * 1e5), (long)Math.Round(p.Y * 1e5));
        private static (long, long, long, long) EdgeKey((XYZ From, XYZ To, ElementId By) h) { var a = Key(h.From); var b = Key(h.To); return (a.Item1, a.Item2, b.Item1, b.Item2); }
        private static double Angle((XYZ From, XYZ To, ElementId By) h) => Math.Atan2(h.To.Y - h.From.Y, h.To.X - h.From.X);

        private static List<(XYZ, XYZ, ElementId)> Out(Dictionary<(long, long), List<(XYZ, XYZ, ElementId)>> nodes, XYZ p)
        {
            if (!nodes.TryGetValue(Key(p), out var list)) nodes[Key(p)] = list = new List<(XYZ, XYZ, ElementId)>();
            return list;
        }
    }

    public partial class Stairs : Element
    {
        internal Stairs(Document document, ElementId typeId, ElementId baseLevelId, ElementId topLevelId) : base(document, BuiltInCategory.OST_Stairs)
        {
            Put("TypeId", typeId);
            Put("LevelId", baseLevelId);
            Put("p:Top Level", topLevelId);
            Put("p:Desired Stair Height", 0.0);
        }

        public ICollection<ElementId> GetAssociatedRailings() => Document.Elements.OfType<Railing>().Where(r => r.HostId == Id).Select(r => r.Id).ToList();
        public ICollection<ElementId> GetStairsRuns() => Document.Elements.OfType<StairsRun>().Where(r => r.Get("HostId") as ElementId == Id).Select(r => r.Id).ToList();
        internal ElementId TopId => Get("p:Top Level") as ElementId ?? ElementId.InvalidElementId;
        public double Height => Document.GetElement(TopId) is Level top ? top.ProjectElevation - Shapes.Elevation(Document, LevelId) : (double)Get("p:Desired Stair Height");

        internal override BoundingBoxXYZ Box()
        {
            var boxes = GetStairsRuns().Select(Document.GetElement).Select(r => r.get_BoundingBox(null)).Where(b => b != null).ToList();
            double z = Shapes.Elevation(Document, LevelId);
            return boxes.Count == 0 ? null : Shapes.Box(boxes.SelectMany(b => new[] { b.Min, b.Max }), z, z + Height);
        }

        // Its runs are hosted in it and move with it.
        internal override void Transform(Transform transform, double angle) { }

        internal override IEnumerable<ParameterSpec> Specs() => base.Specs().Concat(Own);
        private static readonly ParameterSpec[] Own =
        {
            Mark, Comments,
            ParameterSpec.Id(BuiltInParameter.STAIRS_BASE_LEVEL_PARAM, "Base Level", e => e.LevelId),
            ParameterSpec.Id(BuiltInParameter.STAIRS_TOP_LEVEL_PARAM, "Top Level", null,
                (e, v) => { if ((ElementId)v != ElementId.InvalidElementId && !(e.Document.GetElement((ElementId)v) is Level)) return false;
                    e.Put("p:Desired Stair Height", ((Stairs)e).Height); e.Put("p:Top Level", v); return true; }),
            ParameterSpec.Length(BuiltInParameter.STAIRS_STAIRS_HEIGHT, "Desired Stair Height", e => ((Stairs)e).Height,
                (e, v) => { e.Put("p:Desired Stair Height", v); return (double)v > 0; }, e => ((Stairs)e).TopId != ElementId.InvalidElementId),
        };
    }

    public partial class StairsRun : Element
    {
        private StairsRun(Document document) : base(document, BuiltInCategory.OST_StairsRuns) { }

        /// <summary>
        /// The justification argument is ignored in this stub, so the path always serves as the
        /// run's centre line.
        /// </summary>
        public static StairsRun CreateStraightRun(Document document, ElementId stairsId, Line locationPath, StairsRunJustification justification)
        {
            if (!(document.GetElement(stairsId) is Stairs)) throw new Exceptions.ArgumentException("stairsId is not a stair.");
            if (!StairsEditScope.Editing(document, stairsId)) throw new Exceptions.InvalidOperationException("The stair is not in an edit scope.");
            var run = new StairsRun(document);
            run.Put("HostId", stairsId);
            run.Put("Curve", locationPath);
            run.Put("Width", 1000 / 304.8);
            return document.Add(run);
        }

        public double ActualRunWidth { get => (double)Get("Width"); set { if (value <= 0) throw new Exceptions.ArgumentException("The width must be positive."); Put("Width", value); } }
        internal Curve Path => (Curve)Get("Curve");
        public override ElementId LevelId => Document.GetElement(Get("HostId") as ElementId)?.LevelId ?? ElementId.InvalidElementId;
        internal override bool DependsOn(Element other) => other.Id == (Get("HostId") as ElementId);

        /// <summary>
        /// The box is flat at the path's start height, unlike a real run, whose extent rises with
        /// its treads.
        /// </summary>
        internal override BoundingBoxXYZ Box()
        {
            var a = Path.GetEndPoint(0);
            var b = Path.GetEndPoint(1);
            var side = (b - a).Normalize().CrossProduct(XYZ.BasisZ) * (ActualRunWidth / 2);
            return Shapes.Box(new[] { a + side, a - side, b + side, b - side }, a.Z, a.Z);
        }

        internal override void Transform(Transform transform, double angle) => Put("Curve", Path.CreateTransformed(transform));
    }

    public partial class Railing : Element
    {
        internal Railing(Document document, ElementId typeId, ElementId stairsId) : base(document, BuiltInCategory.OST_StairsRailing)
        {
            Put("TypeId", typeId);
            Put("HostId", stairsId);
        }

        public ElementId HostId => Get("HostId") as ElementId ?? ElementId.InvalidElementId;
        public override ElementId LevelId => Document.GetElement(HostId)?.LevelId ?? ElementId.InvalidElementId;
        internal override bool DependsOn(Element other) => other.Id == HostId;
        /// <summary>
        /// A railing reports its stair's box in this stub, not a box of its own geometry as in
        /// Revit.
        /// </summary>
        internal override BoundingBoxXYZ Box() => Document.GetElement(HostId)?.get_BoundingBox(null);
        internal override void Transform(Transform transform, double angle) { }
    }

    /// <summary>An edit of one new stair; its commit adds the stair's railings.</summary>
    public partial class StairsEditScope : IDisposable
    {
        private static readonly List<StairsEditScope> Open = new List<StairsEditScope>();
        private readonly Document document;
        private ElementId stairsId;
        private int mark;

        /// <summary>
        /// The transaction name is ignored in this stub, where Revit shows it in the undo list.
        /// </summary>
        public StairsEditScope(Document document, string transactionName) { this.document = document; }
        public bool IsActive { get; private set; }

        internal static bool Editing(Document document, ElementId stairsId)
        {
            lock (Open) return Open.Any(s => s.document == document && s.stairsId == stairsId);
        }

        public ElementId Start(ElementId baseLevelId, ElementId topLevelId)
        {
            if (IsActive) throw new Exceptions.InvalidOperationException("The scope is already active.");
            if (!(document.GetElement(baseLevelId) is Level bottom) || !(document.GetElement(topLevelId) is Level top) || top.ProjectElevation <= bottom.ProjectElevation)
                throw new Exceptions.ArgumentException("The stair needs a base level below its top level.");
            var typeId = document.GetDefaultElementTypeId(ElementTypeGroup.StairsType);
            if (typeId == ElementId.InvalidElementId) throw new Exceptions.InvalidOperationException("The project has no stairs type.");
            mark = document.Mark;
            document.OpenTransactions++;
            IsActive = true;
            stairsId = document.Add(new Stairs(document, typeId, baseLevelId, topLevelId)).Id;
            lock (Open) Open.Add(this);
            return stairsId;
        }

        public TransactionStatus Commit(IFailuresPreprocessor preprocessor)
        {
            if (!IsActive) throw new Exceptions.InvalidOperationException("The scope is not active.");
            var stairs = document.GetElement(stairsId) as Stairs;
            if (stairs != null && stairs.GetStairsRuns().Count == 0)
                Failures.Post(document, FailureSeverity.Error, "A stair needs at least one run.");
            var railing = document.GetDefaultElementTypeId(ElementTypeGroup.StairsRailingType);
            if (stairs != null && railing != ElementId.InvalidElementId && stairs.GetAssociatedRailings().Count == 0)
            {
                document.Add(new Railing(document, railing, stairsId));
                document.Add(new Railing(document, railing, stairsId));
            }
            bool keep = Failures.Settle(document, preprocessor);
            document.Failures.Clear();
            if (!keep) document.UndoTo(mark);
            End();
            return keep ? TransactionStatus.Committed : TransactionStatus.RolledBack;
        }

        public TransactionStatus Cancel()
        {
            if (!IsActive) throw new Exceptions.InvalidOperationException("The scope is not active.");
            document.UndoTo(mark);
            End();
            return TransactionStatus.RolledBack;
        }

        private void End()
        {
            document.OpenTransactions--;
            IsActive = false;
            lock (Open) Open.Remove(this);
        }

        public void Dispose()
        {
            if (IsActive) Cancel();
        }
    }
}
