using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Garvirio.Updater;

/// <summary>
/// A chamfered-rectangle / pointed-rectangle control backed by
/// StreamGeometry. The same geometry is used for both fill and
/// stroke, which gives the "border around the shape" look.
///
/// The chamfer size, pointed/chamfered corners, fill colour and stroke
/// width are plain properties; setting any of them invalidates the visual.
/// </summary>
public sealed class ChamferShape : Control
{
    private double _chamfer = 12.0;
    private bool _pointed;
    private IBrush? _fill;
    private IBrush? _stroke;
    private double _strokeThickness = 1.0;
    private double _innerInset;
    private IBrush? _innerStroke;
    private double _innerThickness = 1.0;

    public double Chamfer
    {
        get => _chamfer;
        set => Set(ref _chamfer, value);
    }

    public bool Pointed
    {
        get => _pointed;
        set => Set(ref _pointed, value);
    }

    public IBrush? Fill
    {
        get => _fill;
        set => Set(ref _fill, value);
    }

    public IBrush? Stroke
    {
        get => _stroke;
        set => Set(ref _stroke, value);
    }

    public double StrokeThickness
    {
        get => _strokeThickness;
        set => Set(ref _strokeThickness, value);
    }

    /// <summary>
    /// Distance of the optional inner concentric outline from the
    /// outer chamfered outline. At &lt;= 0 (default) the inner pass is
    /// skipped.
    /// </summary>
    public double InnerInset
    {
        get => _innerInset;
        set => Set(ref _innerInset, value);
    }

    public IBrush? InnerStroke
    {
        get => _innerStroke;
        set => Set(ref _innerStroke, value);
    }

    public double InnerThickness
    {
        get => _innerThickness;
        set => Set(ref _innerThickness, value);
    }

    /// <summary>
    /// Assigns and redraws on every set, even when the value is unchanged. Only the visual is
    /// invalidated; measure and arrange are left alone.
    /// </summary>
    private void Set<T>(ref T field, T value)
    {
        field = value;
        InvalidateVisual();
    }

    /// <summary>
    /// Builds the chamfered geometry for the given rectangle.
    /// </summary>
    public static Geometry Build(Rect r, double c, bool pointed)
    {
        var geometry = new StreamGeometry();
        using var ctx = geometry.Open();

        var x0 = r.Left;
        var y0 = r.Top;
        var x1 = r.Right;
        var y1 = r.Bottom;
        var midY = (y0 + y1) / 2.0;

        if (pointed)
        {
            // Left and right sides come to a point at mid-height;
            // top and bottom stay straight edges.
            ctx.BeginFigure(new Point(x0 + c, y0), true);
            ctx.LineTo(new Point(x1 - c, y0));
            ctx.LineTo(new Point(x1, midY));
            ctx.LineTo(new Point(x1 - c, y1));
            ctx.LineTo(new Point(x0 + c, y1));
            ctx.LineTo(new Point(x0, midY));
        }
        else
        {
            // Symmetric chamfers on every corner.
            ctx.BeginFigure(new Point(x0 + c, y0), true);
            ctx.LineTo(new Point(x1 - c, y0));
            ctx.LineTo(new Point(x1, y0 + c));
            ctx.LineTo(new Point(x1, y1 - c));
            ctx.LineTo(new Point(x1 - c, y1));
            ctx.LineTo(new Point(x0 + c, y1));
            ctx.LineTo(new Point(x0, y1 - c));
            ctx.LineTo(new Point(x0, y0 + c));
        }

        // Closing the figure adds the final edge back to the start point; in the pointed branch
        // that is the upper-left slant.
        ctx.EndFigure(true);
        return geometry;
    }

    public override void Render(DrawingContext dc)
    {
        var half = StrokeThickness / 2.0;
        // Insets by half the stroke width so the stroke, centred on the outline, stays inside
        // Bounds. With StrokeThickness 2 on a 100x40 control the path spans (1,1)-(99,39).
        var rect = new Rect(Bounds.Size).Deflate(half);
        // Nothing is drawn when the stroke is as wide or high as the control.
        if (rect.Width <= 0 || rect.Height <= 0)
            return;

        var geometry = Build(rect, Chamfer, Pointed);
        // A null Stroke draws the fill without a border, but the border space from StrokeThickness
        // is still reserved.
        var pen = Stroke is not null ? new Pen(Stroke, StrokeThickness) : null;
        dc.DrawGeometry(Fill, pen, geometry);

        if (InnerInset > 0 && InnerStroke is not null)
        {
            // Concentric inner chamfered outline; its chamfer shrinks by a
            // fraction of the inset.
            var innerRect = rect.Deflate(InnerInset);
            // The inner chamfer shrinks by 0.6 of the inset when pointed and 0.4 otherwise,
            // floored at 0. With Chamfer 12 and InnerInset 5 that gives 9 pointed and 10
            // chamfered.
            var innerChamfer = Math.Max(0, Chamfer - InnerInset * (Pointed ? 0.6 : 0.4));
            // The inner pass is skipped when the inset consumes the rectangle, so a large
            // InnerInset silently drops the inner outline.
            if (innerRect.Width > 0 && innerRect.Height > 0)
            {
                var innerGeo = Build(innerRect, innerChamfer, Pointed);
                var innerPen = new Pen(InnerStroke, InnerThickness);
                dc.DrawGeometry(null, innerPen, innerGeo);
            }
        }
    }
}
