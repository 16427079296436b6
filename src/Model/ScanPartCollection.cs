using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DentalBaseDotNet;

namespace DentalCADScannerControls.Model
{
    /// <summary>
    /// The captured parts of one scan definition, in the order they were added. The newest part is
    /// the tail. Showing and hiding is done on the meshes' IsAddedToViewer; since parts share mesh
    /// lists, every rule hides everything first and then shows what stays.
    /// </summary>
    public class ScanPartCollection : IEnumerable<ScanPart>
    {
        private readonly List<ScanPart> _parts = new List<ScanPart>();

        public void Add(ScanPart part)
        {
            _parts.Add(part);
        }

        public bool Remove(ScanPart part)
        {
            return _parts.Remove(part);
        }

        /// <summary>
        /// The newest part, or null when there is none.
        /// </summary>
        public ScanPart Tail
        {
            get { return _parts.Count == 0 ? null : _parts[_parts.Count - 1]; }
        }

        public bool IsTailOfType(params ScanPartType[] types)
        {
            ScanPart tail = Tail;
            return tail != null && types.Contains(tail.PartType);
        }

        public void HideAll()
        {
            foreach (ScanPart part in _parts)
                Show(part, false);
        }

        public void HideExceptLast()
        {
            HideAll();
            if (Tail != null)
                Show(Tail, true);
        }

        /// <summary>
        /// Shows only the parts of the given type.
        /// </summary>
        public void HideExcept(ScanPartType type)
        {
            HideAll();
            foreach (ScanPart part in _parts.Where(p => p.PartType == type))
                Show(part, true);
        }

        private static void Show(ScanPart part, bool visible)
        {
            if (part.MeshData == null)
                return;
            foreach (ViewerObject vo in part.MeshData)
            {
                if (vo != null)
                    vo.IsAddedToViewer = visible;
            }
        }

        public IEnumerator<ScanPart> GetEnumerator()
        {
            return _parts.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
