// Stand-in for AutoCAD's entities in Autodesk.AutoCAD.DatabaseServices (not the real AutoCAD API):
// plain state, with lengths, areas and extents from simple formulas.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using AcException = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial struct Extents3d
    {
        public Extents3d(Point3d min, Point3d max) { MinPoint = min; MaxPoint = max; }
        public Point3d MinPoint { get; private set; }
        public Point3d MaxPoint { get; private set; }

        internal static Extents3d? Of(IEnumerable<Point3d> points)
        {
            Extents3d? result = null;
            foreach (Point3d p in points)
                result = result == null ? new Extents3d(p, p) : new Extents3d(
                    new Point3d(Math.Min(result.Value.MinPoint.X, p.X), Math.Min(result.Value.MinPoint.Y, p.Y), Math.Min(result.Value.MinPoint.Z, p.Z)),
                    new Point3d(Math.Max(result.Value.MaxPoint.X, p.X), Math.Max(result.Value.MaxPoint.Y, p.Y), Math.Max(result.Value.MaxPoint.Z, p.Z)));
            return result;
        }

        internal IEnumerable<Point3d> Corners() => new[] { MinPoint, MaxPoint };
    }

    public abstract partial class Entity : DBObject
    {
        private string layer = "0";
        private string linetype = "ByLayer";

        public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByLayer, 256);
        /// <summary>
        /// Any value, including 256 and 0, gives a ByAci colour here. AutoCAD turns 256 into
        /// ByLayer and 0 into ByBlock.
        /// </summary>
        public int ColorIndex { get => Color.ColorIndex; set => Color = Color.FromColorIndex(ColorMethod.ByAci, (short)value); }

        public string Layer
        {
            get => layer;
            set { layer = Record(Tables?.LayerTableId, value)?.Name ?? throw new AcException(ErrorStatus.KeyNotFound, "no layer '" + value + "'"); }
        }

        public ObjectId LayerId
        {
            get => Record(Tables?.LayerTableId, layer)?.ObjectId ?? ObjectId.Null;
            set => layer = ((SymbolTableRecord)value.Target).Name;
        }

        public string Linetype
        {
            get => linetype;
            set { linetype = Record(Tables?.LinetypeTableId, value)?.Name ?? throw new AcException(ErrorStatus.KeyNotFound, "no linetype '" + value + "'"); }
        }

        public ObjectId LinetypeId
        {
            get => Record(Tables?.LinetypeTableId, linetype)?.ObjectId ?? ObjectId.Null;
            set => linetype = ((SymbolTableRecord)value.Target).Name;
        }

        public string BlockName => (OwnerId.Target as BlockTableRecord)?.Name;

        /// <summary>A new entity looks its names up in the working database until it has its own.</summary>
        private Database Tables => Database ?? HostApplicationServices.WorkingDatabase;

        private static SymbolTableRecord Record(ObjectId? table, string name)
        {
            if (table == null) return null;
            foreach (ObjectId id in (SymbolTable)table.Value.Target)
                if (!id.IsErased && string.Equals(((SymbolTableRecord)id.Target).Name, name, StringComparison.OrdinalIgnoreCase))
                    return (SymbolTableRecord)id.Target;
            return null;
        }

        public void SetDatabaseDefaults(Database database)
        {
            if (database?.Clayer.Target is LayerTableRecord current) layer = current.Name;
        }

        /// <summary>The points whose box is the entity's extents.</summary>
        internal virtual IEnumerable<Point3d> Outline() => Enumerable.Empty<Point3d>();

        /// <summary>
        /// With no outline points this is null, which is what Solid, Wipeout, Region, Xline, Ray
        /// and RadialDimensionLarge always give here. AutoCAD computes real extents for solids,
        /// wipeouts, regions and dimensions.
        /// </summary>
        public Extents3d? Bounds => Extents3d.Of(Outline());

        /// <summary>
        /// Every entity class that doesn't override this throws here, among them Ellipse, Spline,
        /// Xline, Ray, Leader, the vertex polylines, RotatedDimension and Viewport. AutoCAD
        /// transforms all of these.
        /// </summary>
        public virtual void TransformBy(Matrix3d transform) =>
            throw new AcException(ErrorStatus.NotApplicable, GetRXClass().Name + " cannot be transformed");

        public virtual Entity GetTransformedCopy(Matrix3d transform)
        {
            Entity copy = (Entity)Clone();
            copy.TransformBy(transform);
            return copy;
        }
    }

    // ---- curves -------------------------------------------------------------

    public abstract partial class Curve : Entity
    {
        public bool Closed => IsClosedCurve;
        internal virtual bool IsClosedCurve => false;
        public virtual Point3d StartPoint { get; set; }
        public virtual Point3d EndPoint { get; set; }
        public virtual double StartParam => 0;
        public virtual double EndParam => 1;
        public virtual double Area => 0;
        public virtual double GetDistanceAtParameter(double param) => 0;
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
    }

    public sealed partial class Line : Curve
    {
        public double Length => StartPoint.DistanceTo(EndPoint);
        public override double EndParam => Length;
        public override double GetDistanceAtParameter(double param) => param;
        internal override IEnumerable<Point3d> Outline() => new[] { StartPoint, EndPoint };
        public override void TransformBy(Matrix3d t) { StartPoint = StartPoint.TransformBy(t); EndPoint = EndPoint.TransformBy(t); }
    }

    /// <summary>A lightweight polyline: vertices with bulges in the XY plane at an elevation.</summary>
    public sealed partial class Polyline : Curve
    {
        internal List<(Point2d Point, double Bulge, double StartWidth, double EndWidth)> vertices =
            new List<(Point2d Point, double Bulge, double StartWidth, double EndWidth)>();
        private bool closed;

        public int NumberOfVertices => vertices.Count;
        public double Elevation { get; set; }
        public new bool Closed { get => closed; set => closed = value; }
        internal override bool IsClosedCurve => closed;

        public void AddVertexAt(int index, Point2d point, double bulge, double startWidth, double endWidth) =>
            vertices.Insert(index, (point, bulge, startWidth, endWidth));

        public Point2d GetPoint2dAt(int index) => vertices[Check(index)].Point;
        public Point3d GetPoint3dAt(int index) { Point2d p = GetPoint2dAt(index); return new Point3d(p.X, p.Y, Elevation); }
        public double GetBulgeAt(int index) => vertices[Check(index)].Bulge;
        public void SetPointAt(int index, Point2d point) { var v = vertices[Check(index)]; vertices[index] = (point, v.Bulge, v.StartWidth, v.EndWidth); }

        private int Check(int index) =>
            index >= 0 && index < vertices.Count ? index : throw new AcException(ErrorStatus.InvalidIndex, "no vertex " + index);

        public override Point3d StartPoint { get => vertices.Count == 0 ? default : GetPoint3dAt(0); set => SetPointAt(0, value.Convert2d()); }
        public override Point3d EndPoint
        {
            get => vertices.Count == 0 ? default : closed ? GetPoint3dAt(0) : GetPoint3dAt(vertices.Count - 1);
            set => SetPointAt(closed ? 0 : vertices.Count - 1, value.Convert2d());
        }

        private int Segments => vertices.Count < 2 ? 0 : closed ? vertices.Count : vertices.Count - 1;
        public override double EndParam => Segments;
        public double Length => GetDistanceAtParameter(EndParam);

        /// <summary>Full segments up to the parameter's whole part, then that part of the next.</summary>
        public override double GetDistanceAtParameter(double param)
        {
            double distance = 0;
            for (int i = 0; i < Segments && i < param; i++)
                distance += SegmentLength(i) * Math.Min(1, param - i);
            return distance;
        }

        private double SegmentLength(int i)
        {
            Point2d a = vertices[i].Point, b = vertices[(i + 1) % vertices.Count].Point;
            double chord = a.GetDistanceTo(b), bulge = vertices[i].Bulge;
            if (bulge == 0 || chord == 0) return chord;
            double angle = 4 * Math.Atan(Math.Abs(bulge));
            return angle * chord / (2 * Math.Sin(angle / 2));
        }

        /// <summary>The shoelace area of the vertices plus the circular segments of the bulges.</summary>
        public override double Area
        {
            get
            {
                if (vertices.Count < 3 && vertices.All(v => v.Bulge == 0)) return 0;
                double twice = 0, arcs = 0;
                for (int i = 0; i < vertices.Count; i++)
                {
                    Point2d a = vertices[i].Point, b = vertices[(i + 1) % vertices.Count].Point;
                    twice += a.X * b.Y - b.X * a.Y;
                    double bulge = vertices[i].Bulge, chord = a.GetDistanceTo(b);
                    if (bulge == 0 || chord == 0 || !closed && i == vertices.Count - 1) continue;
                    double angle = 4 * Math.Atan(Math.Abs(bulge)), radius = chord / (2 * Math.Sin(angle / 2));
                    arcs += Math.Sign(bulge) * radius * radius * (angle - Math.Sin(angle)) / 2;
                }
                return Math.Abs(twice / 2 + arcs);
            }
        }

        internal override IEnumerable<Point3d> Outline() => Enumerable.Range(0, vertices.Count).Select(GetPoint3dAt);

        /// <summary>
        /// Widths, bulges and the normal are left as they were, so a scale keeps the old widths and
        /// a mirror leaves arcs bending the old way. AutoCAD updates all three.
        /// </summary>
        public override void TransformBy(Matrix3d t)
        {
            double elevation = vertices.Count > 0 ? GetPoint3dAt(0).TransformBy(t).Z : Elevation;
            for (int i = 0; i < vertices.Count; i++)
            {
                Point3d p = GetPoint3dAt(i).TransformBy(t);
                SetPointAt(i, p.Convert2d());
            }
            Elevation = elevation;
        }
    }

    // AutoCAD's numeric values.
    public enum Vertex2dType { SimpleVertex = 0, CurveFitVertex = 3, SplineFitVertex = 2, SplineControlVertex = 1 }
    public enum Vertex3dType { SimpleVertex = 0, ControlVertex = 1, FitVertex = 2 }

    /// <summary>The vertices of a 2D or 3D polyline are objects of their own, owned by it.</summary>
    public abstract partial class VertexPolyline : Curve, IEnumerable
    {
        internal List<ObjectId> vertices = new List<ObjectId>();
        private bool closed;
        public new bool Closed { get => closed; set => closed = value; }
        internal override bool IsClosedCurve => closed;
        internal IEnumerable<Point3d> Points => vertices.Where(v => !v.IsErased).Select(v => v.Target).Select(v => v is Vertex2d d ? d.Position : ((PolylineVertex3d)v).Position);
        /// <summary>
        /// Setting either end does nothing here, where AutoCAD moves the matching vertex.
        /// </summary>
        public override Point3d StartPoint { get => Points.FirstOrDefault(); set { } }
        public override Point3d EndPoint { get => closed ? Points.FirstOrDefault() : Points.LastOrDefault(); set { } }
        public override double EndParam => Math.Max(0, Points.Count() - (closed ? 0 : 1));
        /// <summary>
        /// Each segment counts as a straight chord even when a Vertex2d has a bulge, so arc
        /// segments come out shorter than AutoCAD's distances along the curve.
        /// </summary>
        public override double GetDistanceAtParameter(double param)
        {
            List<Point3d> p = Points.ToList();
            double distance = 0;
            for (int i = 0; i < param && i < EndParam; i++) distance += p[i].DistanceTo(p[(i + 1) % p.Count]) * Math.Min(1, param - i);
            return distance;
        }
        internal override IEnumerable<Point3d> Outline() => Points;

        public IEnumerator GetEnumerator() => vertices.ToList().GetEnumerator();
    }

    public sealed partial class Polyline2d : VertexPolyline
    {
        public Point3d VertexPosition(Vertex2d vertex) => vertex.Position;
    }

    public sealed partial class Polyline3d : VertexPolyline { }

    public sealed partial class Vertex2d : DBObject
    {
        public Point3d Position { get; set; }
        public double Bulge { get; set; }
        public Vertex2dType VertexType { get; set; }
    }

    public sealed partial class PolylineVertex3d : DBObject
    {
        public Point3d Position { get; set; }
        public Vertex3dType VertexType { get; set; }
    }

    public partial class Circle : Curve
    {
        public Circle(Point3d center, Vector3d normal, double radius) { Center = center; Normal = normal; Radius = radius; }
        public Point3d Center { get; set; }
        public double Radius { get; set; }
        internal override bool IsClosedCurve => true;
        public override Point3d StartPoint { get => Center + new Vector3d(Radius, 0, 0); set { } }
        public override Point3d EndPoint { get => StartPoint; set { } }
        public override double EndParam => 2 * Math.PI;
        public override double GetDistanceAtParameter(double param) => Radius * param;
        public override double Area => Math.PI * Radius * Radius;
        internal override IEnumerable<Point3d> Outline() => new[] { Center - new Vector3d(Radius, Radius, 0), Center + new Vector3d(Radius, Radius, 0) };
        public override void TransformBy(Matrix3d t) { Radius *= t.PlaneScale; Center = Center.TransformBy(t); }
    }

    public sealed partial class Arc : Curve
    {
        public Point3d Center { get; set; }
        public double Radius { get; set; }
        public double StartAngle { get; set; }
        public double EndAngle { get; set; }
        public double TotalAngle { get { double sweep = (EndAngle - StartAngle) % (2 * Math.PI); return sweep <= 0 ? sweep + 2 * Math.PI : sweep; } }
        public double Length => Radius * TotalAngle;
        private Point3d At(double angle) => Center + new Vector3d(Radius * Math.Cos(angle), Radius * Math.Sin(angle), 0);
        public override Point3d StartPoint { get => At(StartAngle); set { } }
        public override Point3d EndPoint { get => At(EndAngle); set { } }
        public override double StartParam => StartAngle;
        public override double EndParam => StartAngle + TotalAngle;
        public override double GetDistanceAtParameter(double param) => Radius * (param - StartAngle);
        internal override IEnumerable<Point3d> Outline() =>
            Enumerable.Range(0, 33).Select(i => At(StartAngle + TotalAngle * i / 32));
        public override void TransformBy(Matrix3d t)
        {
            Radius *= t.PlaneScale; Center = Center.TransformBy(t);
            StartAngle += t.PlaneAngle; EndAngle += t.PlaneAngle;
        }
    }

    public sealed partial class Ellipse : Curve
    {
        public Point3d Center { get; set; }
        public Vector3d MajorAxis { get; set; } = Vector3d.XAxis;
        public double RadiusRatio { get; set; } = 1;
        internal override bool IsClosedCurve => true;
        public override Point3d StartPoint { get => Center + MajorAxis; set { } }
        public override Point3d EndPoint { get => StartPoint; set { } }
        /// <summary>
        /// StartParam and EndParam keep the Curve defaults of 0 and 1, and GetDistanceAtParameter
        /// always gives 0. A full ellipse in AutoCAD runs from 0 to 2π and has a real length.
        /// </summary>
        public override double Area => Math.PI * MajorAxis.Length * MajorAxis.Length * RadiusRatio;
        /// <summary>
        /// The box is the square around the major radius, whatever the ratio or the axis direction.
        /// A flat ellipse therefore gets a box much taller than AutoCAD's extents.
        /// </summary>
        internal override IEnumerable<Point3d> Outline() { double r = MajorAxis.Length; return new[] { Center - new Vector3d(r, r, 0), Center + new Vector3d(r, r, 0) }; }
    }

    public sealed partial class Spline : Curve
    {
        /// <summary>
        /// The box spans only the two end points, which have nothing behind them here. AutoCAD's
        /// extents cover the whole curve, including any bow between the ends.
        /// </summary>
        internal override IEnumerable<Point3d> Outline() => new[] { StartPoint, EndPoint };
    }

    public sealed partial class Xline : Curve
    {
        public Point3d BasePoint { get; set; }
        public Vector3d UnitDir { get; set; } = Vector3d.XAxis;
        public Point3d SecondPoint => BasePoint + UnitDir;
    }

    public sealed partial class Ray : Curve
    {
        public Point3d BasePoint { get; set; }
        public Vector3d UnitDir { get; set; } = Vector3d.XAxis;
        public Point3d SecondPoint => BasePoint + UnitDir;
    }

    public sealed partial class Leader : Curve
    {
        internal List<Point3d> points = new List<Point3d>();
        public string DimensionStyleName { get; set; } = "ISO-25";
        public Point3d FirstVertex => points.FirstOrDefault();
        public Point3d LastVertex => points.LastOrDefault();
        internal override IEnumerable<Point3d> Outline() => points;
    }

    // ---- texts --------------------------------------------------------------

    public partial class DBText : Entity
    {
        public Point3d Position { get; set; }
        public double Height { get; set; } = 2.5;
        public double Rotation { get; set; }
        public string TextString { get; set; } = "";
        public ObjectId TextStyleId { get; set; }
        public string TextStyleName => (TextStyleId.Target as SymbolTableRecord)?.Name ?? "Standard";

        /// <summary>About six tenths of the height per character, along the rotation.</summary>
        internal override IEnumerable<Point3d> Outline()
        {
            double length = 0.6 * Height * (TextString ?? "").Length;
            Vector3d along = new Vector3d(Math.Cos(Rotation), Math.Sin(Rotation), 0), up = new Vector3d(-Math.Sin(Rotation), Math.Cos(Rotation), 0);
            return new[] { Position, Position + length * along, Position + Height * up, Position + length * along + Height * up };
        }

        public override void TransformBy(Matrix3d t)
        {
            Height *= t.PlaneScale; Rotation += t.PlaneAngle;
            Position = Position.TransformBy(t);
        }
    }

    public sealed partial class AttributeDefinition : DBText
    {
        public string Tag { get; set; } = "";
        public string Prompt { get; set; } = "";
        public bool Constant { get; set; }
    }

    public sealed partial class AttributeReference : DBText
    {
        public string Tag { get; set; } = "";
        public bool IsMTextAttribute { get; set; }
        /// <summary>
        /// This does nothing here, while AutoCAD rebuilds the multiline text of the attribute.
        /// </summary>
        public void UpdateMTextAttribute() { }

        /// <summary>Takes the definition's tag, text and look, placed by the insert's transform.</summary>
        public void SetAttributeFromBlock(AttributeDefinition definition, Matrix3d transform)
        {
            // Only the tag, text, height, rotation, style, position and layer are taken. AutoCAD
            // also takes properties such as colour, linetype and justification. Setting Layer
            // throws when the layer is missing from the reference's database.
            Tag = definition.Tag; TextString = definition.TextString; Height = definition.Height;
            Rotation = definition.Rotation; TextStyleId = definition.TextStyleId; Position = definition.Position;
            Layer = definition.Layer;
            TransformBy(transform);
        }
    }

    public sealed partial class MText : Entity
    {
        public Point3d Location { get; set; }
        public double TextHeight { get; set; } = 2.5;
        public double Rotation { get; set; }
        public double Width { get; set; }
        public string Contents { get; set; } = "";
        public ObjectId TextStyleId { get; set; }
        public string TextStyleName => (TextStyleId.Target as SymbolTableRecord)?.Name ?? "Standard";

        /// <summary>The contents without their escapes: \P is a line break, \\ \{ \} are the characters.</summary>
        public string Text
        {
            get
            {
                System.Text.StringBuilder plain = new System.Text.StringBuilder();
                string s = Contents ?? "";
                for (int i = 0; i < s.Length; i++)
                {
                    // Any escape other than \P keeps the character after the backslash and
                    // everything that follows it. For example, \H2.5x; gives H2.5x;, while
                    // AutoCAD's Text drops whole formatting codes.
                    if (s[i] == '\\' && i + 1 < s.Length) { i++; plain.Append(s[i] == 'P' ? "\r\n" : s[i].ToString()); }
                    else if (s[i] != '{' && s[i] != '}') plain.Append(s[i]);
                }
                return plain.ToString();
            }
        }

        internal override IEnumerable<Point3d> Outline()
        {
            string[] lines = Text.Split('\n');
            double width = Width > 0 ? Width : 0.6 * TextHeight * lines.Max(l => l.TrimEnd('\r').Length);
            double height = TextHeight * (1 + 1.667 * (lines.Length - 1));
            Vector3d along = new Vector3d(Math.Cos(Rotation), Math.Sin(Rotation), 0), down = new Vector3d(Math.Sin(Rotation), -Math.Cos(Rotation), 0);
            return new[] { Location, Location + width * along, Location + height * down, Location + width * along + height * down };
        }

        public override void TransformBy(Matrix3d t)
        {
            TextHeight *= t.PlaneScale; Width *= t.PlaneScale; Rotation += t.PlaneAngle; Location = Location.TransformBy(t);
        }
    }

    // AutoCAD's numeric values.
    public enum ContentType { NoneContent = 0, BlockContent = 1, MTextContent = 2, ToleranceContent = 3 }

    public sealed partial class MLeader : Entity
    {
        public ContentType ContentType { get; set; } = ContentType.MTextContent;
        public MText MText { get; set; }
        public ObjectId TextStyleId { get; set; }
    }

    // ---- dimensions ---------------------------------------------------------

    public abstract partial class Dimension : Entity
    {
        public ObjectId DimensionStyle { get; set; }
        public string DimensionStyleName => (DimensionStyle.Target as SymbolTableRecord)?.Name ?? "ISO-25";
        public string DimensionText { get; set; } = "";
        public Point3d TextPosition { get; set; }
        public double Dimtxt { get; set; } = 2.5;
        public virtual double Measurement => 0;

        /// <summary>The measurement with the style's decimals, put where the text holds "&lt;&gt;".</summary>
        public string FormatMeasurement(double measurement, string dimensionText)
        {
            // Only Dimdec is read. The decimal point is always a dot and trailing zeros are always
            // dropped, so 12.5 with Dimdec 2 gives 12.5. AutoCAD formats according to the whole
            // style, including its separator and zero suppression.
            int decimals = (DimensionStyle.Target as DimStyleTableRecord)?.Dimdec ?? 2;
            string value = Math.Round(measurement, decimals).ToString("0." + new string('#', decimals), CultureInfo.InvariantCulture);
            if (string.IsNullOrEmpty(dimensionText)) return value;
            return dimensionText.Replace("<>", value);
        }
    }

    public sealed partial class AlignedDimension : Dimension
    {
        public AlignedDimension() { }
        public AlignedDimension(Point3d xLine1Point, Point3d xLine2Point, Point3d dimLinePoint, string dimensionText, ObjectId dimensionStyle)
        {
            XLine1Point = xLine1Point; XLine2Point = xLine2Point; DimLinePoint = dimLinePoint;
            DimensionText = dimensionText; DimensionStyle = dimensionStyle;
        }
        public Point3d XLine1Point { get; set; }
        public Point3d XLine2Point { get; set; }
        public Point3d DimLinePoint { get; set; }
        public override double Measurement => XLine1Point.DistanceTo(XLine2Point);
        /// <summary>The measured points and the dimension line through DimLinePoint, parallel to them.</summary>
        internal override IEnumerable<Point3d> Outline()
        {
            Vector3d along = (XLine2Point - XLine1Point).GetNormal(), away = DimLinePoint - XLine1Point;
            Vector3d offset = away - away.DotProduct(along) * along;
            return new[] { XLine1Point, XLine2Point, XLine1Point + offset, XLine2Point + offset };
        }
        public override void TransformBy(Matrix3d t)
        {
            XLine1Point = XLine1Point.TransformBy(t); XLine2Point = XLine2Point.TransformBy(t);
            DimLinePoint = DimLinePoint.TransformBy(t);
        }
    }

    public sealed partial class RotatedDimension : Dimension
    {
        public Point3d XLine1Point { get; set; }
        public Point3d XLine2Point { get; set; }
        public Point3d DimLinePoint { get; set; }
        public double Rotation { get; set; }
        public override double Measurement =>
            Math.Abs((XLine2Point - XLine1Point).DotProduct(new Vector3d(Math.Cos(Rotation), Math.Sin(Rotation), 0)));
        internal override IEnumerable<Point3d> Outline() => new[] { XLine1Point, XLine2Point, DimLinePoint };
    }

    public partial class RadialDimension : Dimension
    {
        public Point3d Center { get; set; }
        public Point3d ChordPoint { get; set; }
        public override double Measurement => Center.DistanceTo(ChordPoint);
        internal override IEnumerable<Point3d> Outline() => new[] { Center, ChordPoint };
    }

    public sealed partial class DiametricDimension : Dimension
    {
        public Point3d ChordPoint { get; set; }
        public Point3d FarChordPoint { get; set; }
        public override double Measurement => ChordPoint.DistanceTo(FarChordPoint);
        internal override IEnumerable<Point3d> Outline() => new[] { ChordPoint, FarChordPoint };
    }

    public sealed partial class RadialDimensionLarge : Dimension
    {
        public Point3d Center { get; set; }
        public Point3d ChordPoint { get; set; }
        public override double Measurement => Center.DistanceTo(ChordPoint);
    }

    // ---- inserts ------------------------------------------------------------

    public sealed partial class AttributeCollection : IEnumerable<ObjectId>
    {
        private readonly BlockReference owner;
        internal AttributeCollection(BlockReference owner) { this.owner = owner; }

        public ObjectId AppendAttribute(AttributeReference attribute)
        {
            owner.Database.TransactionManager.Touched(owner, true);
            ObjectId id = owner.Database.Add(attribute, owner.ObjectId);
            owner.attributes.Add(id);
            return id;
        }

        public IEnumerator<ObjectId> GetEnumerator() => owner.attributes.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    // AutoCAD's numeric values.
    public enum DynamicBlockReferencePropertyUnitsType { NoUnits = 0, Angular = 1, Distance = 2, Area = 3 }

    public sealed partial class DynamicBlockReferenceProperty
    {
        public string PropertyName { get; set; }
        public object Value { get; set; }
        public DynamicBlockReferencePropertyUnitsType UnitsType { get; set; }
    }

    public sealed partial class DynamicBlockReferencePropertyCollection : IEnumerable<DynamicBlockReferenceProperty>
    {
        internal List<DynamicBlockReferenceProperty> properties = new List<DynamicBlockReferenceProperty>();
        public IEnumerator<DynamicBlockReferenceProperty> GetEnumerator() => properties.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class BlockReference : Entity
    {
        internal List<ObjectId> attributes = new List<ObjectId>();

        public BlockReference(Point3d position, ObjectId blockTableRecord)
        {
            Position = position;
            BlockTableRecord = blockTableRecord;
        }

        public Point3d Position { get; set; }
        public double Rotation { get; set; }
        public Scale3d ScaleFactors { get; set; } = new Scale3d(1);
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public ObjectId BlockTableRecord { get; set; }
        public string Name => (BlockTableRecord.Target as SymbolTableRecord)?.Name;
        public bool IsDynamicBlock => (BlockTableRecord.Target as BlockTableRecord)?.IsDynamicBlock ?? false;
        /// <summary>
        /// This is the same block the reference points to. In AutoCAD an anonymous representation
        /// of a dynamic block gives its dynamic definition here instead.
        /// </summary>
        public ObjectId DynamicBlockTableRecord => BlockTableRecord;
        public AttributeCollection AttributeCollection => new AttributeCollection(this);
        public DynamicBlockReferencePropertyCollection DynamicBlockReferencePropertyCollection { get; } = new DynamicBlockReferencePropertyCollection();

        /// <summary>From the block's own coordinates into the space: scale, turn, then move.</summary>
        public Matrix3d BlockTransform
        {
            get
            {
                // Normal is not used, so an insert on a tilted plane gets the same matrix as one
                // on the XY plane. AutoCAD's BlockTransform includes the normal.
                Point3d origin = (BlockTableRecord.Target as BlockTableRecord)?.Origin ?? Point3d.Origin;
                return Matrix3d.Displacement(Position - Point3d.Origin) * Matrix3d.Rotation(Rotation, Vector3d.ZAxis, Point3d.Origin)
                    * Matrix3d.AxisScaling(ScaleFactors.X, ScaleFactors.Y, ScaleFactors.Z) * Matrix3d.Displacement(Point3d.Origin - origin);
            }
        }

        internal override IEnumerable<Point3d> Outline()
        {
            Matrix3d place = BlockTransform;
            List<Point3d> points = new List<Point3d> { Position };
            if (BlockTableRecord.Target is BlockTableRecord block)
                foreach (ObjectId id in block.entities)
                    if (!id.IsErased && id.Target is Entity inner && !(inner is AttributeDefinition) && inner.Bounds is Extents3d box)
                        foreach (Point3d corner in new[] { box.MinPoint, box.MaxPoint, new Point3d(box.MinPoint.X, box.MaxPoint.Y, 0), new Point3d(box.MaxPoint.X, box.MinPoint.Y, 0) })
                            points.Add(corner.TransformBy(place));
            return points;
        }

        public override void TransformBy(Matrix3d t)
        {
            Position = Position.TransformBy(t);
            Rotation += t.PlaneAngle;
            double f = t.PlaneScale;
            ScaleFactors = new Scale3d(ScaleFactors.X * f, ScaleFactors.Y * f, ScaleFactors.Z * f);
            foreach (ObjectId id in attributes)
                if (!id.IsErased && id.Target is Entity attribute) { Database?.TransactionManager.Touched(attribute, true); attribute.TransformBy(t); }
        }

        public override void Erase(bool erasing)
        {
            base.Erase(erasing);
            foreach (ObjectId id in attributes) if (id.Target != null) id.Target.Erase(erasing);
        }
    }

    public sealed partial class Table : BlockReference
    {
        public Table() : base(Point3d.Origin, ObjectId.Null) { }
    }

    public sealed partial class DBPoint : Entity
    {
        public Point3d Position { get; set; }
        internal override IEnumerable<Point3d> Outline() => new[] { Position };
        public override void TransformBy(Matrix3d t) => Position = Position.TransformBy(t);
    }

    // ---- shapes -------------------------------------------------------------

    // AutoCAD's numeric values.
    public enum HatchPatternType { UserDefined = 0, PreDefined = 1, CustomDefined = 2 }
    [Flags]
    public enum HatchLoopTypes { Default = 0, External = 1, Polyline = 2, Derived = 4, Textbox = 8, Outermost = 16, NotClosed = 32, SelfIntersecting = 64, TextIsland = 128, Duplicate = 256 }

    public sealed partial class Point2dCollection : List<Point2d>
    {
    }

    public sealed partial class DoubleCollection : List<double>
    {
    }

    /// <summary>A hatch: a pattern over loops of straight edges.</summary>
    public sealed partial class Hatch : Entity
    {
        internal List<Point2d[]> loops = new List<Point2d[]>();

        public string PatternName { get; private set; } = "SOLID";
        public double PatternScale { get; set; } = 1;
        public double PatternAngle { get; set; }
        public double PatternSpace { get; set; } = 1;
        public bool Associative { get; set; }
        public double Elevation { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;

        /// <summary>Stand-in only: the predefined patterns AutoCAD's pattern file holds, set by the host.</summary>
        public static List<string> PatternNames { get; } = new List<string>();

        public void SetHatchPattern(HatchPatternType type, string name)
        {
            // While the host has filled no names, every predefined pattern throws here, SOLID
            // included. AutoCAD finds its predefined patterns in its own pattern file.
            if (type == HatchPatternType.PreDefined && !PatternNames.Contains(name, StringComparer.OrdinalIgnoreCase))
                throw new AcException(ErrorStatus.InvalidInput, "no hatch pattern '" + name + "'");
            PatternName = type == HatchPatternType.PreDefined ? name.ToUpperInvariant() : name;
        }

        /// <summary>
        /// The loop type and the bulges are ignored, so every edge is straight and the first loop
        /// appended acts as the outer one for Area.
        /// </summary>
        public void AppendLoop(HatchLoopTypes type, Point2dCollection vertices, DoubleCollection bulges) =>
            loops.Add(vertices.ToArray());

        /// <summary>
        /// This computes nothing, while AutoCAD builds the pattern lines of the hatch.
        /// </summary>
        public void EvaluateHatch(bool underEstimateNumLines) { }

        /// <summary>The first loop's area less the others'.</summary>
        public double Area => loops.Select((loop, i) => (i == 0 ? 1 : -1) * Shoelace(loop)).Sum();

        private static double Shoelace(Point2d[] loop)
        {
            double twice = 0;
            for (int i = 0; i < loop.Length; i++)
            {
                Point2d a = loop[i], b = loop[(i + 1) % loop.Length];
                twice += a.X * b.Y - b.X * a.Y;
            }
            return Math.Abs(twice / 2);
        }

        internal override IEnumerable<Point3d> Outline() => loops.SelectMany(l => l).Select(p => new Point3d(p.X, p.Y, Elevation));

        public override void TransformBy(Matrix3d t)
        {
            loops = loops.Select(l => l.Select(p => new Point3d(p.X, p.Y, Elevation).TransformBy(t).Convert2d()).ToArray()).ToList();
            PatternAngle += t.PlaneAngle;
        }
    }

    public sealed partial class Region : Entity
    {
        public double Area { get; internal set; }
    }

    public sealed partial class Solid : Entity { }

    public sealed partial class Wipeout : Entity { }

    public sealed partial class Viewport : Entity
    {
        public Point3d CenterPoint { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public int Number { get; set; }
        public bool On { get; set; } = true;
        internal override IEnumerable<Point3d> Outline() =>
            new[] { CenterPoint - new Vector3d(Width / 2, Height / 2, 0), CenterPoint + new Vector3d(Width / 2, Height / 2, 0) };
    }

    /// <summary>A saved or the current view: a centre, a size and a direction onto a target.</summary>
    public sealed partial class ViewTableRecord : SymbolTableRecord
    {
        public Point2d CenterPoint { get; set; }
        public double Width { get; set; } = 400;
        public double Height { get; set; } = 300;
        public Point3d Target { get; set; }
        public Vector3d ViewDirection { get; set; } = Vector3d.ZAxis;
        public double ViewTwist { get; set; }
    }
}
