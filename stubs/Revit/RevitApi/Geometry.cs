// Stand-in for Revit's geometry classes (not the real RevitAPI): points, boxes and straight
// curves with plain formulas, no geometry kernel.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class XYZ
    {
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static XYZ Zero { get; } = new XYZ(0, 0, 0);
        public static XYZ BasisX { get; } = new XYZ(1, 0, 0);
        public static XYZ BasisY { get; } = new XYZ(0, 1, 0);
        public static XYZ BasisZ { get; } = new XYZ(0, 0, 1);
        public static XYZ operator +(XYZ a, XYZ b) => new XYZ(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static XYZ operator -(XYZ a, XYZ b) => new XYZ(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static XYZ operator *(XYZ a, double f) => new XYZ(a.X * f, a.Y * f, a.Z * f);
        public double DotProduct(XYZ other) => X * other.X + Y * other.Y + Z * other.Z;
        public XYZ CrossProduct(XYZ o) => new XYZ(Y * o.Z - Z * o.Y, Z * o.X - X * o.Z, X * o.Y - Y * o.X);
        public double GetLength() => Math.Sqrt(DotProduct(this));
        public double DistanceTo(XYZ other) => (this - other).GetLength();
        public XYZ Normalize() { double l = GetLength(); return l == 0 ? this : this * (1 / l); }
        public override string ToString() => $"({X}, {Y}, {Z})";
    }

    public partial class UV
    {
        public UV(double u, double v) { U = u; V = v; }
        public double U { get; }
        public double V { get; }
    }

    public partial class Transform
    {
        private readonly Func<XYZ, XYZ> map;
        internal Transform(Func<XYZ, XYZ> map) { this.map = map; }
        public static Transform Identity => new Transform(p => p);
        public XYZ OfPoint(XYZ point) => map(point);
        public static Transform CreateTranslation(XYZ by) => new Transform(p => p + by);

        /// <summary>A rotation about a vertical axis through the point.</summary>
        public static Transform CreateRotationAtPoint(XYZ axis, double angle, XYZ origin)
        {
            double c = Math.Cos(angle), s = Math.Sin(angle) * (axis.Z < 0 ? -1 : 1);
            return new Transform(p =>
            {
                double x = p.X - origin.X, y = p.Y - origin.Y;
                return new XYZ(origin.X + x * c - y * s, origin.Y + x * s + y * c, p.Z);
            });
        }
    }

    public partial class BoundingBoxXYZ
    {
        public XYZ Min { get; set; }
        public XYZ Max { get; set; }
        public Transform Transform { get; set; } = Transform.Identity;
    }

    public partial class IntersectionResult
    {
        internal IntersectionResult(XYZ point, double distance)
        {
            XYZPoint = point;
            Distance = distance;
        }
        public XYZ XYZPoint { get; }
        public double Distance { get; }
    }

    public abstract partial class Curve
    {
        public abstract bool IsBound { get; }
        public abstract XYZ GetEndPoint(int index);
        public abstract double Length { get; }
        public abstract XYZ Evaluate(double parameter, bool normalized);
        public abstract IntersectionResult Project(XYZ point);
        public abstract IList<XYZ> Tessellate();
        public abstract Curve CreateTransformed(Transform transform);
    }

    public partial class Line : Curve
    {
        private readonly XYZ start;
        private readonly XYZ end;

        private Line(XYZ start, XYZ end) { this.start = start; this.end = end; }

        /// <summary>Shorter lines than Revit's short curve tolerance are refused, as Revit does.</summary>
        public static Line CreateBound(XYZ start, XYZ end)
        {
            if (start.DistanceTo(end) < ApplicationServices.Application.ShortCurveToleranceFeet)
                throw new Exceptions.ArgumentsInconsistentException("Curve length is too small for Revit's tolerance.");
            return new Line(start, end);
        }

        public XYZ Direction => (end - start).Normalize();
        public override bool IsBound => true;
        public override XYZ GetEndPoint(int index) => index == 0 ? start : end;
        public override double Length => start.DistanceTo(end);
        public override XYZ Evaluate(double parameter, bool normalized)
            => start + (end - start) * (normalized ? parameter : parameter / Length);

        public override IntersectionResult Project(XYZ point)
        {
            double t = Math.Max(0, Math.Min(Length, (point - start).DotProduct(Direction)));
            var on = start + Direction * t;
            return new IntersectionResult(on, on.DistanceTo(point));
        }

        public override IList<XYZ> Tessellate() => new List<XYZ> { start, end };
        public override Curve CreateTransformed(Transform transform) => new Line(transform.OfPoint(start), transform.OfPoint(end));
    }

    public partial class CurveLoop : IEnumerable<Curve>
    {
        private readonly List<Curve> curves = new List<Curve>();
        public void Append(Curve curve) => curves.Add(curve);
        public IEnumerator<Curve> GetEnumerator() => curves.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>Each edge moved sideways by the distance (to its right for the normal), corners re-met.</summary>
        public static CurveLoop CreateViaOffset(CurveLoop original, double offset, XYZ normal)
        {
            var edges = original.curves.Select(c => (a: c.GetEndPoint(0), b: c.GetEndPoint(1))).Select(e =>
            {
                var side = (e.b - e.a).Normalize().CrossProduct(normal) * offset;
                return (a: e.a + side, b: e.b + side);
            }).ToList();
            var corners = new List<XYZ>();
            for (int i = 0; i < edges.Count; i++)
                corners.Add(Meet(edges[(i + edges.Count - 1) % edges.Count], edges[i]));
            var loop = new CurveLoop();
            for (int i = 0; i < corners.Count; i++) loop.Append(Line.CreateBound(corners[i], corners[(i + 1) % corners.Count]));
            return loop;
        }

        private static XYZ Meet((XYZ a, XYZ b) p, (XYZ a, XYZ b) q)
        {
            double dx1 = p.b.X - p.a.X, dy1 = p.b.Y - p.a.Y, dx2 = q.b.X - q.a.X, dy2 = q.b.Y - q.a.Y;
            double d = dx1 * dy2 - dy1 * dx2;
            if (Math.Abs(d) < 1e-12) return q.a;
            double t = ((q.a.X - p.a.X) * dy2 - (q.a.Y - p.a.Y) * dx2) / d;
            return new XYZ(p.a.X + dx1 * t, p.a.Y + dy1 * t, q.a.Z);
        }
    }

    public partial class CurveArray : IEnumerable<Curve>
    {
        private readonly List<Curve> curves = new List<Curve>();
        public void Append(Curve curve) => curves.Add(curve);
        public int Size => curves.Count;
        public IEnumerator<Curve> GetEnumerator() => curves.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class ModelCurveArray : IEnumerable<ModelCurve>
    {
        private readonly List<ModelCurve> curves = new List<ModelCurve>();
        public void Append(ModelCurve curve) => curves.Add(curve);
        public IEnumerator<ModelCurve> GetEnumerator() => curves.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class Plane
    {
        private Plane(XYZ origin) { Origin = origin; }
        public XYZ Origin { get; }
        public static Plane CreateByNormalAndOrigin(XYZ normal, XYZ origin) => new Plane(origin);
    }
}
