/*
 * Clips its child to a rounded rectangle filling the layout slot, reusing Border's CornerRadius
 * and BorderThickness properties through AddOwner so they behave like a Border's. The clip radius
 * uses only the top-left corner and left border, inset by half the border so the clip sits on the
 * border's centre line.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DentalCADScannerControls
{
    public class RoundRectClip : Decorator
    {
        public static readonly DependencyProperty CornerRadiusProperty;
        public static readonly DependencyProperty BorderThicknessProperty;

        static RoundRectClip()
        {
            RoundRectClip.CornerRadiusProperty = Border.CornerRadiusProperty;
            RoundRectClip.BorderThicknessProperty = Border.BorderThicknessProperty;
            Border.CornerRadiusProperty.AddOwner(typeof(RoundRectClip));
            Border.BorderThicknessProperty.AddOwner(typeof(RoundRectClip));
        }

        public CornerRadius CornerRadius
        {
            get { return (CornerRadius)GetValue(Border.CornerRadiusProperty); }
            set { SetValue(Border.CornerRadiusProperty, value); }
        }
        public Thickness BorderThickness
        {
            get { return (Thickness)GetValue(Border.BorderThicknessProperty); }
            set { SetValue(Border.BorderThicknessProperty, value); }
        }

        protected override Geometry GetLayoutClip(Size layoutSlotSize)
        {
            Rect r = new Rect(0, 0, layoutSlotSize.Width, layoutSlotSize.Height);
            // Example: TopLeft 10 and Left 2 give 10 - 1 = 9 for every corner.
            double radius = this.CornerRadius.TopLeft - 0.5 * this.BorderThickness.Left;
            Geometry g = new RectangleGeometry(r, radius, radius);
            // Frozen so the geometry can be shared and not tracked for changes.
            g.Freeze();
            Geometry baseClip = base.GetLayoutClip(layoutSlotSize);
            if (baseClip == null)
                return g;
            // When the base class already clips, the result is the intersection of both areas.
            CombinedGeometry clip = new CombinedGeometry(GeometryCombineMode.Intersect, baseClip, g);
            clip.Freeze();
            return clip;
        }
    }
}
