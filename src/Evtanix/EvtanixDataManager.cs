using System;
using System.Collections.Generic;
using System.Linq;

using System.Runtime.InteropServices;
using System.IO;
using Grasshopper.Kernel;
using Rhino.Geometry;
using Grasshopper.Kernel.Types;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Reflection;

namespace Evtanix
{
    /// <summary>
    /// 值类型数据相关的方法
    /// </summary>
    public class EvtanixDataManager
    {
        /// <summary>
        /// 将Grasshopper点类型 转化为 IntPtr。
        /// 
        /// IntPtr是个句柄， Marshal.AllocHGlobal 用来给 IntPtr 在Win32非托管内存堆开辟空间。Marshal.SizeOf 计算物件的大小。
        /// Marshal.StructureToPtr 将托管物件复制到内存区域 IntPtr.
        /// </summary>
        /// <param name="ghPointItem">Grasshopper点对象，存储数据类型为Rhino.Geometry.Point3d</param>
        /// <returns>返回点对象的IntPtr，数据类型为长整数， C#中用nint命名</returns>
        public static nint ConvertGhPointToIntPtr(GH_Point ghPointItem)
        {
            Point3d pt = new Point3d();
            // If the conversion fails, pt keeps its default of (0,0,0), and that value is what
            // gets copied out.
            GH_Convert.ToPoint3d(ghPointItem, ref pt, GH_Conversion.Both);
            // Nothing here frees this block. It stays allocated until it is released with
            // Marshal.FreeHGlobal.
            nint intPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Point3d)));
            // The block is freshly allocated and holds no earlier structure, so there is nothing
            // to delete first.
            Marshal.StructureToPtr(pt, intPtr, false);
            return intPtr;
        }

        /// <summary>
        /// Convert the GH_Curve to IntPtr.
        /// </summary>
        /// <param name="ghCurveItem">the GH_Curve of grasshopper, inside it stored the Rihno Geom data type value.</param>
        /// <returns>The native pointer of the curve.</returns>
        public static nint ConvertGHCurveToIntPtr(GH_Curve ghCurveItem)
        {
            Curve spineCurve = null;
            // A null or unconvertible input leaves spineCurve null, and the GetType call below
            // then throws NullReferenceException.
            GH_Convert.ToCurve(ghCurveItem, ref spineCurve, GH_Conversion.Both);
            Type type = spineCurve.GetType();
            // m_ptr is private to Rhino.Runtime.CommonObject, and GetField does not return private
            // fields of base classes, so the walk has to reach the declaring type. The Object
            // check stops the walk if CommonObject is never found.
            while (type != typeof(Rhino.Runtime.CommonObject))
            {
                type = type.BaseType;
                if (type == typeof(Object))
                    break;
            }

            FieldInfo mptr = type.GetField("m_ptr", BindingFlags.Instance | BindingFlags.NonPublic);
            if (mptr != null)
            {
                // This returns the wrapper's own native pointer as is. No native copy is made
                // here.
                return (nint)mptr.GetValue(spineCurve);
            }

            // IntPtr.Zero means the field was not found on the type that was reached.
            return IntPtr.Zero;
        }

        /// <summary>
        /// Convert the GH_Mesh to IntPtr.
        /// </summary>
        /// <param name="ghMeshItem">the GH_Mesh of grasshopper, inside it stored the Rihno Geom data type value.</param>
        /// <returns>The native pointer of the mesh.</returns>
        public static nint ConvertGHMeshToIntPtr(GH_Mesh ghMeshItem)
        {
            Mesh evtanixMesh = null;
            GH_Convert.ToMesh(ghMeshItem, ref evtanixMesh, GH_Conversion.Both);
            // The same walk to CommonObject as in ConvertGHCurveToIntPtr. A failed conversion
            // leaves evtanixMesh null, and this line then throws.
            Type type = evtanixMesh.GetType();
            while (type != typeof(Rhino.Runtime.CommonObject))
            {
                type = type.BaseType;
                if (type == typeof(Object))
                    break;
            }

            FieldInfo mptr = type.GetField("m_ptr", BindingFlags.Instance | BindingFlags.NonPublic);
            if (mptr != null)
            {
                return (nint)mptr.GetValue(evtanixMesh);
            }

            return IntPtr.Zero;
        }

        /// <summary>
        /// Convert the GH_Brep to IntPtr.
        /// </summary>
        /// <param name="ghBrepItem">the GH_Brep of grasshopper, inside it stored the Rihno Geom data type value.</param>
        /// <returns>The native pointer of the brep.</returns>
        public static nint ConvertGHBrepToIntPtr(GH_Brep ghBrepItem)
        {
            Brep evtanixBrep = null;
            GH_Convert.ToBrep(ghBrepItem, ref evtanixBrep, GH_Conversion.Both);
            // The same walk to CommonObject as for curves and meshes. A failed conversion leaves
            // evtanixBrep null, and this line then throws.
            Type type = evtanixBrep.GetType();
            while (type != typeof(Rhino.Runtime.CommonObject))
            {
                type = type.BaseType;
                if (type == typeof(Object))
                    break;
            }

            FieldInfo mptr = type.GetField("m_ptr", BindingFlags.Instance | BindingFlags.NonPublic);
            if (mptr != null)
            {
                return (nint)mptr.GetValue(evtanixBrep);
            }

            return IntPtr.Zero;
        }

        /// <summary>
        /// Convert the GH_Line to IntPtr.
        /// </summary>
        /// <param name="ghLineItem">The GH_Line of grasshopper, inside it stored the Rihno Geom data type value.</param>
        /// <returns>The IntPtr of GH_Line.</returns>
        public static nint ConvertGhLineToIntPtr(GH_Line ghLineItem)
        {
            Line line = new Line();
            GH_Convert.ToLine(ghLineItem, ref line, GH_Conversion.Both);
            // Like the point version, this block stays allocated until it is released with
            // Marshal.FreeHGlobal.
            nint intPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Line)));
            Marshal.StructureToPtr(line, intPtr, false);
            return intPtr;
        }

        /// <summary>
        /// Convert the GH_Arc to IntPtr.
        /// </summary>
        /// <param name="ghArcItem">The GH_Arc of grasshopper, inside it stored the Rihno Geom data type value.</param>
        /// <returns>The IntPtr of GH_Arc.</returns>
        public static nint ConvertGhArcToIntPtr(GH_Arc ghArcItem)
        {
            Arc arc = new Arc();
            GH_Convert.ToArc(ghArcItem, ref arc, GH_Conversion.Both);
            // A separate AllocHGlobal block per arc that is never freed here.
            nint intPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Arc)));
            Marshal.StructureToPtr(arc, intPtr, false);
            return intPtr;
        }

        /// <summary>
        /// Convert the GH_Plane to IntPtr.
        /// </summary>
        /// <param name="ghPlaneItem">The GH_Plane of grasshopper, inside it stored the Rihno Geom data type value.</param>
        /// <returns>The IntPtr of GH_Plane.</returns>
        public static nint ConvertGhPlaneToIntPtr(GH_Plane ghPlaneItem)
        {
            Plane plane = new Plane();
            GH_Convert.ToPlane(ghPlaneItem, ref plane, GH_Conversion.Both);
            // A separate AllocHGlobal block per plane that is never freed here.
            nint intPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Plane)));
            Marshal.StructureToPtr(plane, intPtr, false);
            return intPtr;
        }

        /// <summary>
        /// Convert the GH_Vector to IntPtr.
        /// </summary>
        /// <param name="ghVectorItem">The GH_Vector of grasshopper, inside it stored the Rihno Geom data type value.</param>
        /// <returns>The IntPtr of GH_Vector.</returns>
        public static nint ConvertGhVectorToIntPtr(GH_Vector ghVectorItem)
        {
            Vector3d vector = new Vector3d();
            GH_Convert.ToVector3d(ghVectorItem, ref vector, GH_Conversion.Both);
            // A separate AllocHGlobal block per vector that is never freed here.
            nint intPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Vector3d)));
            Marshal.StructureToPtr(vector, intPtr, false);
            return intPtr;
        }

        /// <summary>
        /// Convert the GH_Circle to IntPtr.
        /// </summary>
        /// <param name="ghCircleItem">The GH_Circle of grasshopper, inside it stored the Rihno Geom data type value.</param>
        /// <returns>The IntPtr of GH_Circle.</returns>
        public static nint ConvertGhCircleToPtr(GH_Circle ghCircleItem)
        {
            Circle circle = new Circle();
            GH_Convert.ToCircle(ghCircleItem, ref circle, GH_Conversion.Both);
            // A separate AllocHGlobal block per circle that is never freed here.
            nint intPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Circle)));
            Marshal.StructureToPtr(circle, intPtr, false);
            return intPtr;
        }

        /// <summary>
        /// Convert the GH_Boolean to bool.
        /// </summary>
        /// <param name="ghBoolValue">The GH_Boolean of grasshopper.</param>
        /// <returns>The bool value of GH_Boolean.</returns>
        public static bool ConvertGhBoolToBool(GH_Boolean ghBoolValue)
        {
            bool boolValue = false;
            GH_Convert.ToBoolean(ghBoolValue, out boolValue, GH_Conversion.Both);
            return boolValue;
        }

        /// <summary>
        /// Convert the GH_Number to double.
        /// </summary>
        /// <param name="ghDouble">The GH_Number of grasshopper.</param>
        /// <returns>The double value of GH_Number.</returns>
        public static double ConvertGHDoubleToDouble(GH_Number ghDouble)
        {
            double doubleValue = 0;
            GH_Convert.ToDouble(ghDouble, out doubleValue, GH_Conversion.Both);
            return doubleValue;
        }

        /// <summary>
        /// Convert the GH_Integer to int.
        /// </summary>
        /// <param name="ghInt">The GH_Integer of grasshopper.</param>
        /// <returns>The int value of GH_Integer.</returns>
        public static int ConvertGHIntToInt(GH_Integer ghInt)
        {
            int value = 0;
            GH_Convert.ToInt32(ghInt, out value, GH_Conversion.Both);
            return value;
        }

        /// <summary>
        /// Convert the GH_String to string.
        /// </summary>
        /// <param name = "ghString"> The GH_String of grasshopper.</param>
        /// <returns>The string from GH_String</returns>
        public static string ConvertGHStringToString(GH_String ghString)
        {
            string valueString = string.Empty;
            GH_Convert.ToString(ghString, out valueString, GH_Conversion.Both);
            return valueString;
        }

        /// <summary>
        /// Get some struct objects from unmanaged memory.
        /// </summary>
        /// <typeparam name="T">The type of the object to be converted.</typeparam>
        /// <param name="componentGuidStr">The gh slot component guid str.</param>
        /// <param name="instanceGuidStr">The gh slot instance guid str.</param>
        /// <param name="size">the count of the geom objects to be converted.</param>
        /// <returns>An array of the converted objects.</returns>
        internal static T[] GetObjectArrFromUnmanagedRegion<T>(string componentGuidStr, string instanceGuidStr, int size)
        {
            // The key is wrapped in braces exactly as SendData wraps it, so sender and receiver
            // use the same string. A string that already has braces would become "{{...}}" and
            // would not match.
            componentGuidStr = '{' + componentGuidStr + '}';
            instanceGuidStr = '{' + instanceGuidStr + '}';
            T[] objects = new T[size];
            IntPtr data = UnsafeEvtanixDiapatcherMethods.ReceiveRhinoObject(componentGuidStr, instanceGuidStr, size);
            nint pFree = data;
            // A zero pointer means nothing is stored under this key. The caller gets null, not an
            // empty array, and nothing is freed.
            if (data == IntPtr.Zero)
                return null;
            // The structs lie back to back. A Point3d is three doubles, or 24 bytes, so element i
            // starts at i * 24 bytes from the start.
            for (int i = 0; i < size; ++i)
            {
                // PtrToStructure copies into managed memory, so the array stays valid after the
                // region is freed below.
                objects[i] = (T)Marshal.PtrToStructure(data, typeof(T));
                data += Marshal.SizeOf(typeof(T));
            }

            // pFree still holds the start of the block. data has already been advanced past the
            // last element.
            UnsafeEvtanixDiapatcherMethods.FreeRhinoObjectHandler(pFree);
            return objects;
        }

        /// <summary>
        /// Get some point objects from unmanaged memory.
        /// </summary>
        /// <param name="componentGuidStr">The gh slot component guid str.</param>
        /// <param name="instanceGuidStr">The gh slot instance guid str.</param>
        /// <param name="size">the count of the geom objects to be converted.</param>
        /// <returns>An array of the converted objects.</returns>
        internal static Point3d[] GetPoints(
            string componentGuidStr, string instanceGuidStr, int size)
        {
            return GetObjectArrFromUnmanagedRegion<Point3d>(componentGuidStr, instanceGuidStr, size);
        }

        /// <summary>
        /// Get some arc objects from unmanaged memory.
        /// </summary>
        /// <param name="componentGuidStr">The gh slot component guid str.</param>
        /// <param name="instanceGuidStr">The gh slot instance guid str.</param>
        /// <param name="size">the count of the geom objects to be converted.</param>
        /// <returns>An array of the converted objects.</returns>
        internal static Arc[] GetArcs(
            string componentGuidStr, string instanceGuidStr, int size)
        {
            return GetObjectArrFromUnmanagedRegion<Arc>(componentGuidStr, instanceGuidStr, size);
        }

        /// <summary>
        /// Get some planes objects from unmanaged memory.
        /// </summary>
        /// <param name="componentGuidStr">The gh slot component guid str.</param>
        /// <param name="instanceGuidStr">The gh slot instance guid str.</param>
        /// <param name="size">the count of the geom objects to be converted.</param>
        /// <returns>An array of the converted objects.</returns>
        internal static Plane[] GetPlanes(
            string componentGuidStr, string instanceGuidStr, int size)
        {
            return GetObjectArrFromUnmanagedRegion<Plane>(componentGuidStr, instanceGuidStr, size);
        }

        /// <summary>
        /// Get some vector3d objects from unmanaged memory.
        /// </summary>
        /// <param name="componentGuidStr">The gh slot component guid str.</param>
        /// <param name="instanceGuidStr">The gh slot instance guid str.</param>
        /// <param name="size">the count of the geom objects to be converted.</param>
        /// <returns>An array of the converted objects.</returns>
        internal static Vector3d[] GetVectors(
            string componentGuidStr, string instanceGuidStr, int size)
        {
            return GetObjectArrFromUnmanagedRegion<Vector3d>(componentGuidStr, instanceGuidStr, size);
        }

        /// <summary>
        /// Get some line objects from unmanaged memory.
        /// </summary>
        /// <param name="componentGuidStr">The gh slot component guid str.</param>
        /// <param name="instanceGuidStr">The gh slot instance guid str.</param>
        /// <param name="size">the count of the geom objects to be converted.</param>
        /// <returns>An array of the converted objects.</returns>
        internal static Line[] GetLines(
            string componentGuidStr, string instanceGuidStr, int size)
        {
            return GetObjectArrFromUnmanagedRegion<Line>(componentGuidStr, instanceGuidStr, size);
        }

        /// <summary>
        /// Get some circle objects from unmanaged memory.
        /// </summary>
        /// <param name="componentGuidStr">The gh slot component guid str.</param>
        /// <param name="instanceGuidStr">The gh slot instance guid str.</param>
        /// <param name="size">the count of the geom objects to be converted.</param>
        /// <returns>An array of the converted objects.</returns>
        internal static Circle[] GetCircles(
           string componentGuidStr, string instanceGuidStr, int size)
        {
            return GetObjectArrFromUnmanagedRegion<Circle>(componentGuidStr, instanceGuidStr, size);
        }

        /// <summary>
        /// Get curve objects from unmanaged memory.
        /// </summary>
        /// <param name="componentGuidStr">The gh slot component guid str.</param>
        /// <param name="instanceGuidStr">The gh slot instance guid str.</param>
        /// <param name="size">the count of the geom objects to be converted.</param>
        /// <returns>An array of the converted objects.</returns>
        internal static Curve[] GetCurves(
             string componentGuidStr, string instanceGuidStr, int size)
        {
            componentGuidStr = '{' + componentGuidStr + '}';
            instanceGuidStr = '{' + instanceGuidStr + '}';
            Curve[] curves = new Curve[size];
            IntPtr data = UnsafeEvtanixDiapatcherMethods.ReceiveRhinoObject(componentGuidStr, instanceGuidStr, size);
            nint pFree = data;
            if (data == IntPtr.Zero)
                return null;
            for (int i = 0; i < size; ++i)
            {
                // Each entry is a native pointer rather than a struct, so the step is IntPtr.Size,
                // which is 8 bytes in a 64-bit process.
                nint objPtr = (nint)Marshal.PtrToStructure(data, typeof(IntPtr));
                var curve = new LineCurve();

                Type type = curve.GetType();
                // LineCurve → Curve → GeometryBase → CommonObject: three hops reach the type that
                // declares m_ptr. If the field is not found, the wrapper keeps its own native
                // object.
                FieldInfo mptr = type.BaseType.BaseType.BaseType.GetField("m_ptr", BindingFlags.Instance | BindingFlags.NonPublic);
                if (mptr != null)
                    mptr.SetValue(curve, objPtr);
                curves[i] = curve;

                data += Marshal.SizeOf(typeof(IntPtr));
            }

            // This is freed only after every entry has been read. data no longer points at the
            // start of the block.
            UnsafeEvtanixDiapatcherMethods.FreeRhinoObjectHandler(pFree);
            return curves;
        }

        /// <summary>
        /// Get brep objects from unmanaged memory.
        /// </summary>
        /// <param name="componentGuidStr">The gh slot component guid str.</param>
        /// <param name="instanceGuidStr">The gh slot instance guid str.</param>
        /// <param name="size">the count of the geom objects to be converted.</param>
        /// <returns>An array of the converted objects.</returns>
        internal static Brep[] GetBreps(
            string componentGuidStr, string instanceGuidStr, int size)
        {
            componentGuidStr = '{' + componentGuidStr + '}';
            instanceGuidStr = '{' + instanceGuidStr + '}';
            Brep[] breps = new Brep[size];
            IntPtr data = UnsafeEvtanixDiapatcherMethods.ReceiveRhinoObject(componentGuidStr, instanceGuidStr, size);
            if (data == IntPtr.Zero)
                return null;
            nint pFree = data;
            for (int i = 0; i < size; ++i)
            {
                nint objPtr = (nint)Marshal.PtrToStructure(data, typeof(IntPtr));
                // The pointer advances before the zero check, so a null entry is skipped without
                // shifting the entries after it. breps[i] stays null for that entry.
                data += Marshal.SizeOf(typeof(IntPtr));
                if (objPtr == IntPtr.Zero)
                    continue;

                Brep evtanixBrep = new Brep();
                Type type = evtanixBrep.GetType();
                // Brep → GeometryBase → CommonObject: two hops reach the type that declares m_ptr.
                FieldInfo mptr = type.BaseType.BaseType.GetField("m_ptr", BindingFlags.Instance | BindingFlags.NonPublic);
                if (mptr != null)
                    mptr.SetValue(evtanixBrep, objPtr);

                //——获取只有一个面的Brep上面所有的边界线
                var curves = evtanixBrep.Edges.Select(q => q.DuplicateCurve()).ToList();
                // A Brep with no edges makes curves[0] throw ArgumentOutOfRangeException.
                var firstCurve = curves[0];
                var startPoint = firstCurve.PointAtStart;
                var endPoint = firstCurve.PointAtEnd;
                var firstStartTangent = firstCurve.TangentAtStart;

                //——找到平且之间相连的其他曲线
                Plane worldXY = Plane.WorldXY;
                var usedIndex = new List<int>();
                usedIndex.Add(0);
                // Edges are chained end to start, using a 0.1 tolerance, until the chain returns
                // to the first edge's start point. Each pass adds at most one edge.
                while (endPoint.DistanceTo(startPoint) > 0.1)
                {
                    int usedBefore = usedIndex.Count;
                    for (int t = 0; t < curves.Count; t++)
                    {
                        if (usedIndex.Contains(t))
                            continue;
                        var curve = curves[t];
                        var curveStart = curve.PointAtStart;
                        var curveEnd = curve.PointAtEnd;
                        var curveTanStart = curve.TangentAtStart;
                        // IsParallelTo returns 0 only for non-parallel vectors. The plane is then
                        // spanned by the first tangent and this tangent at startPoint. If every
                        // tangent is parallel, the plane stays WorldXY.
                        if (firstStartTangent.IsParallelTo(curveTanStart) == 0)
                            worldXY = new Plane(startPoint, firstStartTangent, curveTanStart);

                        if (curveStart.DistanceTo(endPoint) < 0.1)
                        {
                            // The edge already runs the right way. Its end becomes the point the
                            // next edge must touch.
                            endPoint = curveEnd;
                            usedIndex.Add(t);
                            break;
                        }
                        else if (curveEnd.DistanceTo(endPoint) < 0.1)
                        {
                            // The edge runs backwards, so it is reversed to keep the chain's
                            // direction consistent.
                            endPoint = curveStart;
                            curve.Reverse();
                            usedIndex.Add(t);
                            break;
                        }
                    }
                    // No edge joined in this pass. Stopping here prevents an endless loop on an
                    // open boundary.
                    if (usedIndex.Count == usedBefore)
                        break;//——没有相连的曲线，边界不闭合
                }//——出while处理完毕一个闭合面片

                // usedIndex is in chain order, so the boundary curves join head to tail.
                var boundaryCurves = new List<Curve>();
                for (int a = 0; a < usedIndex.Count; a++)
                    boundaryCurves.Add(curves[usedIndex[a]]);

                // CreateTrimmedPlane returns null when it cannot build the Brep, and that null is
                // stored as is.
                var trimmedBrep = Brep.CreateTrimmedPlane(worldXY, boundaryCurves);
                breps[i] = trimmedBrep;
            }

            UnsafeEvtanixDiapatcherMethods.FreeRhinoObjectHandler(pFree);
            return breps;
        }

        /// <summary>
        /// Get mesh objects from unmanaged memory.
        /// </summary>
        /// <param name="componentGuidStr">The gh slot component guid str.</param>
        /// <param name="instanceGuidStr">The gh slot instance guid str.</param>
        /// <param name="size">the count of the geom objects to be converted.</param>
        /// <returns>An array of the converted objects.</returns>
        internal static Mesh[] GetMeshes(
            string componentGuidStr, string instanceGuidStr, int size)
        {
            componentGuidStr = '{' + componentGuidStr + '}';
            instanceGuidStr = '{' + instanceGuidStr + '}';
            Mesh[] meshes = new Mesh[size];
            IntPtr data = UnsafeEvtanixDiapatcherMethods.ReceiveRhinoObject(componentGuidStr, instanceGuidStr, size);
            if (data == IntPtr.Zero)
                return null;
            nint pFree = data;
            for (int i = 0; i < size; ++i)
            {
                // Unlike GetBreps, this does not skip zero entries. Every slot gets a Mesh,
                // whatever pointer is stored.
                nint objPtr = (nint)Marshal.PtrToStructure(data, typeof(IntPtr));
                Mesh mesh = new Mesh();
                Type type = mesh.GetType();
                // Mesh → GeometryBase → CommonObject: two hops reach the type that declares m_ptr.
                FieldInfo mptr = type.BaseType.BaseType.GetField("m_ptr", BindingFlags.Instance | BindingFlags.NonPublic);
                if (mptr != null)
                    mptr.SetValue(mesh, objPtr);
                meshes[i] = mesh;
                data += Marshal.SizeOf(typeof(IntPtr));
            }

            UnsafeEvtanixDiapatcherMethods.FreeRhinoObjectHandler(pFree);
            return meshes;
        }

        /// <summary>
        /// 深度克隆一个对象
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="source"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentException"></exception>
        public static T Clone<T>(T source)
        {
            // This checks the static type T, not the runtime type. A non-serializable value held
            // in a serializable T still fails inside Serialize.
            if (!typeof(T).IsSerializable)
            {
                throw new ArgumentException("The type must be serializable.", "source");
            }

            // Don't serialize a null object, simply return the default for that object
            if (Object.ReferenceEquals(source, null))
            {
                // The type check runs first, so a null of a non-serializable T still throws
                // ArgumentException.
                return default(T);
            }

            IFormatter formatter = new BinaryFormatter();
            using (Stream stream = new MemoryStream())
            {
                formatter.Serialize(stream, source);
                // The stream is rewound after writing so that Deserialize reads from the first
                // byte.
                stream.Seek(0, System.IO.SeekOrigin.Begin);
                return (T)formatter.Deserialize(stream);
            }
        }
        /// <summary>
        /// 序列化成字符串
        /// 可以发送出去
        /// </summary>
        /// <param name="source">要序列化的对象</param>
        /// <returns></returns>
        public static string SerializeObjects<T>(T source)
        {
            // There is no null check here. A null source reaches Serialize directly.
            if (!typeof(T).IsSerializable)
            {
                throw new ArgumentException("The type must be serializable.", "source");
            }

            IFormatter formatter = new BinaryFormatter();
            MemoryStream stream = new MemoryStream();
            using (stream)
            {
                formatter.Serialize(stream, source);
                // Base64 lets the binary payload travel as a string: every 3 bytes become 4
                // characters, so 30 bytes become 40.
                return Convert.ToBase64String(stream.ToArray());

            }
        }

        /// <summary>
        /// 从字符串中反序列化
        /// 可以从普通字符串
        /// </summary>
        /// <param name="value">要序列化的字符</param>
        /// <returns></returns>
        public static T DeSerializeObjects<T>(string value)
        {
            IFormatter formatter = new BinaryFormatter();
            // Input that is not Base64 throws FormatException here.
            Stream stream = new MemoryStream(Convert.FromBase64String(value));
            // The cast throws InvalidCastException if the payload's type is not T.
            return (T)formatter.Deserialize(stream);
        }
    }
}
