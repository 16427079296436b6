// Stand-in for the host's 3D viewer library (DentalBaseDotNet): plain objects that keep what is
// set on them. Nothing is rendered.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using DentalData;

namespace DentalBaseDotNet
{
    public enum RetVal { eERR_NOERROR, eERR_FILE }
    public enum MeshFileFormat { BinarySTL, STL_AUTO_PART }
    public enum DrawStyle3D { Normal }
    public enum FeatureLabel { FL_Unknown }
    public enum CloseHoleType { CHT_AutoCloseHoles }
    public enum TextureMaterialMode { TMMReplace }
    public enum PolygonSelectionMode { PSMnone, PSMtwoClicksCreateLinePlus2DRegionBetweenClicks }

    public struct Vec3
    {
        public double x;
        public double y;
        public double z;

        public Vec3(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }

        public static Vec3 AxisZ { get { return new Vec3(0, 0, 1); } }

        public Vec3 GetNormalized()
        {
            double length = Math.Sqrt(x * x + y * y + z * z);
            return length == 0 ? this : this * (1.0 / length);
        }

        public static Vec3 operator *(Vec3 v, double d) { return new Vec3(v.x * d, v.y * d, v.z * d); }
        public static Vec3 operator +(Vec3 a, Vec3 b) { return new Vec3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vec3 operator -(Vec3 a) { return new Vec3(-a.x, -a.y, -a.z); }
    }

    /// <summary>
    /// Row-major 4x4 matrix.
    /// </summary>
    public struct Matrix4
    {
        private double[] m;

        public Matrix4(double[] values) { m = (double[])values.Clone(); }

        public static Matrix4 Zero { get { return new Matrix4(new double[16]); } }

        public static Matrix4 Identity { get { return new Matrix4(new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 }); } }

        private double[] Values { get { return m ?? new double[16]; } }

        public bool isZero { get { return Values.All(v => v == 0); } }

        public bool isNaN_Or_Infinity { get { return Values.Any(v => double.IsNaN(v) || double.IsInfinity(v)); } }

        public Matrix4 Transposed
        {
            get
            {
                double[] t = new double[16];
                for (int r = 0; r < 4; r++)
                    for (int c = 0; c < 4; c++)
                        t[c * 4 + r] = Values[r * 4 + c];
                return new Matrix4(t);
            }
        }

        public Vec3 MultDirMatrix(Vec3 v)
        {
            double[] a = Values;
            return new Vec3(a[0] * v.x + a[1] * v.y + a[2] * v.z, a[4] * v.x + a[5] * v.y + a[6] * v.z, a[8] * v.x + a[9] * v.y + a[10] * v.z);
        }

        public static bool operator ==(Matrix4 a, Matrix4 b) { return a.Values.SequenceEqual(b.Values); }
        public static bool operator !=(Matrix4 a, Matrix4 b) { return !(a == b); }
        public override bool Equals(object obj) { return obj is Matrix4 && this == (Matrix4)obj; }
        public override int GetHashCode() { return Values.Aggregate(17, (h, v) => h * 31 + v.GetHashCode()); }
    }

    public class BoundingBox
    {
        public Vec3 Min;
        public Vec3 Max;
        public Vec3 Center { get { return (Min + Max) * 0.5; } }
    }

    public class PolygonSelectionClick
    {
        public double X;
        public double Y;
    }

    /// <summary>
    /// A mesh or point cloud in the viewer: vertices, triangles (three vertex indices each), a
    /// per-vertex selection and named mesh data strings.
    /// </summary>
    public class ViewerObject : IDisposable
    {
        private readonly Dictionary<string, string> _meshData = new Dictionary<string, string>();

        /// <summary>
        /// The stand-in keeps no link to the scene: nothing is rendered.
        /// </summary>
        public ViewerObject(Scene scene)
        {
        }

        public List<Vec3> Vertices { get; } = new List<Vec3>();
        public List<int> Triangles { get; } = new List<int>();
        public List<bool> Selected { get; } = new List<bool>();
        public bool IsAddedToViewer { get; set; }
        public bool IsDisposed { get; private set; }
        public System.Drawing.Color ColorDiffuse { get; set; } = System.Drawing.Color.White;

        public int VertexCount { get { return Vertices.Count; } }
        public int TriangleCount { get { return Triangles.Count / 3; } }

        public BoundingBox BoundingBox
        {
            get
            {
                BoundingBox box = new BoundingBox();
                if (Vertices.Count > 0)
                {
                    box.Min = new Vec3(Vertices.Min(v => v.x), Vertices.Min(v => v.y), Vertices.Min(v => v.z));
                    box.Max = new Vec3(Vertices.Max(v => v.x), Vertices.Max(v => v.y), Vertices.Max(v => v.z));
                }
                return box;
            }
        }

        public void SetMeshData_String(string key, string value)
        {
            if (value == null)
                _meshData.Remove(key);
            else
                _meshData[key] = value;
        }

        public string GetMeshData_String(string key)
        {
            string value;
            return _meshData.TryGetValue(key, out value) ? value : null;
        }

        public void ClearMesh()
        {
            Vertices.Clear();
            Triangles.Clear();
            Selected.Clear();
        }

        /// <summary>
        /// Removes the vertices whose selection equals the flag, with the triangles that use them.
        /// </summary>
        public void DeleteVertices(bool selected)
        {
            int[] newIndex = new int[Vertices.Count];
            List<Vec3> kept = new List<Vec3>();
            for (int i = 0; i < Vertices.Count; i++)
            {
                bool isSelected = i < Selected.Count && Selected[i];
                newIndex[i] = isSelected == selected ? -1 : kept.Count;
                if (newIndex[i] >= 0)
                    kept.Add(Vertices[i]);
            }
            List<int> triangles = new List<int>();
            for (int t = 0; t + 2 < Triangles.Count; t += 3)
            {
                int a = newIndex[Triangles[t]], b = newIndex[Triangles[t + 1]], c = newIndex[Triangles[t + 2]];
                if (a >= 0 && b >= 0 && c >= 0)
                    triangles.AddRange(new[] { a, b, c });
            }
            ClearMesh();
            Vertices.AddRange(kept);
            Triangles.AddRange(triangles);
        }

        public void InvertMeshOrientation()
        {
            for (int t = 0; t + 2 < Triangles.Count; t += 3)
            {
                int b = Triangles[t + 1];
                Triangles[t + 1] = Triangles[t + 2];
                Triangles[t + 2] = b;
            }
        }

        /// <summary>
        /// Writes the triangles as ASCII STL, or the vertices as "x y z" lines for a point cloud.
        /// </summary>
        public RetVal SaveToFile(MeshFileFormat format, string fileName)
        {
            try
            {
                using (StreamWriter w = new StreamWriter(fileName))
                {
                    Func<Vec3, string> f = v => string.Format(CultureInfo.InvariantCulture, "{0} {1} {2}", v.x, v.y, v.z);
                    if (TriangleCount == 0)
                    {
                        foreach (Vec3 v in Vertices)
                            w.WriteLine(f(v));
                        return RetVal.eERR_NOERROR;
                    }
                    w.WriteLine("solid scan");
                    for (int t = 0; t + 2 < Triangles.Count; t += 3)
                    {
                        w.WriteLine("facet normal 0 0 0\nouter loop");
                        for (int k = 0; k < 3; k++)
                            w.WriteLine("vertex " + f(Vertices[Triangles[t + k]]));
                        w.WriteLine("endloop\nendfacet");
                    }
                    w.WriteLine("endsolid scan");
                }
                return RetVal.eERR_NOERROR;
            }
            catch (IOException)
            {
                return RetVal.eERR_FILE;
            }
            catch (UnauthorizedAccessException)
            {
                return RetVal.eERR_FILE;
            }
        }

        // Viewer-side operations: the stand-in renders nothing, so these keep no state.
        public void InitMeshAccelerators() { }
        public void DestroyMeshAccelerators() { }
        public void ZoomToObject() { }
        public void Refresh(bool p1, bool p2, bool p3, bool p4) { }
        public void SetTexture(int unit, bool enable, ITexture texture) { }
        public void SetTextureMaterialMode(int unit, TextureMaterialMode mode) { }
        public void SetMaterialOverrideForTextures(int unit, bool enable) { }
        public int Backup_FindBackupID() { return -1; }
        public static void Backup_StoreData_And_Synchronize(List<ViewerObject> parts) { }
        public void Backup_MeshOverwriteCurrentAdditionalVertexDataForMeshEditing_CleanupHistoryToSaveMemory() { }

        /// <summary>
        /// Hole closing needs the viewer's mesh kernel; the stand-in closes none.
        /// </summary>
        public int CloseHoles(FeatureLabel l1, FeatureLabel l2, CloseHoleType type, FeatureLabel l3, double maxCircumference, double maxArea)
        {
            return 0;
        }

        public void Dispose()
        {
            IsAddedToViewer = false;
            IsDisposed = true;
        }
    }

    public class ArrowObject : IDisposable
    {
        public Vec3 From;
        public Vec3 To;
        public System.Drawing.Color Color;
        public DrawStyle3D DrawStyle3D { get; set; }
        public int NumberOfMillisecondsUntilObjectIsRemovedFromViewer { get; set; }
        public void Dispose() { }
    }

    public class ITexture
    {
        public System.Drawing.Color Color1;
        public System.Drawing.Color Color2;

        public static ITexture CreateTwoColorTexture1D(Scene scene, System.Drawing.Color c1, System.Drawing.Color c2, bool p4)
        {
            return new ITexture { Color1 = c1, Color2 = c2 };
        }
    }

    /// <summary>
    /// Progress and cancellation of a long viewer or scanner operation.
    /// </summary>
    public class AsyncOperationWatchDog : IDisposable
    {
        public bool CancellationPending { get; private set; }
        public int MainStepCount { get; set; }
        public int ProgressMainStep { get; set; }
        public int SubStepCount { get; set; }
        public int ProgressSubStep { get; set; }
        public void CancelAsync() { CancellationPending = true; }
        public void ResetProgress() { MainStepCount = ProgressMainStep = SubStepCount = ProgressSubStep = 0; }
        public void Dispose() { }
    }

    public class Viewer
    {
        public static int CustomerID { get; set; }
        public static bool CustomerPPU { get; set; }
        public static bool CustomerOutputEncrypted { get; set; }
        public static void LogPrintf(string message) { System.Diagnostics.Trace.WriteLine(message); }
    }
}
