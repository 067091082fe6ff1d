// Stand-in for RhinoCommon's Rhino.Display: a DisplayPipeline that draws nothing but records every
// call (method, geometry, colour, thickness or size, text) in Drawn, so a host can read back what a
// component drew; a RhinoViewport with a fixed top view (world X right, Y up, PixelsPerUnit pixels
// per unit, CameraTarget at the centre of the client area); the PointStyle enum; and Text3d.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Display
{
    public enum PointStyle
    {
        ActivePoint,
        RoundActivePoint,
    }

    public class RhinoViewport
    {
        public Size Size { get; set; } = new Size(1000, 800);
        public Point3d CameraTarget { get; set; } = Point3d.Origin;
        public double PixelsPerUnit { get; set; } = 1.0;

        /// <summary>The client (pixel) position of a world point, seen from the top: y grows downwards.</summary>
        public Point2d WorldToClient(Point3d worldPoint)
        {
            if (!worldPoint.IsValid) return Point2d.Unset;
            return new Point2d(
                Size.Width / 2.0 + (worldPoint.X - CameraTarget.X) * PixelsPerUnit,
                Size.Height / 2.0 - (worldPoint.Y - CameraTarget.Y) * PixelsPerUnit);
        }
    }

    public class DisplayPipeline
    {
        /// <summary>One recorded draw call (the list of them is Drawn).</summary>
        public sealed class DrawCall
        {
            public DrawCall(string method, object geometry, Color color, int size = 0, string text = null)
            {
                Method = method;
                Geometry = geometry;
                Color = color;
                Size = size;
                Text = text;
            }

            /// <summary>The name of the Draw method called, e.g. "DrawCurve".</summary>
            public string Method { get; }
            /// <summary>What was passed: Line, Curve, Point3d, Point3d[] (polylines), Brep, Mesh, BoundingBox, AnnotationBase, Text3d...</summary>
            public object Geometry { get; }
            public Color Color { get; }
            /// <summary>Thickness, point radius or text height, where the call has one.</summary>
            public int Size { get; }
            /// <summary>The text of the text calls; the point style of DrawPoint; the pattern of DrawPatternedPolyline.</summary>
            public string Text { get; }
        }

        public DisplayPipeline() : this(new RhinoViewport()) { }
        public DisplayPipeline(RhinoViewport viewport) => Viewport = viewport;

        public RhinoViewport Viewport { get; }
        public List<DrawCall> Drawn { get; } = new List<DrawCall>();

        private void Record(string method, object geometry, Color color, int size = 0, string text = null)
            => Drawn.Add(new DrawCall(method, geometry, color, size, text));

        private static Point3d[] Points(IEnumerable<Point3d> points) => points?.ToArray() ?? new Point3d[0];

        public void DrawLine(Line line, Color color, int thickness) => Record(nameof(DrawLine), line, color, thickness);
        public void DrawArrow(Line line, Color color) => Record(nameof(DrawArrow), line, color, 1);
        public void DrawCurve(Curve curve, Color color, int thickness) => Record(nameof(DrawCurve), curve, color, thickness);
        public void DrawPoint(Point3d point, PointStyle style, int radius, Color color) => Record(nameof(DrawPoint), point, color, radius, style.ToString());
        public void DrawPolyline(IEnumerable<Point3d> polyline, Color color) => Record(nameof(DrawPolyline), Points(polyline), color, 1);
        public void DrawPolyline(IEnumerable<Point3d> polyline, Color color, int thickness) => Record(nameof(DrawPolyline), Points(polyline), color, thickness);

        public void DrawDottedPolyline(IEnumerable<Point3d> points, Color color, bool close)
            => Record(nameof(DrawDottedPolyline), Closed(Points(points), close), color, 1);

        public void DrawPatternedPolyline(IEnumerable<Point3d> points, Color color, int pattern, int thickness, bool close)
            => Record(nameof(DrawPatternedPolyline), Closed(Points(points), close), color, thickness, "0x" + pattern.ToString("X4"));

        public void DrawBrepWires(Brep brep, Color color, int wireDensity) => Record(nameof(DrawBrepWires), brep, color, wireDensity);
        public void DrawMeshWires(Mesh mesh, Color color) => Record(nameof(DrawMeshWires), mesh, color, 1);
        public void DrawExtrusionWires(Extrusion extrusion, Color color) => Record(nameof(DrawExtrusionWires), extrusion, color, 1);
        public void DrawSurface(Surface surface, Color wireColor, int wireDensity) => Record(nameof(DrawSurface), surface, wireColor, wireDensity);
        public void DrawBox(BoundingBox box, Color color, int thickness) => Record(nameof(DrawBox), box, color, thickness);

        /// <summary>Records a duplicate, since callers dispose their annotations when they redraw.</summary>
        public void DrawAnnotation(AnnotationBase annotation, Color color)
            => Record(nameof(DrawAnnotation), annotation?.Duplicate(), color, 0, annotation?.PlainText);

        public void Draw2dText(string text, Color color, Point3d worldLocation, bool middleJustified, int height)
            => Record(nameof(Draw2dText), worldLocation, color, height, text);

        /// <summary>Records a copy of the text, since callers dispose theirs when they redraw.</summary>
        public void Draw3dText(Text3d text, Color color)
            => Record(nameof(Draw3dText), text?.Copy(), color, (int)Math.Round(text?.Height ?? 0), text?.Text);

        private static Point3d[] Closed(Point3d[] points, bool close)
            => close && points.Length > 2 && points[0] != points[points.Length - 1] ? points.Concat(new[] { points[0] }).ToArray() : points;
    }

    /// <summary>Stand-in for Rhino's 3d text for display: text on a plane, with its height, face and alignment.</summary>
    public class Text3d : IDisposable
    {
        public Text3d(string text, Plane plane, double height)
        {
            Text = text;
            TextPlane = plane;
            Height = height;
        }

        public string Text { get; set; }
        public Plane TextPlane { get; set; }
        public double Height { get; set; }
        public string FontFace { get; set; } = "Arial";
        public bool Bold { get; set; }
        public bool Italic { get; set; }
        public TextHorizontalAlignment HorizontalAlignment { get; set; } = TextHorizontalAlignment.Left;
        public TextVerticalAlignment VerticalAlignment { get; set; } = TextVerticalAlignment.Bottom;
        public bool IsDisposed { get; private set; }

        internal Text3d Copy() => new Text3d(Text, TextPlane, Height)
        {
            FontFace = FontFace, Bold = Bold, Italic = Italic,
            HorizontalAlignment = HorizontalAlignment, VerticalAlignment = VerticalAlignment,
        };

        public void Dispose() => IsDisposed = true;

        public override string ToString() => Text;
    }
}
