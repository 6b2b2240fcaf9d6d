// Part of the plain stand-in for Rhino/Grasshopper/GH_IO (not the real product): Rhino, Rhino.Geometry, Rhino.Runtime.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using Rhino.Runtime;

namespace Rhino
{
    /// <summary>Rhino's command line; here the console.</summary>
    public static class RhinoApp
    {
        public static void WriteLine(string format, object arg0) => Console.WriteLine(format, arg0);
    }
}

namespace Rhino.Render
{
    // Named by `using` only; this keeps the namespace in existence.
    internal static class RenderPlaceholder { }
}

namespace Rhino.Runtime
{
    /// <summary>
    /// Base of the geometry classes. The geometry is kept behind <c>m_ptr</c>, as with a native object:
    /// <c>m_ptr</c> is a GCHandle to the geometry's numbers, so an object whose <c>m_ptr</c> is set (by
    /// reflection) to another object's pointer reads that object's geometry. Handles are never freed.
    /// </summary>
    [Serializable]
    public abstract class CommonObject : ISerializable
    {
        private IntPtr m_ptr;

        protected CommonObject() { }

        protected CommonObject(double[] data) { SetData(data); }

        protected CommonObject(SerializationInfo info, StreamingContext context)
        {
            SetData((double[])info.GetValue("data", typeof(double[])));
        }

        public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("data", GetData(), typeof(double[]));
        }

        /// <summary>The geometry behind m_ptr (empty when the pointer is zero). Do not modify.</summary>
        protected double[] GetData()
        {
            return m_ptr == IntPtr.Zero ? new double[0] : (double[])GCHandle.FromIntPtr(m_ptr).Target;
        }

        /// <summary>Replaces the geometry behind m_ptr (every object sharing the pointer sees it).</summary>
        protected void SetData(double[] data)
        {
            if (m_ptr == IntPtr.Zero)
                m_ptr = GCHandle.ToIntPtr(GCHandle.Alloc(data ?? new double[0]));
            else
            {
                GCHandle handle = GCHandle.FromIntPtr(m_ptr);
                handle.Target = data ?? new double[0];
            }
        }
    }
}

namespace Rhino.Geometry
{
    internal static class Fmt
    {
        public static string D(double d) => d.ToString("0.######", CultureInfo.InvariantCulture);
    }

    [Serializable, StructLayout(LayoutKind.Sequential)]
    public struct Point3d
    {
        public double X;
        public double Y;
        public double Z;

        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }

        public static Point3d Origin => new Point3d(0, 0, 0);

        public double DistanceTo(Point3d other) => (this - other).Length;

        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);

        public override string ToString() => Fmt.D(X) + "," + Fmt.D(Y) + "," + Fmt.D(Z);
    }

    [Serializable, StructLayout(LayoutKind.Sequential)]
    public struct Vector3d
    {
        public double X;
        public double Y;
        public double Z;

        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }

        public static Vector3d XAxis => new Vector3d(1, 0, 0);
        public static Vector3d YAxis => new Vector3d(0, 1, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);

        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

        /// <summary>Scales to length 1; false (unchanged) for a zero vector.</summary>
        public bool Unitize()
        {
            double l = Length;
            if (l <= 0) return false;
            X /= l; Y /= l; Z /= l;
            return true;
        }

        /// <summary>1 parallel, -1 antiparallel, 0 neither (or a zero vector); one degree of tolerance.</summary>
        public int IsParallelTo(Vector3d other)
        {
            double la = Length, lb = other.Length;
            if (la <= 0 || lb <= 0) return 0;
            double cos = (X * other.X + Y * other.Y + Z * other.Z) / (la * lb);
            double limit = Math.Cos(Math.PI / 180.0);
            if (cos >= limit) return 1;
            if (cos <= -limit) return -1;
            return 0;
        }

        public static Vector3d CrossProduct(Vector3d a, Vector3d b) =>
            new Vector3d(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

        public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3d operator *(Vector3d a, double t) => new Vector3d(a.X * t, a.Y * t, a.Z * t);
        /// <summary>Dot product.</summary>
        public static double operator *(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

        public override string ToString() => Fmt.D(X) + "," + Fmt.D(Y) + "," + Fmt.D(Z);
    }

    [Serializable, StructLayout(LayoutKind.Sequential)]
    public struct Plane
    {
        public Point3d Origin;
        public Vector3d XAxis;
        public Vector3d YAxis;
        public Vector3d ZAxis;

        /// <summary>X along xDirection; Y is yDirection made perpendicular to X; Z = X × Y; all unit length.</summary>
        public Plane(Point3d origin, Vector3d xDirection, Vector3d yDirection)
        {
            Origin = origin;
            XAxis = xDirection;
            XAxis.Unitize();
            YAxis = yDirection - XAxis * (yDirection * XAxis);
            YAxis.Unitize();
            ZAxis = Vector3d.CrossProduct(XAxis, YAxis);
            ZAxis.Unitize();
        }

        public static Plane WorldXY => new Plane(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis);

        public override string ToString() =>
            "Plane(O=" + Origin + " X=" + XAxis + " Y=" + YAxis + " Z=" + ZAxis + ")";
    }

    [Serializable, StructLayout(LayoutKind.Sequential)]
    public struct Line
    {
        public Point3d From;
        public Point3d To;

        public Line(Point3d from, Point3d to) { From = from; To = to; }

        public override string ToString() => "Line(" + From + " -> " + To + ")";
    }

    [Serializable, StructLayout(LayoutKind.Sequential)]
    public struct Circle
    {
        public Plane Plane;
        public double Radius;

        public Circle(Plane plane, double radius) { Plane = plane; Radius = radius; }

        public override string ToString() => "Circle(C=" + Plane.Origin + " N=" + Plane.ZAxis + " R=" + Fmt.D(Radius) + ")";
    }

    [Serializable, StructLayout(LayoutKind.Sequential)]
    public struct Arc
    {
        public Plane Plane;
        public double Radius;
        /// <summary>Sweep angle in radians, starting on the plane's X axis.</summary>
        public double Angle;

        public Arc(Plane plane, double radius, double angleRadians) { Plane = plane; Radius = radius; Angle = angleRadians; }

        public override string ToString() =>
            "Arc(C=" + Plane.Origin + " N=" + Plane.ZAxis + " R=" + Fmt.D(Radius) + " A=" + Fmt.D(Angle) + ")";
    }

    [Serializable]
    public abstract class GeometryBase : CommonObject
    {
        protected GeometryBase() { }
        protected GeometryBase(double[] data) : base(data) { }
        protected GeometryBase(SerializationInfo info, StreamingContext context) : base(info, context) { }

        internal static Point3d PointIn(double[] d, int i) => new Point3d(d[3 * i], d[3 * i + 1], d[3 * i + 2]);
    }

    /// <summary>A curve kept as its points (x,y,z each) behind m_ptr.</summary>
    [Serializable]
    public abstract class Curve : GeometryBase
    {
        protected Curve() { }
        protected Curve(double[] data) : base(data) { }
        protected Curve(SerializationInfo info, StreamingContext context) : base(info, context) { }

        private int PointCount => GetData().Length / 3;

        public Point3d PointAtStart => PointCount > 0 ? PointIn(GetData(), 0) : Point3d.Origin;

        public Point3d PointAtEnd => PointCount > 0 ? PointIn(GetData(), PointCount - 1) : Point3d.Origin;

        /// <summary>Unit vector from the first point towards the second.</summary>
        public Vector3d TangentAtStart
        {
            get
            {
                var d = GetData();
                if (d.Length < 6) return new Vector3d();
                var t = PointIn(d, 1) - PointIn(d, 0);
                t.Unitize();
                return t;
            }
        }

        /// <summary>Reverses the direction in place.</summary>
        public bool Reverse()
        {
            var d = GetData();
            int n = d.Length / 3;
            if (n < 2) return false;
            var r = new double[d.Length];
            for (int i = 0; i < n; i++)
                Array.Copy(d, 3 * (n - 1 - i), r, 3 * i, 3);
            SetData(r);
            return true;
        }
    }

    [Serializable]
    public class LineCurve : Curve
    {
        public LineCurve() { }

        public LineCurve(Point3d from, Point3d to) : base(new[] { from.X, from.Y, from.Z, to.X, to.Y, to.Z }) { }

        public LineCurve(Line line) : this(line.From, line.To) { }

        protected LineCurve(SerializationInfo info, StreamingContext context) : base(info, context) { }

        /// <summary>
        /// Read-only in this stub, whereas RhinoCommon's LineCurve.Line can also be set to move the
        /// curve's end points.
        /// </summary>
        public Line Line => new Line(PointAtStart, PointAtEnd);

        public override string ToString() => "LineCurve(" + PointAtStart + " -> " + PointAtEnd + ")";
    }

    /// <summary>A mesh kept as its vertex coordinates behind m_ptr (no faces).</summary>
    [Serializable]
    public class Mesh : GeometryBase
    {
        public Mesh() { }

        protected Mesh(SerializationInfo info, StreamingContext context) : base(info, context) { }

        public MeshVertexList Vertices => new MeshVertexList(this);

        internal double[] Coordinates { get => GetData(); set => SetData(value); }

        public override string ToString() => "Mesh(" + Vertices.Count + " vertices)";
    }

    public class MeshVertexList
    {
        private readonly Mesh m_mesh;

        internal MeshVertexList(Mesh mesh) { m_mesh = mesh; }

        public int Count => m_mesh.Coordinates.Length / 3;

        public int Add(double x, double y, double z)
        {
            var d = m_mesh.Coordinates;
            var n = new double[d.Length + 3];
            Array.Copy(d, n, d.Length);
            n[d.Length] = x; n[d.Length + 1] = y; n[d.Length + 2] = z;
            m_mesh.Coordinates = n;
            return n.Length / 3 - 1;
        }
    }

    /// <summary>A single-face brep kept as its edges (straight segments, 6 doubles each) behind m_ptr.</summary>
    [Serializable]
    public class Brep : GeometryBase
    {
        public Brep() { }

        internal Brep(double[] edges) : base(edges) { }

        protected Brep(SerializationInfo info, StreamingContext context) : base(info, context) { }

        public IList<BrepEdge> Edges
        {
            get
            {
                var d = GetData();
                var edges = new List<BrepEdge>();
                for (int i = 0; i + 5 < d.Length; i += 6)
                    edges.Add(new BrepEdge(new Point3d(d[i], d[i + 1], d[i + 2]), new Point3d(d[i + 3], d[i + 4], d[i + 5])));
                return edges;
            }
        }

        /// <summary>A one-face brep bounded by the given curves (each kept as its start-end segment).</summary>
        public static Brep CreateTrimmedPlane(Plane plane, IEnumerable<Curve> curves)
        {
            // The plane argument is never read: the brep is only the list of start-to-end
            // segments, and a brep is always returned. RhinoCommon trims a surface on that plane
            // with the curves and can return null when they do not bound a region.
            var d = new List<double>();
            foreach (var c in curves)
            {
                if (c == null) continue;
                var a = c.PointAtStart; var b = c.PointAtEnd;
                d.AddRange(new[] { a.X, a.Y, a.Z, b.X, b.Y, b.Z });
            }
            return new Brep(d.ToArray());
        }

        /// <summary>A four-sided face a-b-c-d (edges a→b, b→c, c→d, d→a).</summary>
        public static Brep CreateFromCornerPoints(Point3d a, Point3d b, Point3d c, Point3d d, double tolerance)
        {
            var corners = new[] { a, b, c, d };
            var curves = new List<Curve>();
            for (int i = 0; i < 4; i++)
                curves.Add(new LineCurve(corners[i], corners[(i + 1) % 4]));
            // The tolerance argument is ignored and the corners need not be coplanar. RhinoCommon
            // builds a surface through the four corners and can return null when this fails.
            return CreateTrimmedPlane(Plane.WorldXY, curves);
        }

        public override string ToString() => "Brep(" + Edges.Count + " edges)";
    }

    public class BrepEdge
    {
        internal BrepEdge(Point3d from, Point3d to) { PointAtStart = from; PointAtEnd = to; }

        public Point3d PointAtStart { get; }
        public Point3d PointAtEnd { get; }

        public Curve DuplicateCurve() => new LineCurve(PointAtStart, PointAtEnd);

        public override string ToString() => "BrepEdge(" + PointAtStart + " -> " + PointAtEnd + ")";
    }
}
