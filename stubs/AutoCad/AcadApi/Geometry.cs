// Stand-in for AutoCAD's Autodesk.AutoCAD.Geometry namespace (not the real AutoCAD API).
using System;

namespace Autodesk.AutoCAD.Geometry
{
    public partial struct Point2d
    {
        public Point2d(double x, double y) { X = x; Y = y; }
        public double X { get; }
        public double Y { get; }
        public double GetDistanceTo(Point2d other) => Math.Sqrt((X - other.X) * (X - other.X) + (Y - other.Y) * (Y - other.Y));
        public override string ToString() => "(" + X + "," + Y + ")";
    }

    public partial struct Point3d
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static Point3d Origin => new Point3d(0, 0, 0);

        public Point3d TransformBy(Matrix3d matrix) => matrix.Apply(this);
        public Vector3d GetVectorTo(Point3d other) => other - this;
        public double DistanceTo(Point3d other) => (other - this).Length;
        public Point2d Convert2d() => new Point2d(X, Y);
        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Point3d operator +(Point3d a, Vector3d b) => new Point3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Point3d operator -(Point3d a, Vector3d b) => new Point3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public override string ToString() => "(" + X + "," + Y + "," + Z + ")";
    }

    public partial struct Vector3d
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static Vector3d XAxis => new Vector3d(1, 0, 0);
        public static Vector3d YAxis => new Vector3d(0, 1, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
        public Vector3d GetNormal() { double l = Length; return l == 0 ? this : new Vector3d(X / l, Y / l, Z / l); }
        public Vector3d TransformBy(Matrix3d matrix) => matrix.Apply(new Point3d(X, Y, Z)) - matrix.Apply(Point3d.Origin);
        public Vector3d CrossProduct(Vector3d v) => new Vector3d(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);
        public double DotProduct(Vector3d v) => X * v.X + Y * v.Y + Z * v.Z;
        public static Vector3d operator *(double f, Vector3d v) => new Vector3d(f * v.X, f * v.Y, f * v.Z);
        public static Vector3d operator *(Vector3d v, double f) => f * v;
        public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3d operator -(Vector3d v) => new Vector3d(-v.X, -v.Y, -v.Z);
    }

    public partial struct Scale3d
    {
        public Scale3d(double factor) : this(factor, factor, factor) { }
        public Scale3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
    }

    /// <summary>A 4 by 4 transform, row major, acting on column vectors.</summary>
    public partial struct Matrix3d
    {
        private readonly double[] m;

        private Matrix3d(double[] values) { m = values; }

        /// <summary>
        /// A null array is read as the identity, so default(Matrix3d) acts as the identity in this
        /// stub, unlike AutoCAD, where the default struct holds sixteen zeros and transforms every
        /// point to the origin.
        /// </summary>
        private double[] Values => m ?? new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };

        public static Matrix3d Identity => new Matrix3d(null);

        internal Point3d Apply(Point3d p)
        {
            double[] a = Values;
            return new Point3d(a[0] * p.X + a[1] * p.Y + a[2] * p.Z + a[3],
                a[4] * p.X + a[5] * p.Y + a[6] * p.Z + a[7],
                a[8] * p.X + a[9] * p.Y + a[10] * p.Z + a[11]);
        }

        public static Matrix3d Displacement(Vector3d v) =>
            new Matrix3d(new double[] { 1, 0, 0, v.X, 0, 1, 0, v.Y, 0, 0, 1, v.Z, 0, 0, 0, 1 });

        internal static Matrix3d AxisScaling(double x, double y, double z) =>
            new Matrix3d(new double[] { x, 0, 0, 0, 0, y, 0, 0, 0, 0, z, 0, 0, 0, 0, 1 });

        /// <summary>A turn by angle (radians, counter-clockwise seen against the axis) about the axis through center.</summary>
        public static Matrix3d Rotation(double angle, Vector3d axis, Point3d center)
        {
            Vector3d u = axis.GetNormal();
            double c = Math.Cos(angle), s = Math.Sin(angle), t = 1 - c;
            Matrix3d turn = new Matrix3d(new double[]
            {
                t * u.X * u.X + c, t * u.X * u.Y - s * u.Z, t * u.X * u.Z + s * u.Y, 0,
                t * u.X * u.Y + s * u.Z, t * u.Y * u.Y + c, t * u.Y * u.Z - s * u.X, 0,
                t * u.X * u.Z - s * u.Y, t * u.Y * u.Z + s * u.X, t * u.Z * u.Z + c, 0,
                0, 0, 0, 1
            });
            return Displacement(center - Point3d.Origin) * turn * Displacement(Point3d.Origin - center);
        }

        /// <summary>From a plane through the origin with this normal to the world, by AutoCAD's arbitrary axis rule.</summary>
        public static Matrix3d PlaneToWorld(Vector3d normal)
        {
            Vector3d z = normal.GetNormal();
            Vector3d x = Math.Abs(z.X) < 1.0 / 64 && Math.Abs(z.Y) < 1.0 / 64
                ? Vector3d.YAxis.CrossProduct(z).GetNormal() : Vector3d.ZAxis.CrossProduct(z).GetNormal();
            Vector3d y = z.CrossProduct(x).GetNormal();
            return new Matrix3d(new double[] { x.X, y.X, z.X, 0, x.Y, y.Y, z.Y, 0, x.Z, y.Z, z.Z, 0, 0, 0, 0, 1 });
        }

        public static Matrix3d operator *(Matrix3d a, Matrix3d b)
        {
            double[] x = a.Values, y = b.Values, r = new double[16];
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    for (int k = 0; k < 4; k++) r[i * 4 + j] += x[i * 4 + k] * y[k * 4 + j];
            return new Matrix3d(r);
        }

        /// <summary>The inverse by Gauss-Jordan elimination.</summary>
        public Matrix3d Inverse()
        {
            double[] a = (double[])Values.Clone(), r = Identity.Values;
            for (int col = 0; col < 4; col++)
            {
                int pivot = col;
                for (int row = col + 1; row < 4; row++) if (Math.Abs(a[row * 4 + col]) > Math.Abs(a[pivot * 4 + col])) pivot = row;
                for (int k = 0; k < 4; k++)
                {
                    (a[col * 4 + k], a[pivot * 4 + k]) = (a[pivot * 4 + k], a[col * 4 + k]);
                    (r[col * 4 + k], r[pivot * 4 + k]) = (r[pivot * 4 + k], r[col * 4 + k]);
                }
                double d = a[col * 4 + col];
                for (int k = 0; k < 4; k++) { a[col * 4 + k] /= d; r[col * 4 + k] /= d; }
                for (int row = 0; row < 4; row++)
                {
                    if (row == col) continue;
                    double f = a[row * 4 + col];
                    for (int k = 0; k < 4; k++) { a[row * 4 + k] -= f * a[col * 4 + k]; r[row * 4 + k] -= f * r[col * 4 + k]; }
                }
            }
            return new Matrix3d(r);
        }

        /// <summary>How much the transform scales lengths in the XY plane.</summary>
        internal double PlaneScale => new Vector3d(1, 0, 0).TransformBy(this).Length;

        /// <summary>The angle the transform turns the X axis by, in the XY plane.</summary>
        internal double PlaneAngle { get { Vector3d x = new Vector3d(1, 0, 0).TransformBy(this); return Math.Atan2(x.Y, x.X); } }
    }
}
