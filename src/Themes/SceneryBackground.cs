/*
 * Builds a frozen background brush by stacking full-size rectangles in a unit square: a solid base
 * color, a radial gradient centred near and below the bottom-right corner, and, in dark mode only,
 * a second radial layer. The gradient stops are partly transparent, so each layer blends over the
 * ones beneath. Because the Viewbox and Viewport are both the unit rectangle and Stretch is Fill,
 * the drawing scales to any target size.
 */
using System.Windows;
using System.Windows.Media;

namespace LorveDor.Installer.Themes;

internal static class SceneryBackground
{
    internal static Brush CreateGradientBackground(bool isDarkTheme)
    {
        Rect rect = new Rect(0, 0, 1, 1);
        DrawingGroup drawingGroup = new DrawingGroup();

        Color baseColor = isDarkTheme ? Color.FromRgb(7, 0, 25) : Colors.White;
        SolidColorBrush baseBrush = new SolidColorBrush(baseColor);
        drawingGroup.Children.Add(new GeometryDrawing(baseBrush, null, new RectangleGeometry(rect)));

        RadialGradientBrush radialGradientBrush = new RadialGradientBrush
        {
            Center = new Point(0.9016, 1.1413),
            GradientOrigin = new Point(0.9016, 1.1413),
            RadiusX = 1.3107,
            RadiusY = 1.3433,
            MappingMode = BrushMappingMode.RelativeToBoundingBox
        };

        if (isDarkTheme)
        {
            radialGradientBrush.GradientStops.Add(new GradientStop(Color.FromArgb(122, 71, 99, 235), 0.0));
            radialGradientBrush.GradientStops.Add(new GradientStop(Color.FromArgb(184, 6, 26, 107), 1.0));
        }
        else
        {
            radialGradientBrush.GradientStops.Add(new GradientStop(Color.FromArgb(163, 255, 240, 194), 0.0));
            radialGradientBrush.GradientStops.Add(new GradientStop(Color.FromArgb(204, 178, 197, 251), 1.0));
        }

        drawingGroup.Children.Add(new GeometryDrawing(radialGradientBrush, null, new RectangleGeometry(rect)));

        if (isDarkTheme)
        {
            RadialGradientBrush radialGradientBrush3 = new RadialGradientBrush
            {
                Center = new Point(0.8246, 0.9818),
                GradientOrigin = new Point(0.8246, 0.9818),
                RadiusX = 0.9684,
                RadiusY = 0.955,
                MappingMode = BrushMappingMode.RelativeToBoundingBox
            };
            radialGradientBrush3.GradientStops.Add(new GradientStop(Color.FromArgb(163, 66, 66, 215), 0.0));
            // The outer stop has zero alpha, so this layer fades out completely at its edge.
            radialGradientBrush3.GradientStops.Add(new GradientStop(Color.FromArgb(0, 64, 36, 143), 1.0));

            drawingGroup.Children.Add(new GeometryDrawing(radialGradientBrush3, null, new RectangleGeometry(rect)));
        }

        DrawingBrush drawingBrush = new DrawingBrush(drawingGroup)
        {
            Stretch = Stretch.Fill,
            Viewbox = rect,
            Viewport = rect
        };

        // Freezing makes the brush read-only, so it can be shared across elements and threads
        // without copying.
        drawingBrush.Freeze();
        return drawingBrush;
    }
}
