/*
 * Draws a thin gray separator line along one edge of its area, optionally with a soft black
 * gradient that fades away from the line. Measure reserves either the line's own height or a fixed
 * 5 units when a shadow is on. Render always lays the line out at the bottom with the shadow above
 * it. For the Top position it mirrors the drawing vertically, so the line sits at the top and the
 * shadow fades downward.
 */
using System.Windows;
using System.Windows.Media;
using System.Linq;
using System;

namespace DocumentKit.Inspector;

public class ScrollBorder : FrameworkElement
{
    public static DependencyProperty PositionProperty = DependencyProperty.Register(nameof(Position), typeof(ScrollBorderPosition), typeof(ScrollBorder), new FrameworkPropertyMetadata(ScrollBorderPosition.Top, FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.AffectsMeasure));
    public ScrollBorderPosition Position { get => (ScrollBorderPosition)GetValue(PositionProperty); set => SetValue(PositionProperty, value); }

    public static DependencyProperty HasShadowProperty = DependencyProperty.Register(nameof(HasShadow), typeof(bool), typeof(ScrollBorder), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.AffectsMeasure));
    public bool HasShadow { get => (bool)GetValue(HasShadowProperty); set => SetValue(HasShadowProperty, value); }

    /// <summary>
    /// Rounds 0.66 device pixels to whole device pixels, then converts back to layout units so the
    /// line stays crisp. At scale 1, round(0.66) is 1, giving 1 unit. At scale 2, round(1.32) is 1,
    /// giving 0.5 units. The 0.1 floor keeps the division away from zero.
    /// </summary>
    public double BorderHeight { get { var scale = Math.Max(.1, PresentationSource.FromVisual(this).CompositionTarget.TransformToDevice.M11); return Math.Round(.66f * scale) / scale; } }

#pragma warning disable CA1030 // Use events where appropriate
    protected override Size MeasureOverride(Size availableSize)
    {
        var size = availableSize;
        // The 5-unit shadow height includes the line, and the shadow fills whatever is left above
        // it.
        if (HasShadow) size.Height = 5;
        else size.Height = BorderHeight;
        return size;
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);
        var renderRect = new Rect(RenderSize);

        // Top is produced by flipping the bottom layout rather than by a second layout.
        var reverse = Position == ScrollBorderPosition.Top;
        if (reverse)
        {
            // The scale (1,-1) is applied first, then the translate, so y maps to height minus y.
            // Both are frozen because they never change.
            var rootTransformGroup = new TransformGroup();
            var scaleTransform = new ScaleTransform(1, -1);
            scaleTransform.Freeze();
            rootTransformGroup.Children.Add(scaleTransform);
            var translateTransform = new TranslateTransform(0, renderRect.Height);
            translateTransform.Freeze();
            rootTransformGroup.Children.Add(translateTransform);
            rootTransformGroup.Freeze();
            drawingContext.PushTransform(rootTransformGroup);
        }

        var borderRect = renderRect;
        borderRect.Height = BorderHeight;
        // This pins the line to the bottom edge before any flip.
        borderRect.Y += renderRect.Height - borderRect.Height;

        drawingContext.DrawRectangle(Brushes.Gray, null, borderRect);

        if (HasShadow)
        {
            var shadowRect = renderRect;
            shadowRect.Height = Math.Max(0, renderRect.Height - borderRect.Height);
            if (shadowRect.Height > 0)
            {
                // There are five stops at offsets 0 to 0.8, with alpha 255·f²·0.15, so the shadow
                // darkens toward the line; at f=0.8 the alpha is about 24. Past 0.8 the last
                // colour carries on to the line.
                var shadowBrush = new LinearGradientBrush(new GradientStopCollection(Enumerable.Range(0, 5).Select(i => (double)(i / 5f))
                    .Select(factor => (factor, Math.Pow(factor, 2) * .15f))
                    .Select(info => new GradientStop(Color.FromArgb((byte)(255 * info.Item2), 0, 0, 0), info.factor))))
                {
                    StartPoint = new Point(0, 0),
                    EndPoint = new Point(0, 1)
                };
                shadowBrush.Freeze();
                drawingContext.DrawRectangle(shadowBrush, null, shadowRect);
            }
        }

        if (reverse)
        {
            // Balances the PushTransform, so only the flipped branch pops.
            drawingContext.Pop();
        }
    }
#pragma warning restore CA1030 // Use events where appropriate
}
