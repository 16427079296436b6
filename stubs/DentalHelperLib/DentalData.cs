// Stand-in for the host's scene (the 3D viewer control) and its data settings (DentalData).
// The scene renders nothing; it keeps what is set on it.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using DentalBaseDotNet;

namespace DentalData
{
    public delegate void PolygonSelectionModeDoneHandler(Viewer viewer, List<PolygonSelectionClick> clicks);

    /// <summary>
    /// The settings of the data layer; the same object as DentalConfig.ConfigBase.ApplicationSettings.
    /// </summary>
    public class Config
    {
        public static DentalConfig.ApplicationSettingsProviderCAD ApplicationSettings
        {
            get { return DentalConfig.ConfigBase.ApplicationSettings; }
        }
    }

    /// <summary>
    /// The viewer the scans are shown in; Width, Height and ScreenLocation are its place on the
    /// screen as the host sets them.
    /// </summary>
    public class Scene
    {
        public int Width { get; set; } = 800;
        public int Height { get; set; } = 600;
        public System.Drawing.Point ScreenLocation { get; set; }

        public System.Drawing.Point PointToScreen(System.Drawing.Point p)
        {
            return new System.Drawing.Point(p.X + ScreenLocation.X, p.Y + ScreenLocation.Y);
        }

        public Matrix4 ViewMatrix { get; set; } = Matrix4.Identity;
        public Vec3 ViewDirection { get { return -ViewMatrix.Transposed.MultDirMatrix(Vec3.AxisZ); } }
        public PolygonSelectionMode PolygonSelectionMode { get; set; }
        public List<PolygonSelectionClick> PolygonSelectionClicks { get; } = new List<PolygonSelectionClick>();
        public List<string> TextMarkers { get; } = new List<string>();
        public List<ArrowObject> Arrows { get; } = new List<ArrowObject>();
        public ObservableCollection<DentalConfig.ImplantPositionMarker> Markers { get; } = new ObservableCollection<DentalConfig.ImplantPositionMarker>();
        public System.Drawing.Bitmap UnderlayImage { get; private set; }

        public event PolygonSelectionModeDoneHandler OnPolygonSelectionModeDone;

        /// <summary>
        /// Ends the polygon the user draws; the viewer reports the clicks made.
        /// </summary>
        public void PolygonSelectionModeFinishCurrent(bool apply)
        {
            List<PolygonSelectionClick> clicks = new List<PolygonSelectionClick>(PolygonSelectionClicks);
            PolygonSelectionClicks.Clear();
            if (apply && OnPolygonSelectionModeDone != null)
                OnPolygonSelectionModeDone(null, clicks);
        }

        public ArrowObject AddArrowMarker(Vec3 from, Vec3 to, System.Drawing.Color color)
        {
            ArrowObject arrow = new ArrowObject { From = from, To = to, Color = color };
            Arrows.Add(arrow);
            return arrow;
        }

        public void AddTextMarker(Vec3 position, string text, double size, System.Drawing.Color color)
        {
            TextMarkers.Add(text);
        }

        public void SetOverlayOrUnderlayImagePosition(bool overlay, int position, System.Drawing.Bitmap image)
        {
            UnderlayImage = image;
        }

        /// <summary>
        /// Selected vertices per part.
        /// </summary>
        public Dictionary<ViewerObject, int> PolygonSelectionCountVertexSelections(List<ViewerObject> parts, int p2)
        {
            return parts.ToDictionary(p => p, p => p.Selected.Count(s => s));
        }

        /// <summary>
        /// state 1 selects all vertices, 0 none, -1 inverts the selection.
        /// </summary>
        public void PolygonSelectionResetVertexSelection(List<ViewerObject> parts, int state, int p3)
        {
            foreach (ViewerObject part in parts)
            {
                for (int i = 0; i < part.VertexCount; i++)
                {
                    bool old = i < part.Selected.Count && part.Selected[i];
                    bool now = state == 1 || (state == -1 && !old);
                    if (i < part.Selected.Count) part.Selected[i] = now; else part.Selected.Add(now);
                }
            }
        }

        /// <summary>
        /// Deletes the selected vertices, or with invert the unselected ones.
        /// </summary>
        public void PolygonSelectionDeleteVertices(List<ViewerObject> parts, bool invert, bool p3, int p4)
        {
            foreach (ViewerObject part in parts)
                part.DeleteVertices(!invert);
        }

        // Projection of the drawn polygon, hole closing and redraws need the renderer; the
        // stand-in has none, so they change nothing.
        public void PolygonSelectionApplyToViewerObjectVertexSelection(List<PolygonSelectionClick> clicks, List<ViewerObject> parts, int p3, int p4, int p5) { }
        public void PolygonSelectionDivideParts(List<ViewerObject> parts, List<PolygonSelectionClick> clicks, bool p3, int p4) { }
        public int PolygonSelectionCloseHoles(List<ViewerObject> parts, bool byCurvature, bool p3, int p4, bool p5) { return 0; }
        public void PolygonSelectonPrepareAcceleration() { }
        public void EnforceDrawNow() { }
        public void ZoomToFullScene() { }
    }
}
