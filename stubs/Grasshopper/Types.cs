// Part of the plain stand-in for Rhino/Grasshopper/GH_IO (not the real product): Grasshopper.Kernel.Types and GH_Convert.
using System;
using System.Globalization;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace Grasshopper.Kernel.Types
{
    /// <summary>A value as Grasshopper carries it in its data trees.</summary>
    public interface IGH_Goo
    {
        string TypeName { get; }
        /// <summary>The plain value inside.</summary>
        object ScriptVariable();
        /// <summary>Takes the value out of <paramref name="source"/> (a goo or a plain value); false when it does not fit.</summary>
        bool CastFrom(object source);
    }

    public interface IGH_GeometricGoo : IGH_Goo { }

    public abstract class GH_Goo<T> : IGH_Goo
    {
        protected T m_value;

        protected GH_Goo() { }

        protected GH_Goo(T value) { m_value = value; }

        public virtual T Value { get => m_value; set => m_value = value; }

        public virtual string TypeName => typeof(T).Name;

        public virtual object ScriptVariable() => m_value;

        /// <summary>
        /// Unlike Grasshopper, whose GH_Goo&lt;T&gt;.CastFrom returns false unless a subclass
        /// overrides it, this stub gives every goo type the shared conversions in GooConvert.TryTo,
        /// secondary ones included.
        /// </summary>
        public virtual bool CastFrom(object source)
        {
            if (GooConvert.TryTo(GooConvert.Raw(source), typeof(T), true, out var result))
            {
                m_value = (T)result;
                return true;
            }
            return false;
        }

        public override string ToString()
        {
            object v = m_value;
            if (v == null) return "<null>";
            return v is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : v.ToString();
        }
    }

    public class GH_Point : GH_Goo<Point3d>, IGH_GeometricGoo
    {
        /// <summary>
        /// Only a parameterless constructor here; Grasshopper's GH_Point also has one that takes a
        /// Point3d.
        /// </summary>
        public GH_Point() { }
        public override string TypeName => "Point";
    }

    public class GH_Vector : GH_Goo<Vector3d>, IGH_GeometricGoo
    {
        public GH_Vector() { }
        public GH_Vector(Vector3d value) : base(value) { }
        public override string TypeName => "Vector";
    }

    public class GH_Line : GH_Goo<Line>, IGH_GeometricGoo
    {
        public GH_Line() { }
        public override string TypeName => "Line";
    }

    public class GH_Arc : GH_Goo<Arc>, IGH_GeometricGoo
    {
        public GH_Arc() { }
        public override string TypeName => "Arc";
    }

    public class GH_Plane : GH_Goo<Plane>, IGH_GeometricGoo
    {
        public GH_Plane() { }
        public override string TypeName => "Plane";
    }

    public class GH_Circle : GH_Goo<Circle>, IGH_GeometricGoo
    {
        public GH_Circle() { }
        public override string TypeName => "Circle";
    }

    public class GH_Curve : GH_Goo<Curve>, IGH_GeometricGoo
    {
        public GH_Curve() { }
        public override string TypeName => "Curve";
    }

    public class GH_Mesh : GH_Goo<Mesh>, IGH_GeometricGoo
    {
        public GH_Mesh() { }
        public override string TypeName => "Mesh";
    }

    public class GH_Brep : GH_Goo<Brep>, IGH_GeometricGoo
    {
        public GH_Brep() { }
        public GH_Brep(Brep value) : base(value) { }
        public override string TypeName => "Brep";
    }

    public class GH_Boolean : GH_Goo<bool>
    {
        public GH_Boolean() { }
        public override string TypeName => "Boolean";
    }

    public class GH_Number : GH_Goo<double>
    {
        public GH_Number() { }
        public override string TypeName => "Number";
    }

    public class GH_Integer : GH_Goo<int>
    {
        public GH_Integer() { }
        public override string TypeName => "Integer";
    }

    public class GH_String : GH_Goo<string>
    {
        public GH_String() { }
        public override string TypeName => "Text";
    }

    /// <summary>Holds any value (what a generic parameter carries).</summary>
    public class GH_ObjectWrapper : GH_Goo<object>
    {
        public GH_ObjectWrapper() { }
        public override string TypeName => "Generic Data";

        public override bool CastFrom(object source)
        {
            m_value = GooConvert.Raw(source);
            return true;
        }
    }

    /// <summary>The conversions behind GH_Convert, CastFrom, parameter wrapping and IGH_DataAccess.</summary>
    internal static class GooConvert
    {
        public static object Raw(object o) => o is IGH_Goo g ? g.ScriptVariable() : o;

        /// <summary>
        /// <paramref name="data"/> (goo or plain) as <paramref name="target"/>: the value itself, the value
        /// out of a goo, a goo made around the value, or (with <paramref name="secondary"/>) a plain conversion.
        /// </summary>
        public static bool TryTo(object data, Type target, bool secondary, out object result)
        {
            result = null;
            if (data == null) return false;
            if (target.IsInstanceOfType(data)) { result = data; return true; }

            if (typeof(IGH_Goo).IsAssignableFrom(target) && !target.IsAbstract && !target.IsInterface)
            {
                var goo = (IGH_Goo)Activator.CreateInstance(target);
                if (!goo.CastFrom(data)) return false;
                result = goo;
                return true;
            }

            object raw = Raw(data);
            if (raw == null) return false;
            if (target.IsInstanceOfType(raw)) { result = raw; return true; }
            if (!secondary) return false;

            try
            {
                if (raw is Line line && target.IsAssignableFrom(typeof(LineCurve))) { result = new LineCurve(line); return true; }
                if (raw is LineCurve lc && target == typeof(Line)) { result = lc.Line; return true; }
                if (raw is Circle circle && target == typeof(Plane)) { result = circle.Plane; return true; }
                if (raw is Arc arc && target == typeof(Plane)) { result = arc.Plane; return true; }
                if (raw is Point3d pt && target == typeof(Vector3d)) { result = new Vector3d(pt.X, pt.Y, pt.Z); return true; }
                if (raw is Vector3d v && target == typeof(Point3d)) { result = new Point3d(v.X, v.Y, v.Z); return true; }
                if (target == typeof(Guid) && raw is string gs && Guid.TryParse(gs, out var g)) { result = g; return true; }
                if (target == typeof(string))
                {
                    result = raw is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : raw.ToString();
                    return true;
                }
                if (target.IsPrimitive && raw is IConvertible)
                {
                    result = Convert.ChangeType(raw, target, CultureInfo.InvariantCulture);
                    return true;
                }
            }
            catch (Exception)
            {
                // not convertible
            }
            return false;
        }
    }
}

namespace Grasshopper.Kernel
{
    /// <summary>Takes the value out of a goo (or the value itself) as the requested type.</summary>
    public static class GH_Convert
    {
        private static bool To<T>(object data, ref T target, GH_Conversion level)
        {
            if (!GooConvert.TryTo(data, typeof(T), level != GH_Conversion.Primary, out var r)) return false;
            target = (T)r;
            return true;
        }

        private static bool ToOut<T>(object data, out T target, GH_Conversion level)
        {
            target = default(T);
            return To(data, ref target, level);
        }

        public static bool ToPoint3d(object data, ref Point3d target, GH_Conversion conversion_level) => To(data, ref target, conversion_level);
        public static bool ToVector3d(object data, ref Vector3d target, GH_Conversion conversion_level) => To(data, ref target, conversion_level);
        public static bool ToLine(object data, ref Line target, GH_Conversion conversion_level) => To(data, ref target, conversion_level);
        public static bool ToArc(object data, ref Arc target, GH_Conversion conversion_level) => To(data, ref target, conversion_level);
        public static bool ToPlane(object data, ref Plane target, GH_Conversion conversion_level) => To(data, ref target, conversion_level);
        public static bool ToCircle(object data, ref Circle target, GH_Conversion conversion_level) => To(data, ref target, conversion_level);
        public static bool ToCurve(object data, ref Curve target, GH_Conversion conversion_level) => To(data, ref target, conversion_level);
        public static bool ToMesh(object data, ref Mesh target, GH_Conversion conversion_level) => To(data, ref target, conversion_level);
        public static bool ToBrep(object data, ref Brep target, GH_Conversion conversion_level) => To(data, ref target, conversion_level);

        public static bool ToBoolean(object data, out bool target, GH_Conversion conversion_level) => ToOut(data, out target, conversion_level);
        public static bool ToDouble(object data, out double target, GH_Conversion conversion_level) => ToOut(data, out target, conversion_level);
        public static bool ToInt32(object data, out int target, GH_Conversion conversion_level) => ToOut(data, out target, conversion_level);
        public static bool ToString(object data, out string target, GH_Conversion conversion_level) => ToOut(data, out target, conversion_level);
    }
}
