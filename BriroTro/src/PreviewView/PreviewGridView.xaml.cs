/*
 * Draws a millimetre grid for a printable area and lays out a preview image on it, converting
 * between millimetre offsets and on-screen points. Offsets are measured from an edge or centre
 * chosen by ImageOffsetBase. Dependency properties carry the image, its offset, size, orientation
 * and repeat settings. Their change callbacks log old and new values in
 * ChangedPropertyValuesBeforeLayout, which ArrangeOverride reads to choose animations and then
 * clears. OnRender paints the grid with cached pens, while ArrangeOverride places the image view,
 * the repeated tiles drawn through visual brushes, the split sequence views, the selection box and
 * the snap guide lines. Mouse drags, touch manipulations and arrow keys on the selection box
 * compute new offsets or sizes with snapping and write them to the PrintDocument in DataContext.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Essential;
using Size = System.Windows.Size;
using DocumentKit;
using DpiWpf = DocumentKit.DpiWpf;
using Print;

namespace BriroTro.PreviewView
{
    /// <summary>
    /// Interaction logic for PreviewGridView.xaml
    /// </summary>
    public partial class PreviewGridView : System.Windows.Controls.Panel
    {
        /// <summary>
        /// Registered with plain PropertyMetadata, so the metadata itself invalidates nothing; the
        /// change callback does the invalidation explicitly.
        /// </summary>
        public static DependencyProperty OriginalImageProperty = DependencyProperty.Register(nameof(OriginalImage), typeof(OriginalImage), typeof(PreviewGridView), new PropertyMetadata((DependencyObject sender, DependencyPropertyChangedEventArgs e) => (sender as PreviewGridView)?._originalImageDidChange(e)));
        
        public OriginalImage OriginalImage
        {
            get { return (OriginalImage)GetValue(OriginalImageProperty); }
            set { SetValue(OriginalImageProperty, value); }
        }

        /// <summary>
        /// Recording ChangedProperties.Image makes ArrangeOverride skip the move and scale
        /// animations for the next pass. Collapsing ImageView makes that pass see the image as
        /// hidden, which triggers the bounce animation.
        /// </summary>
        private void _originalImageDidChange(DependencyPropertyChangedEventArgs args)
        {
            SetChangedProperty(ChangedProperties.Image, args);
            DeselectImage();
            // This collapse is what makes wasHidden true in ArrangeOverride, so
            // BounceImageViewScale runs for the image and every tile unless a DataContext change
            // suppressed it.
            ImageView.Visibility = Visibility.Collapsed;
            InvalidateArrange();
            InvalidateVisual();
        }
        
        /// <summary>
        /// DrawInContext reads the circumference to limit the azure background to a bottom band
        /// when the device has rolling info; AffectsRender repaints that band when a new value is
        /// set.
        /// </summary>
        public static DependencyProperty CylinderProperty = DependencyProperty.Register(nameof(Cylinder), typeof(PrintDocument.TCylinder), typeof(PreviewGridView), new FrameworkPropertyMetadata(new PrintDocument.TCylinder(), FrameworkPropertyMetadataOptions.AffectsArrange | FrameworkPropertyMetadataOptions.AffectsRender));

        public PrintDocument.TCylinder Cylinder
        {
            get { return (PrintDocument.TCylinder)GetValue(CylinderProperty); }
            set { SetValue(CylinderProperty, value); }
        }
        
        /// <summary>
        /// Orientation counts quarter turns. Each change is logged so ArrangeOverride can animate
        /// the rotation from the first logged old value to the latest new one.
        /// </summary>
        public static DependencyProperty ImageOrientationProperty = DependencyProperty.Register(nameof(ImageOrientation), typeof(int), typeof(PreviewGridView), new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.AffectsArrange, (DependencyObject sender, DependencyPropertyChangedEventArgs e) => (sender as PreviewGridView)?.SetChangedProperty(ChangedProperties.ImageOrientation, e)));

        public int ImageOrientation
        {
            get { return (int)GetValue(ImageOrientationProperty); }
            set { SetValue(ImageOrientationProperty, value); }
        }
        
        /// <summary>
        /// Chooses the edge or centre the millimetre offset is measured from. This changes the
        /// origin and sign of every mm/pt conversion, the grid range and the snap interval.
        /// </summary>
        public static DependencyProperty ImageOffsetBaseProperty = DependencyProperty.Register(nameof(ImageOffsetBase), typeof(OffsetBase), typeof(PreviewGridView), new FrameworkPropertyMetadata(OffsetBase.Center, FrameworkPropertyMetadataOptions.AffectsArrange | FrameworkPropertyMetadataOptions.AffectsRender));

        public OffsetBase ImageOffsetBase
        {
            get { return (OffsetBase)GetValue(ImageOffsetBaseProperty); }
            set { SetValue(ImageOffsetBaseProperty, value); }
        }
        
        /// <summary>
        /// Offset in millimetres from the chosen base. With a Bottom or Middle vertical base a
        /// positive Y moves the image up on screen; with a Right base a positive X moves it left.
        /// </summary>
        public static DependencyProperty ImageOffset_mmProperty = DependencyProperty.Register(nameof(ImageOffset_mm), typeof(System.Windows.Point), typeof(PreviewGridView), new FrameworkPropertyMetadata(new Point(0f, 0f), FrameworkPropertyMetadataOptions.AffectsArrange, (DependencyObject sender, DependencyPropertyChangedEventArgs e) => (sender as PreviewGridView)?.SetChangedProperty<Point>(ChangedProperties.ImageOffset_mm, e)));

        public Point ImageOffset_mm
        {
            get { return (Point)GetValue(ImageOffset_mmProperty); }
            set { SetValue(ImageOffset_mmProperty, value); }
        }
        
        /// <summary>
        /// Size of one image tile in millimetres. ArrangeOverride scales it by the view's points
        /// per mm to size ImageView, and a logged change suppresses the selection box slide
        /// animation for that pass.
        /// </summary>
        public static DependencyProperty ImageSizeForDisplay_mmProperty = DependencyProperty.Register(nameof(ImageSizeForDisplay_mm), typeof(Size), typeof(PreviewGridView), new FrameworkPropertyMetadata(new Size(0f, 0f), FrameworkPropertyMetadataOptions.AffectsArrange, (DependencyObject sender, DependencyPropertyChangedEventArgs e) => (sender as PreviewGridView)?.SetChangedProperty<Size>(ChangedProperties.ImageSizeForDisplay_mm, e)));

        public Size ImageSizeForDisplay_mm
        {
            get { return (Size)GetValue(ImageSizeForDisplay_mmProperty); }
            set { SetValue(ImageSizeForDisplay_mmProperty, value); }
        }

        /// <summary>
        /// The X and Y counts share one callback that rebuilds the pool of extra tile rectangles;
        /// the defaults of 1 mean only ImageView itself is shown.
        /// </summary>
        public static DependencyProperty ImageRepeatXCountProperty = DependencyProperty.Register(nameof(ImageRepeatXCount), typeof(int), typeof(PreviewGridView), new PropertyMetadata(1, (DependencyObject sender, DependencyPropertyChangedEventArgs e) => (sender as PreviewGridView)?._imageRepeatCountDidChange(sender, e, false)));
        
        public int ImageRepeatXCount
        {
            get { return (int)GetValue(ImageRepeatXCountProperty); }
            set { SetValue(ImageRepeatXCountProperty, value); }
        }
        
        public static DependencyProperty ImageRepeatYCountProperty = DependencyProperty.Register(nameof(ImageRepeatYCount), typeof(int), typeof(PreviewGridView), new PropertyMetadata(1, (DependencyObject sender, DependencyPropertyChangedEventArgs e) => (sender as PreviewGridView)?._imageRepeatCountDidChange(sender, e, true)));

        public int ImageRepeatYCount
        {
            get { return (int)GetValue(ImageRepeatYCountProperty); }
            set { SetValue(ImageRepeatYCountProperty, value); }
        }
        
        /// <summary>
        /// Keeps one Rectangle per extra tile, XCount × YCount − 1 in total, reusing old ones
        /// before creating new ones. Example: going from 3×2 to 2×2 needs 3 rectangles; 3 of the
        /// old 5 are reused and the 2 left over are removed from the canvas.
        /// </summary>
        private void _imageRepeatCountDidChange(object sender, DependencyPropertyChangedEventArgs args, bool isY)
        {
            SetChangedProperty(isY ? ChangedProperties.ImageRepeatYCount : ChangedProperties.ImageRepeatXCount, args);

            var document = (PrintDocument)DataContext;
            // Popping from this stack hands out old rectangles until it is empty; whatever is
            // still in it after the loops is surplus.
            var oldRectangles = new Stack<Rectangle>(_repeatedImageRectangles);
            var newRectangles = new List<Rectangle>();
            for (var y = 0; y < ImageRepeatYCount; y ++)
            {
                for (var x = 0; x < ImageRepeatXCount; x ++)
                {
                    // Tile (0,0) is ImageView itself and gets no rectangle. The resulting
                    // row-by-row order (y outer, x inner) is what ArrangeOverride relies on when
                    // it uses index y*XCount + x − 1.
                    if (x == 0 && y == 0)
                        continue;
                    var rect = oldRectangles.Count > 0 ? oldRectangles.Pop() : null;
                    if (rect == null)
                    {
                        // Each new tile paints ImageView through a VisualBrush, so it shows the
                        // image's current content, rotation and scale without a second image
                        // element.
                        rect = new Rectangle()
                        {
                            Fill = new VisualBrush()
                            {
                                Stretch = Stretch.Uniform,
                                Viewport = new Rect(0, 0, 1, 1),
                                ViewportUnits = BrushMappingMode.RelativeToBoundingBox,
                                Visual = ImageView
                            },
                        };
                        // Tiles go on _clippedCanvas, the same canvas ArrangeOverride sizes to the
                        // view and places them on with Canvas.SetTop and SetLeft.
                        _clippedCanvas.Children.Add(rect);
                    }
                    newRectangles.Add(rect);
                }
            }
                
            if (oldRectangles != null)
            {
                // Surplus rectangles are taken off the canvas and their brush is detached from
                // ImageView.
                foreach (var rect in oldRectangles)
                {
                    _clippedCanvas.Children.Remove(rect);
                    ((VisualBrush)rect.Fill).Visual = null;
                }
            }
            _repeatedImageRectangles = newRectangles.ToArray();
            // Tile positions are set only in ArrangeOverride, so a new arrange pass is requested.
            InvalidateArrange();
        }
        
        /// <summary>
        /// A new printable size repaints the grid and, through _printableSizeDidChange, resizes the
        /// clip canvas.
        /// </summary>
        public static DependencyProperty PrintableAreaSize_mmProperty = DependencyProperty.Register(nameof(PrintableAreaSize_mm), typeof(Size), typeof(PreviewGridView), new PropertyMetadata((DependencyObject sender, DependencyPropertyChangedEventArgs e) => (sender as PreviewGridView)?._printableSizeDidChange(sender, e)));

        public Size PrintableAreaSize_mm
        {
            get { return (Size)GetValue(PrintableAreaSize_mmProperty); }
            set { SetValue(PrintableAreaSize_mmProperty, value); }
        }

        /// <summary>
        /// Both margins only trigger a re-arrange. ArrangeOverride adds them, in millimetres,
        /// between neighbouring tiles.
        /// </summary>
        public static DependencyProperty ImageRepeatXMargin_mmProperty = DependencyProperty.Register(nameof(ImageRepeatXMargin_mm), typeof(double), typeof(PreviewGridView), new PropertyMetadata(0.0, (DependencyObject sender, DependencyPropertyChangedEventArgs e) => (sender as PreviewGridView)?._imageRepeatMarginDidChange(e)));
        
        public double ImageRepeatXMargin_mm
        {
            get { return (double)GetValue(ImageRepeatXMargin_mmProperty); }
            set { SetValue(ImageRepeatXMargin_mmProperty, value); }
        }
        
        public static DependencyProperty ImageRepeatYMargin_mmProperty = DependencyProperty.Register(nameof(ImageRepeatYMargin_mm), typeof(double), typeof(PreviewGridView), new PropertyMetadata(0.0, (DependencyObject sender, DependencyPropertyChangedEventArgs e) => (sender as PreviewGridView)?._imageRepeatMarginDidChange(e)));
        
        public double ImageRepeatYMargin_mm
        {
            get { return (double)GetValue(ImageRepeatYMargin_mmProperty); }
            set { SetValue(ImageRepeatYMargin_mmProperty, value); }
        }

		/// <summary>
		/// Render transform of SelectionBox, attached in the constructor. ArrangeOverride animates
		/// it by the difference between the old and new image frame positions.
		/// </summary>
		TranslateTransform SelectionBoxTranslateTransform;
		/// <summary>
		/// Set when DataContext changes and consumed by the next ArrangeOverride, which then skips
		/// the bounce animation for an image that becomes visible.
		/// </summary>
		private bool _disablesImageChangedAnimationOnNextLayout;
		
		private void _imageRepeatMarginDidChange(DependencyPropertyChangedEventArgs args)
        {
            InvalidateArrange();
        }

        /// <summary>
        /// Observers on the document's repeat margins, reached through DataContext property paths;
        /// the field holds them for the life of the view.
        /// </summary>
        private IPropertyObserver<object>[] _imageRepeatMarginObservers;

        /// <summary>
        /// Repaints the grid for the new area and resizes the clip canvas when a device is present.
        /// </summary>
        private void _printableSizeDidChange(object sender, DependencyPropertyChangedEventArgs args)
		{
			InvalidateVisual();
			_updateClipViewForMaxSize();
		}

		/// <summary>
		/// Device pixels per DIP from the composition target, e.g. 1.5 at 144 dpi. A non-positive
		/// value falls back to 1, so the pen rounding neither divides by zero nor flips sign.
		/// </summary>
		private double _scaleFactor
        {
            get
            {
                var scaleFactor = PresentationSource.FromVisual(this).CompositionTarget.TransformToDevice.M11;
                if(scaleFactor <= 0)
                {
                    scaleFactor = 1;
                }
                return scaleFactor;
            }
        }

        /// <summary>
        /// Runs only when the document has a device descriptor. The mm numbers become the canvas
        /// Width and Height as they are; ArrangeOverride later replaces them with the arranged size
        /// in points.
        /// </summary>
        private void _updateClipViewForMaxSize()
        {
            var document = DataContext as PrintDocument;
            if (document?.DeviceDescriptor != null)
            {
                var maxSize = PrintableAreaSize_mm;
                _clippedCanvas.Width = maxSize.Width;
                _clippedCanvas.Height = maxSize.Height;
            }
        }

        /// <summary>
        /// Clearing keyboard focus also takes it away from SelectionBox, which stops arrow-key
        /// nudging in Panel_KeyDown because nudging needs SelectionBox to hold focus.
        /// </summary>
        public void DeselectImage()
		{
			SelectionBox.IsSelected = false;
            Keyboard.Focus(null);
        }

        #region Preview Item Transform

        /// <summary>
        /// Inverse of MmToPtTransform: it mirrors and shifts points so the origin sits on the
        /// chosen base, then scales by mm per pt. Example: 400 pt view, 200 mm area, Middle base: x
        /// 300 pt → 300 − 200 = 100 → ×0.5 = 50 mm. With isAbsolute false the translations are left
        /// out, which suits drag deltas.
        /// </summary>
        private Transform PtToMmTransform(Size viewSize_pt, Size printableAreaSize_mm, OffsetBase offsetBase, bool isAbsolute = true)
        {
            // mm per pt is taken from the widths only and used for both axes.
            var factor = printableAreaSize_mm.Width / viewSize_pt.Width;
            var transform = new TransformGroup();
            switch (offsetBase.HorizontalPosition)
            {
                case OffsetBaseHorizontalPosition.Left:
                    if (isAbsolute)
                        transform.Children.Add(new TranslateTransform(0, 0));
                    break;
                case OffsetBaseHorizontalPosition.Right:
                    // For a Right base the x axis is mirrored and then shifted by the view width,
                    // so distance is measured leftward from the right edge.
                    transform.Children.Add(new ScaleTransform(-1, 1));
                    if (isAbsolute)
                        transform.Children.Add(new TranslateTransform(viewSize_pt.Width, 0));
                    break;
                case OffsetBaseHorizontalPosition.Middle:
                    if (isAbsolute)
                        transform.Children.Add(new TranslateTransform(-viewSize_pt.Width * 0.5, 0));
                    break;
            }

            switch (offsetBase.VerticalPosition)
            {
                // Bottom and Middle vertical bases shift the origin to the base line and then
                // mirror y, so millimetre Y grows upward; a Top base adds nothing and keeps the
                // screen direction.
                case OffsetBaseVerticalPosition.Bottom:
                    if (isAbsolute)
                        transform.Children.Add(new TranslateTransform(0, -viewSize_pt.Height));
                    transform.Children.Add(new ScaleTransform(1, -1));
                    break;
                case OffsetBaseVerticalPosition.Middle:
                    if (isAbsolute)
                        transform.Children.Add(new TranslateTransform(0, -viewSize_pt.Height * 0.5));
                    transform.Children.Add(new ScaleTransform(1, -1));
                    break;
            }
            
            // The scale comes last, so every translation above is in points.
            transform.Children.Add(new ScaleTransform(factor, factor));
            return transform;
        }
        
        /// <summary>
        /// Scales mm to pt first, then applies the mirrors and shifts in points. Example: 200 mm
        /// area, 400 pt by 300 pt view, Bottom base: y 50 mm → 100 pt → mirrored −100 → +300 = 200
        /// pt from the top.
        /// </summary>
        private Transform MmToPtTransform(Size viewSize_pt, Size printableAreaSize_mm, OffsetBase offsetBase, bool isAbsolute = true)
        {
            var ptPerMm = viewSize_pt.Width / printableAreaSize_mm.Width;
            var transform = new TransformGroup();
            transform.Children.Add(new ScaleTransform(ptPerMm, ptPerMm));
            switch (offsetBase.HorizontalPosition)
            {
                case OffsetBaseHorizontalPosition.Left:
                    if (isAbsolute)
                        transform.Children.Add(new TranslateTransform(0, 0));
                    break;
                case OffsetBaseHorizontalPosition.Right:
                    transform.Children.Add(new ScaleTransform(-1, 1));
                    if (isAbsolute)
                        transform.Children.Add(new TranslateTransform(viewSize_pt.Width, 0));
                    break;
                case OffsetBaseHorizontalPosition.Middle:
                    if (isAbsolute)
                        transform.Children.Add(new TranslateTransform(viewSize_pt.Width * 0.5, 0));
                    break;
            }

            switch (offsetBase.VerticalPosition)
            {
                case OffsetBaseVerticalPosition.Bottom:
                    transform.Children.Add(new ScaleTransform(1, -1));
                    if (isAbsolute)
                        transform.Children.Add(new TranslateTransform(0, viewSize_pt.Height));
                    break;
                case OffsetBaseVerticalPosition.Middle:
                    transform.Children.Add(new ScaleTransform(1, -1));
                    if (isAbsolute)
                        transform.Children.Add(new TranslateTransform(0, viewSize_pt.Height * 0.5));
                    break;
            }
            return transform;
        }
        
        #endregion
        
        #region Visual Changes
        
        /// <summary>
        /// Grid line categories by spacing; TypeForLineAtOffset_mm assigns them, and each maps to
        /// its own pen.
        /// </summary>
        private enum LineType
        {
            _5mm,
            _10mm,
            _50mm,
            Base,
        }

        /// <summary>
        /// Picks the coarsest category a location belongs to: 0 → Base, 100 or −50 → _50mm, 20 →
        /// _10mm, 5 or 35 → _5mm. C#'s remainder keeps the dividend's sign, so negative locations
        /// classify the same way.
        /// </summary>
        static LineType TypeForLineAtOffset_mm(int location_mm)
        {
            if (location_mm == 0)
                return LineType.Base;
            if (location_mm % 50 == 0)
                return LineType._50mm;
            if (location_mm % 10 == 0)
                return LineType._10mm;
            return LineType._5mm;
        }
        
        /// <summary>
        /// Thickness in DIPs before device rounding, with Base the thickest; unlisted values fall
        /// back to 0.5.
        /// </summary>
        static double ThicknessForLineType(LineType lineType)
        {
			switch (lineType)
			{
				case LineType._5mm:
					return 0.5;
				case LineType._10mm:
					return 0.6f;
				case LineType._50mm:
					return 0.6f;
				case LineType.Base:
					return 1.3f;
			}
			return 0.5;
        }
        /// <summary>
        /// Holds frozen pens for one device scale factor. PenForLineType rebuilds it when the
        /// factor changes, so thicknesses stay matched to whole device pixels.
        /// </summary>
        struct PenCache
        {
            public double ScaleFactor;
            private Dictionary<LineType, System.Windows.Media.Pen> Pens;

            public PenCache(double scaleFactor)
            {
                ScaleFactor = scaleFactor;

                Pens = new Dictionary<LineType, System.Windows.Media.Pen>()
                {
                    { LineType._5mm, Pen(LineType._5mm, scaleFactor) },
                    { LineType._10mm, Pen(LineType._10mm, scaleFactor) },
                    { LineType._50mm, Pen(LineType._50mm, scaleFactor) },
                    { LineType.Base, Pen(LineType.Base, scaleFactor) },
                };
            }

            public System.Windows.Media.Pen GetPen(LineType lineType)
            {
                return Pens[lineType];
            }

            /// <summary>
            /// Rounds the thickness to whole device pixels and converts back to DIPs. Example at
            /// scale 2: Base 1.3 → 2.6 → 3 px → 1.5 DIP; _5mm 0.5 → 1 px → 0.5 DIP.
            /// </summary>
            static Pen Pen(LineType lineType, double scaleFactor)
            {
                var thickness = Math.Round(PreviewGridView.ThicknessForLineType(lineType) * scaleFactor) / scaleFactor;
                var pen = new System.Windows.Media.Pen(Brush(lineType), thickness);
                if (lineType == LineType._5mm)
                {
                    // Only the 5 mm lines are dashed, which sets them apart from the solid 10 mm
                    // lines of a similar grey.
                    pen.DashStyle = DashStyles.Dash;
                }
                // Frozen pens can be shared by every drawing built from this cache.
                pen.Freeze();
                return pen;
            }

            /// <summary>
            /// Colours darken with line importance; an unknown type throws instead of getting a
            /// colour.
            /// </summary>
            static Brush Brush(LineType lineType)
            {
                Color color;
                switch (lineType)
                {
                    case LineType._5mm:
                        color = Color.FromRgb(0xAA, 0xAA, 0xAA);
                        break;
                    case LineType._10mm:
                        color = Color.FromRgb(0xA0, 0xA0, 0xA0);
                        break;
                    case LineType._50mm:
                        color = Color.FromRgb(0x5A, 0x5A, 0x5A);
                        break;
                    case LineType.Base:
                        color = Color.FromRgb(0x50, 0x50, 0x50);
                        break;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(lineType));
                }
                var brush = new SolidColorBrush(color);
                brush.Freeze();
                return brush;
            }
        }
        /// <summary>
        /// Last pen set built; null until the first render.
        /// </summary>
        private System.Nullable<PenCache> LastPenCache;
        
        /// <summary>
        /// Returns the same Pen instance for a type while the scale factor stays equal.
        /// LineDrawingAtOffsets_mm depends on this because it groups lines by pen reference.
        /// </summary>
        Pen PenForLineType(LineType lineType)
        {
            var scaleFactor = _scaleFactor;
            PenCache penCache;
            if (LastPenCache.TryGetValue(out var lastPenCache) && lastPenCache.ScaleFactor == scaleFactor)
            {
                penCache = lastPenCache;
            }
            else
            {
                penCache = new PenCache(scaleFactor);
                LastPenCache = penCache;
            }
            return penCache.GetPen(lineType);
        }
        
        /// <summary>
        /// Builds one frozen drawing per line type and direction, each a single StreamGeometry
        /// holding all lines of that kind. X locations become vertical lines over the full view
        /// height; Y locations become horizontal lines over its width.
        /// </summary>
        DrawingGroup LineDrawingAtOffsets_mm(IEnumerable<int> locationsX_mm, IEnumerable<int> locationsY_mm ,Transform mmToPt, Size viewSize_pt)
		{
			var drawingGroup = new DrawingGroup();

			// Direction 0 holds X locations and 1 holds Y locations. The key uses the pen rather
			// than the type, so both sides must come from the same PenCache.
			var linesAtLocations = locationsX_mm.Select(value_mm => (0, value_mm))
				.Concat(locationsY_mm.Select(value_mm => (1, value_mm)))
				.ToLookup(locationInfo => (locationInfo.Item1, PenForLineType(PreviewGridView.TypeForLineAtOffset_mm(locationInfo.Item2))),
					locationInfo => locationInfo.Item2);
			// Iterating in enum order draws _5mm first and Base last, so base lines end up on top.
			foreach (var pen in Enum.GetValues(typeof(LineType)).Cast<LineType>().Select(lineType => PenForLineType(lineType)))
			{
				for (int direction = 0; direction < 2; direction ++)
				{
					var guidelineSet = new GuidelineSet();
					var geometry = new StreamGeometry();
					using (var context = geometry.Open())
					{
						// A lookup returns an empty sequence for a missing key, so a pen with no
						// lines in this direction gives an empty geometry.
						var linesAtLocations_mm = linesAtLocations[(direction, pen)];
						if (linesAtLocations_mm != null)
						{
							var points = linesAtLocations_mm.Select(location_mm =>
							{
								Point[] points;
								double location_pt;
								switch (direction)
								{
                                        // Direction 0 maps only the x coordinate through mmToPt;
                                        // the input y does not matter because the line spans the
                                        // full height.
                                        default:
                                            location_pt = mmToPt.Transform(new Point(location_mm, 0)).X;
                                            points = new []
                                            {
                                                new Point(location_pt, 0),
                                                new Point(location_pt, viewSize_pt.Height),
                                            };
                                            break;
                                        case 1:
                                            location_pt = mmToPt.Transform(new Point(0, location_mm)).Y;
                                            points = new []
                                            {
                                                new Point(0, location_pt),
                                                new Point(viewSize_pt.Width, location_pt),
                                            };
                                            break;
								}
								return (location_pt, points);
							}).ToArray();
							// The figure starts unstroked at the origin. Each line then moves with
							// an unstroked LineTo and draws with a stroked one, so many separate
							// segments share one figure.
							context.BeginFigure(new Point(), false, false);
							foreach (var value in points)
							{
								context.LineTo(value.points[0], false, false);
								// After the stroked segment, a guideline is added half a pen width
								// before the line centre, so the stroke edge lands on a pixel
								// boundary.
								context.LineTo(value.points[1], true, false);
								(direction == 0 ? guidelineSet.GuidelinesX : guidelineSet.GuidelinesY).Add(value.location_pt - pen.Thickness * 0.5);
							}
						}
					}
					guidelineSet.Freeze();
					geometry.Freeze();
					var drawing = new DrawingGroup()
					{
						GuidelineSet = guidelineSet
					};
					drawing.Children.Add(new GeometryDrawing(null, pen, geometry));
					drawing.Freeze();
					drawingGroup.Children.Add(drawing);
				}
			}
			return drawingGroup;
		}

		protected override void OnRender(DrawingContext drawingContext)
		{
			DrawInContext(drawingContext);
		}

		/// <summary>
		/// Paints the rounded azure background, the grid and the border; nothing is drawn until the
		/// document has a device descriptor. A Middle base spreads the grid evenly around 0, while
		/// other bases run it from 0 to the area size.
		/// </summary>
		void DrawInContext(DrawingContext drawingContext){
			base.OnRender(drawingContext);
			
            var document = DataContext as PrintDocument;

            if(document?.DeviceDescriptor == null)
                return;
            
            var offsetBase = ImageOffsetBase;
            
            var printableSize_mm = PrintableAreaSize_mm;
            int xMin = 0;
            int xMax = 0;
            int yMin = 0;
            int yMax = 0;

            if (offsetBase.HorizontalPosition == OffsetBaseHorizontalPosition.Middle)
            {
                // Example for a 213 mm width: floor(106.5) = 106, so xMin = −106. −106 % 5 is −1
                // in C#, so xMin becomes −105. xMax = 106 + 1 = 107, and the loop below emits −105
                // … 105 in steps of 5.
                xMin = -(int)Math.Floor(printableSize_mm.Width * 0.5);
                xMin -= xMin % 5;
                xMax = (int)Math.Floor(printableSize_mm.Width * 0.5);
                xMax += xMax % 5;
            }
            else
            {
                xMin = 0;
                // Truncation drops any partial last millimetre, and since the loop uses x < xMax,
                // no line is drawn at xMax itself.
                xMax = (int)printableSize_mm.Width;
            }
            
            if (offsetBase.VerticalPosition == OffsetBaseVerticalPosition.Middle)
            {
                yMin = -(int)Math.Floor(printableSize_mm.Height * 0.5);
                yMin -= yMin % 5;
                yMax = (int)Math.Floor(printableSize_mm.Height * 0.5);
                yMax += yMax % 5;
            }
            else
            {
                yMin = 0;
                yMax = (int)printableSize_mm.Height;
            }

            var scaleFactor = PresentationSource.FromVisual(this).CompositionTarget.TransformToDevice.M11;
			// Grid geometry uses the arranged size, and the mm-to-pt mapping treats this size as
			// covering the whole printable area.
			Size maximumImageAreaSize_pt = new Size(ActualWidth, ActualHeight);
            float RADIUS = 4;
            RectangleGeometry borderGeometry = new RectangleGeometry(new Rect(maximumImageAreaSize_pt), RADIUS, RADIUS);
            borderGeometry.Freeze();

            // With an image loaded and rolling info on the device, only a band at the bottom gets
            // the background. Example: 300 pt tall view, area height 200 mm, circumference 100 mm
            // → a 150 pt band moved down by 150 pt.
            if (OriginalImage != null && document.DeviceDescriptor.AdditionalInfos.TryGetValue<RollingAdditionalInfo>(out var rollingAdditionalInfo))
            {
                var rect = new Rect(maximumImageAreaSize_pt);
                // Math.Max(1, …) keeps a zero area height from dividing by zero, and Abs drops the
                // sign of the circumference.
                rect.Height = Math.Round(maximumImageAreaSize_pt.Height * Math.Abs(Cylinder.Circumference_mm / Math.Max(1, PrintableAreaSize_mm.Height)));
                rect.Y += maximumImageAreaSize_pt.Height - rect.Height;
                drawingContext.PushClip(new RectangleGeometry(rect));
                drawingContext.DrawGeometry(Brushes.Azure, null, borderGeometry);
			    drawingContext.Pop();
			}
            else
            {
                drawingContext.DrawGeometry(Brushes.Azure, null, borderGeometry);
            }
            
            {
				Transform mmToPt = MmToPtTransform(maximumImageAreaSize_pt, printableSize_mm, offsetBase);
				var locationsX_mm = new List<int>();
				for (int x = xMin; x < xMax; x += 5)
					locationsX_mm.Add(x);

				var locationsY_mm = new List<int>();
				for (int y = yMin; y < yMax; y += 5)
					locationsY_mm.Add(y);

				var lineDrawing_pt = LineDrawingAtOffsets_mm(locationsX_mm, locationsY_mm, mmToPt, maximumImageAreaSize_pt);
				// Clipping to the rounded border keeps line ends inside the rounded corners.
				lineDrawing_pt.ClipGeometry = borderGeometry;
				lineDrawing_pt.Freeze();
				drawingContext.DrawDrawing(lineDrawing_pt);
			}

			// The border is drawn after the grid, so it covers line ends at the edge.
			var borderPen = new Pen(new SolidColorBrush(Color.FromRgb(0x20, 0x20, 0x20)), 1);
			borderPen.Freeze();
            drawingContext.DrawGeometry(null, borderPen, borderGeometry);

			System.GC.Collect( );
		}

		/// <summary>
		/// Scales the element from 1.1 (1.05 when tiles exist) back to 1 over 700 ms with an
		/// elastic overshoot. The centre uses Width and Height, which ArrangeOverride sets on
		/// ImageView and the tiles before calling this.
		/// </summary>
		private void BounceImageViewScale(FrameworkElement element)
		{
			var scaleTransform = new ScaleTransform()
			{
				CenterX = element.Width * 0.5,
				CenterY = element.Height * 0.5
			};
			var animation = new DoubleAnimation(_repeatedImageRectangles.Length != 0 ? 1.05f : 1.1f, 1, new Duration(TimeSpan.FromMilliseconds(700)))
			{
				EasingFunction = new ElasticEase()
				{
					Oscillations = 2,
					EasingMode = EasingMode.EaseOut
				}
			};
			scaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, animation);
			scaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, animation);
			element.RenderTransform = scaleTransform;
		}
		#endregion
		
		/// <summary>
		/// Snap distance in points. TranslateImage and SelectionBox_Resize convert it to
		/// millimetres at the current zoom, so snapping covers the same screen distance at any view
		/// size.
		/// </summary>
		private double SnapThreshold_pt = 7;

		/// <summary>
		/// Attaches the selection box transform, starts with the guide lines hidden, and subscribes
		/// to DataContext changes and to the document's repeat margins.
		/// </summary>
		public PreviewGridView()
		{
			this.InitializeComponent( );

			SelectionBoxTranslateTransform = new TranslateTransform();
			SelectionBox.RenderTransform = SelectionBoxTranslateTransform;

			HideOffsetFitLines();
			
			// A new DataContext marks the next layout to skip the bounce and forces a re-arrange.
			this.DataContextChanged += (sender, e) =>
			{
				if (sender is PreviewGridView instance)
				{
					instance._disablesImageChangedAnimationOnNextLayout = true;
					instance.InvalidateArrange();
				}
			};

            // The document's margins are watched through property paths; each change only
            // re-arranges, and tile spacing still comes from this view's own margin properties.
            _imageRepeatMarginObservers = new[]
            {
	            new PropertyObserver<PreviewGridView>(this, "DataContext.ImageRepeatXMargin_mm", (sender, e) => sender._imageRepeatMarginDidChange(e)),
	            new PropertyObserver<PreviewGridView>(this, "DataContext.ImageRepeatYMargin_mm", (sender, e) => sender._imageRepeatMarginDidChange(e)),
            }.ToArray();

            // The label text is looked up in the localisation table by key.
            _dropHereLabel.Text = LocalizableTable.Main["Preview_DropImageHere"];
		}

		/// <summary>
		/// Extra tiles for repeated images, in row-by-row order with tile (0,0) left out.
		/// </summary>
		private System.Windows.Shapes.Rectangle[] _repeatedImageRectangles = new System.Windows.Shapes.Rectangle [0];

		#region Preview Item Property Change Observing
		/// <summary>
		/// Log of property changes between layouts, keyed by property. Each entry keeps the first
		/// old value and the latest new value.
		/// </summary>
		private Dictionary<IChangedProperty, (object oldValue, object newValue)> ChangedPropertyValuesBeforeLayout = new Dictionary<IChangedProperty, (object oldValue, object newValue)>();

        /// <summary>
        /// Example: orientation 0 → 1 and then 1 → 2 before a layout is stored as (0, 2), so the
        /// animation covers the whole change. Only the image branch of ArrangeOverride clears the
        /// log.
        /// </summary>
        private void SetChangedProperty<ValueType>(ChangedProperty<ValueType> changedProperty, ValueType oldValue, ValueType newValue)
		{
			if (ChangedPropertyValuesBeforeLayout.ContainsKey(changedProperty))
			{
				ChangedPropertyValuesBeforeLayout[changedProperty] = (ChangedPropertyValuesBeforeLayout[changedProperty].oldValue, newValue);
			}
			else
			{
				ChangedPropertyValuesBeforeLayout[changedProperty] = (oldValue, newValue);
			}
		}
		/// <summary>
		/// Unboxes the event's old and new values as the property's value type; a value of another
		/// type throws InvalidCastException.
		/// </summary>
		private void SetChangedProperty<ValueType>(ChangedProperty<ValueType> changedProperty, DependencyPropertyChangedEventArgs args)
		{
			SetChangedProperty(changedProperty, (ValueType)args.OldValue, (ValueType)args.NewValue);
		}
		#endregion

		/// <summary>
		/// OverflownAmountBox is measured here so its DesiredSize is ready when ArrangeOverride
		/// places it near the bottom-left corner.
		/// </summary>
		protected override Size MeasureOverride(Size availableSize)
		{
			OverflownAmountBox.Measure(availableSize);
			return base.MeasureOverride(availableSize);
		}

		/// <summary>
		/// Previous arrange size; a change of size turns off the move and scale animations for that
		/// pass.
		/// </summary>
		private Size lastArrangeSize = Size.Empty;
		/// <summary>
		/// Positions every child from the current properties. Without a device descriptor nothing
		/// is arranged, and without an image only the centred drop label shows. Otherwise the image
		/// frame is computed in mm, scaled to points and animated from the old frame when nothing
		/// disruptive changed; the tiles, selection box and guide lines follow it.
		/// </summary>
		protected override Size ArrangeOverride(Size finalSize)
        {
            // The flag is read and reset at once, so it affects exactly one pass, including one
            // that returns early.
            var disablesImageChangedAnimationOnNextLayout = _disablesImageChangedAnimationOnNextLayout;
            _disablesImageChangedAnimationOnNextLayout = false;
            var changesBoundsSize = lastArrangeSize != finalSize;
            lastArrangeSize = finalSize;
            var document = DataContext as PrintDocument;
            // This early return leaves the children unarranged and the change log untouched.
            if(document?.DeviceDescriptor == null)
            {
	            return finalSize;
            }
            
            // The canvas holding ImageView and the tiles covers the whole arranged view in points.
            var maximumImageAreaRect_pt = new Rect(finalSize);
            _clippedCanvas.Width = maximumImageAreaRect_pt.Width;
            _clippedCanvas.Height = maximumImageAreaRect_pt.Height;
            _clippedCanvas.Arrange(maximumImageAreaRect_pt);
            
            Size printableAreaSize_mm = PrintableAreaSize_mm;

			if (OriginalImage == null)
			{
                // All image-related elements are collapsed, so nothing from an earlier image stays
                // visible.
                foreach (var view in new UIElement[]{ImageView, SelectionBox, XOffsetFitLine, YOffsetFitLine, ResizingOffsetFitLine, ResizingFlippedOffsetFitLine})
                {
                    view.Visibility = Visibility.Collapsed;
                }
                _dropHereLabel.Visibility = Visibility.Visible;
                
				_dropHereLabel.Measure(finalSize);
				var dropHereLabelRect = new Rect(_dropHereLabel.DesiredSize);
				// Centres the label using its desired size.
				dropHereLabelRect.X += (finalSize.Width - dropHereLabelRect.Width) * 0.5;
				dropHereLabelRect.Y += (finalSize.Height - dropHereLabelRect.Height) * 0.5;
				_dropHereLabel.Arrange(dropHereLabelRect);
			}
			else
			{
				// Read before visibility is forced on, so a switch from hidden to shown can
				// trigger the bounce at the end of this pass.
				var wasHidden = this.ImageView.Visibility != Visibility.Visible;
                ImageView.Visibility = Visibility.Visible;
				SelectionBox.Visibility = Visibility.Visible;
                _dropHereLabel.Visibility = Visibility.Collapsed;
                
                var imageOffset_mm = ImageOffset_mm;

                // AllImageArea_mm spans all tiles. Middle bases centre that whole area, while
                // Left, Right and Top bases put the first tile at the offset.
                var allImageArea_mm = document.AllImageArea_mm;
                var imageFrame_mm = new Rect(ImageSizeForDisplay_mm);
                
                switch (ImageOffsetBase.HorizontalPosition)
                {
                    case OffsetBaseHorizontalPosition.Left:
                        imageFrame_mm.X = imageOffset_mm.X;
                        break;
                    case OffsetBaseHorizontalPosition.Right:
                        // With a Right base the offset is the gap between the tile's right edge
                        // and the area's right edge. Example: 200 mm area, offset 10, width 50 → X
                        // = 140.
                        imageFrame_mm.X = printableAreaSize_mm.Width - imageOffset_mm.X - imageFrame_mm.Width;
                        break;
                    case OffsetBaseHorizontalPosition.Middle:
                        imageFrame_mm.X = imageOffset_mm.X + (printableAreaSize_mm.Width - allImageArea_mm.Width) * 0.5;
                        break;
                }
                
                switch (ImageOffsetBase.VerticalPosition)
                {
                    case OffsetBaseVerticalPosition.Top:
                        imageFrame_mm.Y = imageOffset_mm.Y;
                        break;
                    case OffsetBaseVerticalPosition.Middle:
                        // Middle and Bottom bases negate Y so a positive offset moves up. Example
                        // for Bottom: area height 150, all-image height 40, offset 10 → Y = −10 +
                        // 110 = 100.
                        imageFrame_mm.Y = -imageOffset_mm.Y + (printableAreaSize_mm.Height - allImageArea_mm.Height) * 0.5;
                        break;
                    case OffsetBaseVerticalPosition.Bottom:
                        imageFrame_mm.Y = -imageOffset_mm.Y + (printableAreaSize_mm.Height - allImageArea_mm.Height);
                        break;
                }
                
                // Points per millimetre from the widths only, the same ratio MmToPtTransform uses.
                var viewScaleFactor = finalSize.Width / printableAreaSize_mm.Width;
                TransformGroup imageRectTransform;
                // Sequence views are arranged only when their count matches the source rects; the
                // SplittedImageSourceRects_mm setter keeps the two in step.
                if (SplittedImageSourceRects_mm.Length != 0
                    && SplittedImageSourceRects_mm.Length == _sequenceViews.Length)
                {
                    // Scales by −factor horizontally and then shifts by the view width, mirroring
                    // each rect across the view. Example: 400 pt view at 2 pt/mm, rect X 10, W 20
                    // mm → −20…−60 pt → 340…380 pt.
                    imageRectTransform = new TransformGroup();
                    imageRectTransform.Children = new TransformCollection(new Transform[]
                    {
                        new ScaleTransform(-viewScaleFactor, viewScaleFactor),
                        new TranslateTransform(finalSize.Width, 0)
                    });
                    
                    for (int x = 0, count = SplittedImageSourceRects_mm.Length; x < count; x ++)
                    {
                        var sequenceRect_mm = SplittedImageSourceRects_mm[x];
                        var sequenceView = _sequenceViews[x];

                        var sequenceViewRect = imageRectTransform.TransformBounds(sequenceRect_mm);
                        
                        sequenceView.Arrange(sequenceViewRect);
                    }
                }

				// A plain scale with no base handling, because imageFrame_mm is already in
				// top-left mm coordinates.
				var imageTransform = new ScaleTransform(viewScaleFactor, viewScaleFactor);
                
                // xMin and yMin give the point the offset points to, in top-left mm coordinates;
                // the X and Y guide lines are drawn through it.
                double xMin, yMin;
                switch (ImageOffsetBase.HorizontalPosition)
				{
					case OffsetBaseHorizontalPosition.Left:
						xMin = imageOffset_mm.X;
						break;
					case OffsetBaseHorizontalPosition.Middle:
						xMin = imageOffset_mm.X + printableAreaSize_mm.Width * 0.5;
						break;
					case OffsetBaseHorizontalPosition.Right:
						xMin = printableAreaSize_mm.Width - imageOffset_mm.X;
						break;
					// An unknown enum value throws rather than leaving xMin unset.
					default: throw new System.Runtime.CompilerServices.SwitchExpressionException(ImageOffsetBase.HorizontalPosition);
				}
				switch (ImageOffsetBase.VerticalPosition)
				{
					case OffsetBaseVerticalPosition.Top:
						yMin = imageOffset_mm.Y;
						break;
					case OffsetBaseVerticalPosition.Middle:
						yMin = printableAreaSize_mm.Height * 0.5 - imageOffset_mm.Y;
						break;
					case OffsetBaseVerticalPosition.Bottom:
						yMin = printableAreaSize_mm.Height - imageOffset_mm.Y;
						break;
					default: throw new System.Runtime.CompilerServices.SwitchExpressionException(ImageOffsetBase.VerticalPosition);
				}
                var xyMin = new Point(xMin, yMin);
				var xyMin_pt = imageTransform.Transform(xyMin);
                var imageFrame_pt = imageTransform.TransformBounds(imageFrame_mm);
				// The old frame is read before Width and Height are overwritten, so the scale and
				// slide animations can start from it.
				var oldImageViewFrame_pt = new Rect((double)ImageView.GetValue(Canvas.LeftProperty), (double)ImageView.GetValue(Canvas.TopProperty), ImageView.Width, ImageView.Height);
                ImageView.Width = imageFrame_pt.Width;
                ImageView.Height = imageFrame_pt.Height;

				var multipleImagesAreDisplayed = ImageRepeatXCount * ImageRepeatYCount > 1;

				// Animates only when the view size is unchanged, no thumb or touch drag is active,
				// a single tile is shown and the image wasn't replaced; in every other case the
				// image jumps to the new frame.
				if (!changesBoundsSize && _resize_thumb == null && !multipleImagesAreDisplayed
				    && !ChangedPropertyValuesBeforeLayout.ContainsKey(ChangedProperties.Image)
				    )
				{
                    AnimationContext.PerformAnimation(animationContext =>
                    {
						ImageView.Animate(Canvas.TopProperty, imageFrame_pt.Top);
						ImageView.Animate(Canvas.LeftProperty, imageFrame_pt.Left);

						bool imageFrameSwapsHeightAndWidth = false;
						// A logged orientation change adds a rotation animation by the net number
						// of quarter turns.
						if (ChangedPropertyValuesBeforeLayout.TryGetChange(ChangedProperties.ImageOrientation, out (int oldValue, int newValue) info))
						{
                            // if the preview item changed its orientation, also display an animation of it
                            var orientation = (128 + info.newValue - info.oldValue) % 4;
                            if (orientation == 3)
                            {
                                orientation = -1;
                            }

                            // An odd number of quarter turns swaps width and height, so the scale
                            // animation below compares against the old height.
                            imageFrameSwapsHeightAndWidth = (info.newValue - info.oldValue) % 2 != 0;

                            ImageRotateTransform.AnimateAdditive(RotateTransform.AngleProperty,
							    -90 * orientation);
						}

						if (ImageView.Width > 0)
						{
							var oldWidth = imageFrameSwapsHeightAndWidth ? oldImageViewFrame_pt.Height : oldImageViewFrame_pt.Width;
                            // Starting the scale at old width / new width shows the image at its
                            // old size first and then animates it to 1. Example: old 120 pt, new
                            // 80 pt → starts at 1.5.
                            var animationScaleFactor = oldWidth / ImageView.Width;
							ImageScaleTransform.AnimateAdditive(ScaleTransform.ScaleXProperty, animationScaleFactor, 1, isAdditive: false, easing: false);
							ImageScaleTransform.AnimateAdditive(ScaleTransform.ScaleYProperty, animationScaleFactor, 1, isAdditive: false, easing: false);
						}

						if (!ChangedPropertyValuesBeforeLayout.ContainsKey(ChangedProperties.ImageSizeForDisplay_mm))
						{
							// Don't show animation when user scales
							SelectionBoxTranslateTransform.AnimateAdditive(TranslateTransform.XProperty, oldImageViewFrame_pt.Left - imageFrame_pt.Left);
							SelectionBoxTranslateTransform.AnimateAdditive(TranslateTransform.YProperty, oldImageViewFrame_pt.Top - imageFrame_pt.Top);
						}
                    });
				}
				else
				{
                    AnimationContext.PerformWithoutAnimation(animationContext =>
                    {
						ImageView.Animate(Canvas.TopProperty, imageFrame_pt.Top);
						ImageView.Animate(Canvas.LeftProperty, imageFrame_pt.Left);
					});
				}


				// Tiles are positioned only when the pool size matches the current counts, which
				// _imageRepeatCountDidChange maintains; document cannot be null here because of
				// the early return above.
				if(document != null && (ImageRepeatXCount*ImageRepeatYCount - 1) == _repeatedImageRectangles.Count())
				{
					foreach (var (x, y) in Enumerable.Range(0, ImageRepeatXCount).SelectMany(x => Enumerable.Range(0, ImageRepeatYCount).Select(y => (x, y))))
					{
						if(x != 0 || y != 0)
						{
							// Uses the creation order from _imageRepeatCountDidChange. Example
							// with XCount 3: tile (2,1) → 1×3 + 2 − 1 = 4.
							var rect = _repeatedImageRectangles[y * ImageRepeatXCount + x - 1];
							var rectInImageSpace = imageFrame_mm;
							// Left and Middle bases repeat to the right and a Right base repeats
							// to the left; rows always step downward by tile height plus the Y
							// margin.
							switch (ImageOffsetBase.HorizontalPosition)
							{
								case OffsetBaseHorizontalPosition.Left:
								case OffsetBaseHorizontalPosition.Middle:
									rectInImageSpace.X += (imageFrame_mm.Width + ImageRepeatXMargin_mm) * x;
									break;
								case OffsetBaseHorizontalPosition.Right:
									rectInImageSpace.X -= (imageFrame_mm.Width + ImageRepeatXMargin_mm) * x;
									break;
							}
							rectInImageSpace.Y += (imageFrame_mm.Height + ImageRepeatYMargin_mm) * y;
							
							var rectInScreenSpace =  imageTransform.TransformBounds(rectInImageSpace);
							rect.Width = rectInScreenSpace.Width;
							rect.Height = rectInScreenSpace.Height;
							Canvas.SetTop(rect, rectInScreenSpace.Top);
							Canvas.SetLeft(rect, rectInScreenSpace.Left);
						}
                    }
				}

				// Zero margin, so the selection box covers exactly the scaled area of all tiles.
				System.Windows.Thickness lineMargin = new System.Windows.Thickness(0);
				var outLinePosition_pt = allImageArea_mm;
				outLinePosition_pt = imageTransform.TransformBounds(outLinePosition_pt);
				outLinePosition_pt.X += lineMargin.Left;
				outLinePosition_pt.Y += lineMargin.Top;
				outLinePosition_pt.Width -= lineMargin.Left + lineMargin.Right;
				outLinePosition_pt.Height -= lineMargin.Top + lineMargin.Bottom;
				
				SelectionBox.Arrange(outLinePosition_pt);

				// The guide lines through the offset point show while ShowsOffsetLine is on:
				// during drags and briefly after arrow-key moves.
				if (ShowsOffsetLine)
				{
					// A 9999 pt tall strip shifted up by 4444 pt reaches past the top and bottom
					// of any ordinary view.
					Rect newXFitLineRect = new Rect(finalSize);
					newXFitLineRect.Height = 9999;
					newXFitLineRect.Y -= 4444;
					newXFitLineRect.X = xyMin_pt.X;
					
					// An offset on a whole multiple of 5 mm gets a thicker red line; any other
					// offset gets a thin blue one.
					if (imageOffset_mm.X % 5 == 0)
					{
						newXFitLineRect.Width = 2;
						XOffsetFitLine.Fill = Brushes.Red;
					}
					else
					{
						newXFitLineRect.Width = 1;
						XOffsetFitLine.Fill = Brushes.Blue;
					}
					
					// At 0 the line stays at the left edge, at the right edge it moves fully
					// inside, and anywhere else it is centred on the position.
					if (newXFitLineRect.X != 0)
					{
						if (newXFitLineRect.X == finalSize.Width)
							newXFitLineRect.X -= newXFitLineRect.Width;
						else
							newXFitLineRect.X -= newXFitLineRect.Width * 0.5;
                    }
                    
					XOffsetFitLine.Arrange(newXFitLineRect);
					XOffsetFitLine.Visibility = Visibility.Visible;
				}
				else
				{
					XOffsetFitLine.Visibility = Visibility.Hidden;
				}


				if (ShowsOffsetLine)
				{
					Rect newYFitLineRect = new Rect(finalSize);
					newYFitLineRect.Width = 9999;
					newYFitLineRect.X -= 4444;
					newYFitLineRect.Y = xyMin_pt.Y;
					
					if (imageOffset_mm.Y % 5 == 0)
					{
						newYFitLineRect.Height = 2;
						YOffsetFitLine.Fill = Brushes.Red;
					}
					else
					{
						newYFitLineRect.Height = 1;
						YOffsetFitLine.Fill = Brushes.Blue;
					}
					
					if (newYFitLineRect.Y != 0)
					{
						if (newYFitLineRect.Y == finalSize.Height)
							newYFitLineRect.Y -= newYFitLineRect.Height;
						else
							newYFitLineRect.Y -= newYFitLineRect.Height * 0.5;
                    }
                    
					YOffsetFitLine.Arrange(newYFitLineRect);

					YOffsetFitLine.Visibility = Visibility.Visible;
				}
				else
				{
					YOffsetFitLine.Visibility = Visibility.Hidden;
				}

				if (ShowsOffsetLine)
				{
					// Resize guides: for an edge thumb, when the offset is snapped, works out the
					// mm position of the dragged edge (and, for Middle bases, of the opposite
					// edge). Red lines are drawn there only if that edge also sits on the snap
					// grid.
					var snapped = ImageOffsetIsSnapped(imageOffset_mm);
					int? offsetMargin = null;
					int? offsetMarginEnd = null;
					bool horizontalLine = false;
							
					if (_resize_thumb == SelectionBox.TopMiddleThumb)
					{
						if(snapped.Item2) // y
						{
							switch (ImageOffsetBase.VerticalPosition)
							{
								case OffsetBaseVerticalPosition.Middle:
									// With a Middle base the image spans offset ± half its height.
									// Example: offset 0, height 50 → edges at 25 and −25, both on
									// the 25 mm grid.
									double yOffsetMargin_mm = imageOffset_mm.Y + allImageArea_mm.Height * 0.5;
									double yOffsetMarginEnd_mm = imageOffset_mm.Y - allImageArea_mm.Height * 0.5;
									if (ImageOffsetIsSnapped(new Point(0, yOffsetMargin_mm)).Item2)
									{
										offsetMargin = (int)Math.Round(yOffsetMargin_mm);
										offsetMarginEnd = (int)Math.Round(yOffsetMarginEnd_mm);
                                        horizontalLine = true;
									}
									break;
								case OffsetBaseVerticalPosition.Bottom:
									// With a Bottom base Y grows upward, so the top edge lies at
									// offset plus height.
									double yOffsetMargin_mm_2 = imageOffset_mm.Y + allImageArea_mm.Height;
									if (ImageOffsetIsSnapped(new Point(0, yOffsetMargin_mm_2)).Item2)
									{
										offsetMargin = (int)Math.Round(yOffsetMargin_mm_2);
										horizontalLine = true;
                                    }
									break;
							}
						}
					}
					else if (_resize_thumb == SelectionBox.BottomMiddleThumb)
					{
						if(snapped.Item2)
						{
							double yOffsetMargin_mm;
							double? yOffsetMarginEnd_mm = null;
							if(ImageOffsetBase.VerticalPosition == OffsetBaseVerticalPosition.Middle)
							{
								yOffsetMargin_mm = imageOffset_mm.Y - allImageArea_mm.Height * 0.5;
								yOffsetMarginEnd_mm = imageOffset_mm.Y + allImageArea_mm.Height * 0.5;
							}
							else // Top
							{
								// With a Top base Y grows downward, so the bottom edge lies at
								// offset plus height.
								yOffsetMargin_mm = imageOffset_mm.Y + allImageArea_mm.Height;
							}
							if (ImageOffsetIsSnapped(new Point(0, yOffsetMargin_mm)).Item2)
							{
								offsetMargin = (int)Math.Round(yOffsetMargin_mm);
								if(yOffsetMarginEnd_mm.HasValue)
									offsetMarginEnd = (int)Math.Round(yOffsetMarginEnd_mm.Value);
								horizontalLine = true;
                            }
						}
					}
					else if (_resize_thumb == SelectionBox.LeftThumb)
					{
						// Left and Right thumbs set offsetMargin without setting horizontalLine,
						// so their guides are vertical lines from RectForLineX.
						if(snapped.Item1)
						{
							double xOffsetMargin_mm;
							double? xOffsetMarginEnd_mm = null;
							if(ImageOffsetBase.HorizontalPosition == OffsetBaseHorizontalPosition.Middle)
							{
								xOffsetMargin_mm = imageOffset_mm.X - allImageArea_mm.Width * 0.5;
								xOffsetMarginEnd_mm = imageOffset_mm.X + allImageArea_mm.Width * 0.5;
							}
							else
							{
								xOffsetMargin_mm = imageOffset_mm.X + allImageArea_mm.Width;
							}
							if (ImageOffsetIsSnapped(new Point(xOffsetMargin_mm, 0)).Item1)
							{
								offsetMargin = (int)Math.Round(xOffsetMargin_mm);
								if(xOffsetMarginEnd_mm.HasValue)
									offsetMarginEnd = (int)Math.Round(xOffsetMarginEnd_mm.Value);
							}
						}
					}
					else if (_resize_thumb == SelectionBox.RightThumb)
					{
						if(snapped.Item1)
						{
							double xOffsetMargin_mm;
							double? xOffsetMarginEnd_mm = null;
							if(ImageOffsetBase.HorizontalPosition == OffsetBaseHorizontalPosition.Middle)
							{
								xOffsetMargin_mm = imageOffset_mm.X + allImageArea_mm.Width * 0.5;
								xOffsetMarginEnd_mm = imageOffset_mm.X - allImageArea_mm.Width * 0.5;
							}
							else
							{
								xOffsetMargin_mm = imageOffset_mm.X + allImageArea_mm.Width;
							}
							if (ImageOffsetIsSnapped(new Point(xOffsetMargin_mm, 0)).Item1)
							{
								offsetMargin = (int)Math.Round(xOffsetMargin_mm);
								if(xOffsetMarginEnd_mm.HasValue)
									offsetMarginEnd = (int)Math.Round(xOffsetMarginEnd_mm.Value);
							}
						}
					}
                    // offsetMargin is set only when the dragged edge snapped; otherwise both
                    // resize guides are hidden.
                    if (offsetMargin != null)
                    {
                        var offset = offsetMargin.GetValueOrDefault();
                        // Lines are 1.5 pt on displays above 96 dpi and 1 pt otherwise.
                        var lineWidth = PresentationSource.FromVisual(this).CompositionTarget.TransformToDevice.M11 > 1 ? 1.5f : 1;
                        var brush = Brushes.Red;
                        ResizingOffsetFitLine.Fill = brush;
                        if (horizontalLine)
                        {
                            ResizingOffsetFitLine.Arrange(RectForLineY(offset, lineWidth));
                        }
                        else
                        {
                            ResizingOffsetFitLine.Arrange(RectForLineX(offset, lineWidth));
                        }
                        ResizingOffsetFitLine.Visibility = Visibility.Visible;
                        
                        // The second guide appears only for Middle bases, where both edges move
                        // together.
                        if (offsetMarginEnd != null)
                        {
                            var offsetEnd = offsetMarginEnd.GetValueOrDefault();
                            ResizingFlippedOffsetFitLine.Fill = brush;
                            if (horizontalLine)
                            {
                                ResizingFlippedOffsetFitLine.Arrange(RectForLineY(offsetEnd, lineWidth));
                            }
                            else
                            {
                                ResizingFlippedOffsetFitLine.Arrange(RectForLineX(offsetEnd, lineWidth));
                            }
                            ResizingFlippedOffsetFitLine.Visibility = Visibility.Visible;
                        }
                        else
                        {
                            ResizingFlippedOffsetFitLine.Visibility = Visibility.Hidden;
                        }
					}
					else
					{
						ResizingOffsetFitLine.Visibility = Visibility.Hidden;
						ResizingFlippedOffsetFitLine.Visibility = Visibility.Hidden;
					}
				}
				else
				{
					ResizingOffsetFitLine.Visibility = Visibility.Hidden;
					ResizingFlippedOffsetFitLine.Visibility = Visibility.Hidden;
				}

				// Bounces only when the image just became visible and this layout doesn't follow a
				// DataContext switch.
				if(wasHidden && !disablesImageChangedAnimationOnNextLayout)
				{
					BounceImageViewScale(ImageView);
					foreach(var rect in _repeatedImageRectangles)
						BounceImageViewScale(rect);
				}
                
                // Clearing here closes the change window; the next layout sees only changes made
                // after this pass.
                ChangedPropertyValuesBeforeLayout.Clear();
            }

            {
                // The overflow box sits 20 pt from the left and bottom edges at its desired size.
                var overflownAmountBoxRect = new Rect(OverflownAmountBox.DesiredSize);
                overflownAmountBoxRect.X = 20;
                overflownAmountBoxRect.Y = finalSize.Height - overflownAmountBoxRect.Height - 20;
                OverflownAmountBox.Arrange(overflownAmountBoxRect);
            }

			return finalSize;
		}

		/// <summary>
		/// Rectangle for a vertical guide at a mm X in the current view, spanning 13 view heights
		/// and starting 6 above the top. Returns Rect.Empty when there is no device.
		/// </summary>
		Rect RectForLineX(int xOffset_mm, double lineWidth)
        {
            if(((PrintDocument)DataContext)?.DeviceDescriptor == null)
                return Rect.Empty;
            
			var viewSize_pt = new Size(ActualWidth, ActualHeight);
            var offsetBase = ImageOffsetBase;
            var printableAreaSize_mm = PrintableAreaSize_mm;
			
			var mmToPt = MmToPtTransform(viewSize_pt, printableAreaSize_mm, offsetBase);
			var lineRect = new Rect(mmToPt.Transform(new Point(xOffset_mm, 0)).X, -(viewSize_pt.Height * 6), lineWidth, viewSize_pt.Height * 13);
			
            // Lines wider than 1.5 pt are kept inside the view at the edges; narrower ones are
            // always centred. Example: width 1 at x 200 → X 199.5.
            if (lineRect.Width > 1.5)
            {
                if(lineRect.X != 0)
                {
                    if (lineRect.X == viewSize_pt.Width)
                        lineRect.X -= lineRect.Width;
                    else
                        lineRect.X -= lineRect.Width * 0.5;
                }
            }
            else
            {
                lineRect.X -= lineRect.Width * 0.5;
            }
                    
            return lineRect;
        }
		
		/// <summary>
		/// Horizontal counterpart of RectForLineX, spanning exactly the view width.
		/// </summary>
		Rect RectForLineY(int yOffset_mm, double lineWidth)
		{
            if (((PrintDocument)DataContext)?.DeviceDescriptor == null)
                return Rect.Empty;

            var viewSize_pt = new Size(ActualWidth, ActualHeight);
            var offsetBase = ImageOffsetBase;
            var printableAreaSize_mm = PrintableAreaSize_mm;

            var mmToPt = MmToPtTransform(viewSize_pt, printableAreaSize_mm, offsetBase);
            var lineRect = new Rect(0, mmToPt.Transform(new Point(0, yOffset_mm)).Y, viewSize_pt.Width, lineWidth);

            if (lineRect.Height > 1.5)
            {
                if(lineRect.Y != 0)
                {
                    if (lineRect.Y == viewSize_pt.Height)
                        lineRect.Y -= lineRect.Height;
                    else
                        lineRect.Y -= lineRect.Height * 0.5;
                }
            }
            else
            {
                lineRect.Y -= lineRect.Height * 0.5;
            }

            return lineRect;
        }

		struct _RangeRect
		{
			public double MinX, MinY, MaxX, MaxY;
		}

		/// <summary>
		/// Grid extent in mm for the current base, computed in doubles. Example, Middle base, width
		/// 213: minX = −106.5 − (−1.5) = −105, maxX = 106.5 + 1.5 = 108. Other bases span 0 to the
		/// size, and an empty size gives all zeros.
		/// </summary>
		private _RangeRect VisibleCanvasGridArea_mm
		{
			get
			{
				double minX = 0;
				double minY = 0;
				double maxX = 0;
				double maxY = 0;
				var printableAreaSize_mm = PrintableAreaSize_mm;
				if(!printableAreaSize_mm.IsEmpty)
				{
					var offsetBase = ImageOffsetBase;
					if (offsetBase.HorizontalPosition == OffsetBaseHorizontalPosition.Middle)
					{
						minX = -(printableAreaSize_mm.Width * 0.5);
						minX = minX - minX % 5;
						maxX = printableAreaSize_mm.Width * 0.5;
						maxX = maxX + maxX % 5;
                    }
                    else
                    {
                        minX = 0;
                        maxX = printableAreaSize_mm.Width;
                    }
                   
					if (offsetBase.VerticalPosition == OffsetBaseVerticalPosition.Middle)
					{
						minY = -(printableAreaSize_mm.Height * 0.5);
						minY = minY - minY % 5;
						maxY = printableAreaSize_mm.Height * 0.5;
						maxY = maxY + maxY % 5;
					}
					else
					{
						minY = 0;
						maxY = printableAreaSize_mm.Height;
					}
				}
				return new _RangeRect { MinX = minX, MaxX = maxX, MinY = minY, MaxY = maxY };
			}
		}

		/// <summary>
		/// Axis a Shift-drag is limited to; TranslateImage moves the image only along the named
		/// axis.
		/// </summary>
		enum TranslationFixedAxis
		{
			X, Y
        }
        
        /// <summary>
        /// Callback for each snap location; setting stop ends the enumeration early.
        /// </summary>
        public delegate void SnapLocationIterationHandler(double location_mm, out bool stop);

        /// <summary>
        /// Steps from MinX to MaxX inclusive by 5 mm and reports only multiples of 50, e.g. −100,
        /// −50, 0, 50, 100 for the 213 mm Middle example. Nothing is reported while
        /// _translation_fixedAxis is X.
        /// </summary>
        private void move_enumerateSnapLocationsX_mm(SnapLocationIterationHandler handler)
        {
            if (_translation_fixedAxis != TranslationFixedAxis.X)
            {
                var range = VisibleCanvasGridArea_mm;
                for (double x = range.MinX; x <= range.MaxX; x += 5)
                {
                    if (x % 50 == 0)
                    {
                        handler(x, out var stop);
                        if (stop)
                            break;
                    }
                }
            }
        }

        private void move_enumerateSnapLocationsY_mm(SnapLocationIterationHandler handler)
        {
            if (_translation_fixedAxis != TranslationFixedAxis.Y)
            {
                var range = VisibleCanvasGridArea_mm;
                for (double y = range.MinY; y <= range.MaxY; y += 5)
                {
                    if (y % 50 == 0)
                    {
                        handler(y, out var stop);
                        if (stop)
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Rounds to the nearest multiple of interval and returns the signed remainder. Example: 73
        /// with 50 → (50, 23); 130 → (150, −20). Math.Round rounds halves to even by default, so 25
        /// → (0, 25).
        /// </summary>
        private (double location, double diff) GetNearestOffsetInfo(double value, double interval)
        {
            var location = Math.Round(value / interval) * interval;
            return (location, value - location);
        }

        /// <summary>
        /// Snap spacing per axis: 25 mm for a Middle base and 50 mm otherwise, or 50 mm on both
        /// axes when DataContext isn't a PrintDocument.
        /// </summary>
        private (double x, double y) SnapInterval_mm
        {
            get
            {
                if (DataContext is not PrintDocument document)
                    return (50, 50);
                var offsetBase = ImageOffsetBase;
                return (offsetBase.HorizontalPosition == OffsetBaseHorizontalPosition.Middle ? 25 : 50,
                    offsetBase.VerticalPosition == OffsetBaseVerticalPosition.Middle ? 25 : 50);
            }
        }

        /// <summary>
        /// For each axis, true when the value is within 0.2 mm of the snap spacing. Example for a
        /// Middle base: 49.9 → nearest 50, diff −0.1 → snapped. Both are false without a
        /// PrintDocument.
        /// </summary>
        private (bool, bool) ImageOffsetIsSnapped(Point imageOffset_mm)
        {
            if (DataContext is not PrintDocument document)
                return (false, false);
            var interval = SnapInterval_mm;
            return (Math.Abs(GetNearestOffsetInfo(imageOffset_mm.X, interval.x).diff) < 0.2f, Math.Abs(GetNearestOffsetInfo(imageOffset_mm.Y, interval.y).diff) < 0.2f);
        }
        
        #region Offset Fit Lines
        
        /// <summary>
        /// Stops and drops any pending hide timer; the property setter re-arranges only if the
        /// lines were showing.
        /// </summary>
        public void HideOffsetFitLines()
        {
            ShowsOffsetLine = false;
            if (HideOffsetFitLinesTimer != null)
            {
                HideOffsetFitLinesTimer.Stop();
                HideOffsetFitLinesTimer = null;
            }
        }
        
        /// <summary>
        /// Shows the guide lines and restarts a 0.5 s timer. Each call replaces the previous timer,
        /// so a run of quick key presses keeps the lines visible until 0.5 s after the last one.
        /// </summary>
        public void FlashOffsetFitLines()
        {
            if (HideOffsetFitLinesTimer != null)
            {
                HideOffsetFitLinesTimer.Stop();
                HideOffsetFitLinesTimer = null;
            }
            HideOffsetFitLinesTimer = new DispatcherTimer( DispatcherPriority.Normal, Dispatcher);
            HideOffsetFitLinesTimer.Interval = TimeSpan.FromSeconds(0.5f);
            // The tick calls HideOffsetFitLines, which stops and clears this timer, so it fires
            // only once.
            HideOffsetFitLinesTimer.Tick += (sender, e) => {
                HideOffsetFitLines();
            };
            HideOffsetFitLinesTimer.Start();
            ShowsOffsetLine = true;
        }
        
        private DispatcherTimer HideOffsetFitLinesTimer;
        private bool _showsOffsetLine;

        /// <summary>
        /// The setter re-arranges only on a real change, because ArrangeOverride is where the guide
        /// lines are shown or hidden.
        /// </summary>
        private bool ShowsOffsetLine
        {
            get => _showsOffsetLine;
            set
            {
                if (_showsOffsetLine != value)
                {
                    _showsOffsetLine = value;
                    InvalidateArrange();
                }
            }
        }
        #endregion
		
		/// <summary>
		/// A click on the panel drops the selection and gives the panel focus.
		/// </summary>
		void Panel_MouseDown(object sender, MouseButtonEventArgs e)
        {
			DeselectImage();
            Focus();
		}

        /// <summary>
        /// Arrow keys nudge the image only while SelectionBox has keyboard focus and no drag is
        /// active; Escape deselects.
        /// </summary>
        void Panel_KeyDown(object sender, KeyEventArgs e)
        {
            if (System.Windows.Input.Keyboard.FocusedElement == SelectionBox && _resize_thumb == null)
            {
				var document = (PrintDocument)DataContext;
                if(document?.OriginalImage != null)
                {
                    switch (e.Key)
                    {
                        case Key.Up:
                        case Key.Down:
                        case Key.Left:
                        case Key.Right:
                            var offset_mm = ImageOffset_mm;
                            // Shift moves the image by 5 mm, otherwise by 1 mm.
                            var distance = System.Windows.Input.Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? 5f : 1f;
                            switch (e.Key)
                            {
                                // Moves follow the screen direction: with a Top base Y grows
                                // downward, with Middle and Bottom bases it grows upward, and with
                                // a Right base X grows leftward. Example for a Bottom base: Down
                                // subtracts from Y.
                                case Key.Down:
                                    if (ImageOffsetBase.VerticalPosition == OffsetBaseVerticalPosition.Top)
                                        offset_mm.Y += distance;
                                    else
                                        offset_mm.Y -= distance;
                                break;
                                case Key.Up:
                                    if (ImageOffsetBase.VerticalPosition == OffsetBaseVerticalPosition.Top)
                                        offset_mm.Y -= distance;
                                    else
                                        offset_mm.Y += distance;
                                    break;
                                case Key.Left:
                                    if (ImageOffsetBase.HorizontalPosition == OffsetBaseHorizontalPosition.Right)
                                        offset_mm.X += distance;
                                    else
                                        offset_mm.X -= distance;
                                    break;
                                case Key.Right:
                                    if (ImageOffsetBase.HorizontalPosition == OffsetBaseHorizontalPosition.Right)
                                        offset_mm.X -= distance;
                                    else
                                        offset_mm.X += distance;
                                    break;
                            }

                            // The offset is written to the document rather than to ImageOffset_mm,
                            // and then the guide lines flash.
                            document.ImageOffset_mm = offset_mm;
                            e.Handled = true;
                            FlashOffsetFitLines();
                            break;
                        case Key.Escape:
                            DeselectImage();
                            e.Handled = true;
                            break;
                    }
                }
            }
            else
            {
                // Without a focused selection box, arrow keys are still marked handled, so later
                // handlers on the route skip them.
                switch (e.Key)
                {
                    case Key.Up:
                    case Key.Down:
                    case Key.Left:
                    case Key.Right:
                        e.Handled = true;
                        break;
                }
            }
        }
        
        /// <summary>
        /// Paste is allowed only with an image on the clipboard and no drag in progress.
        /// </summary>
        void CanPaste(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = System.Windows.Clipboard.ContainsImage() && _resize_thumb == null;
            e.Handled = true;
        }
        
        void Paste(object sender, ExecutedRoutedEventArgs e)
        {
            if(System.Windows.Clipboard.ContainsImage())
            {
                e.Handled = true;
                var document = (PrintDocument)DataContext;
                // Loading runs as a task with an empty continuation attached; the handler returns
                // without waiting for it.
                document.LoadImageFromClipboard().ContinueWith(_ => { });
            }
        }
        
        /// <summary>
        /// Delete needs a selected, loaded image and no active drag.
        /// </summary>
        void CanDelete(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = (SelectionBox.IsSelected && OriginalImage != null && _resize_thumb == null);
            e.Handled = true;
        }
        
        void Delete(object sender, ExecutedRoutedEventArgs e)
        {
			var document = (PrintDocument)DataContext;
            e.Handled = true;
            document.DeleteImage();
        }

        void Panel_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            if (sender == this)
            {
                Focus();
            }
        }

        #region Translate, Scale and Rotate Image

        private Thumb _resize_thumb = null; // we have to keep track of if user elements started in InteractivePreviewView, but they might end outside. In this case we'll get an ImageManipulationComplete but no mouseup

        /// <summary>
        /// Pt-to-mm transforms captured at drag start. The delta transform has no translations and
        /// converts mouse movement; the absolute one maps mouse positions to mm from the base.
        /// </summary>
        private System.Windows.Media.Transform _resize_ptToMm_delta;
        private System.Windows.Media.Transform _resize_ptToMm_absolute;
        /// <summary>
        /// The mouse position and image offset at drag start; drags and touch compute from totals
        /// against these rather than from step-by-step changes.
        /// </summary>
        private Point _resize_mouseDownPoint_pt;
        private Point _resize_mouseDownImageOffset_mm;

        /// <summary>
        /// Takes a snapshot of everything a drag or touch manipulation needs, so later events work
        /// from cumulative deltas. The transforms use the view size at this moment.
        /// </summary>
        void StoreResizeInitialValues(Thumb thumb)
        {
			var imageViewSize_pt = new System.Windows.Size(ActualWidth, ActualHeight);
            // The restriction starts on X. TranslateImage keeps or replaces it when Shift is held
            // and clears it when Shift is not held.
            _translation_fixedAxis = TranslationFixedAxis.X;
            _resize_thumb = thumb;
            _resize_ptToMm_delta = PtToMmTransform(imageViewSize_pt, PrintableAreaSize_mm, ImageOffsetBase, false);
            _resize_ptToMm_absolute = PtToMmTransform(imageViewSize_pt, PrintableAreaSize_mm, ImageOffsetBase);
            _resize_mouseDownPoint_pt = Mouse.GetPosition(this);
            _resize_mouseDownImageOffset_mm = ImageOffset_mm;

            _scale_manipulationStartImageSizeForDisplay_mm = ImageSizeForDisplay_mm;
            _scale_hasScaled = false;
            
            _rotate_manipulationStartImageOrientation = ImageOrientation;
            _rotate_hasRotated = false;
        }
        
        /// <summary>
        /// Null means the image moves freely on both axes.
        /// </summary>
        TranslationFixedAxis? _translation_fixedAxis = null;

		/// <summary>
		/// Adds the cumulative delta in mm to the start offset, rounds to whole millimetres,
		/// applies the Shift axis limit and snaps to 50 mm. It then writes the offset, the
		/// orientation and, for touch, the size inside one undo registration.
		/// </summary>
		void TranslateImage(PrintDocument document, bool isTouch, Point deltaFromStart_pt, double scaleFromStart = 1, int rotationFromStart = 0)
		{
            if (!_scale_hasScaled && scaleFromStart != 1)
            {
                _scale_hasScaled = true;
            }

            if (!_rotate_hasRotated && rotationFromStart != 0)
            {
                _rotate_hasRotated = true;
            }
            
			// Despite the suffix, this holds the 7 pt threshold converted to mm. Example: 400 pt
			// view, 200 mm area → 3.5 mm.
			double currentSnapInterval_pt;
			{
				var mmToPoint = _resize_ptToMm_delta.Transform(new Point(SnapThreshold_pt, 0));
				currentSnapInterval_pt = Math.Abs(mmToPoint.X);
			}
			Point deltaFromStartAbs = new Point(Math.Abs(deltaFromStart_pt.X), Math.Abs(deltaFromStart_pt.Y));

			if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
			{
				// A chosen axis is kept while the drag stays within 10 pt of the start on both
				// axes; beyond that the larger movement picks the axis.
				if (_translation_fixedAxis.HasValue && deltaFromStartAbs.X <= 10 && deltaFromStartAbs.Y <= 10)
				{

				}
                else
                {
                    if (deltaFromStartAbs.Y > deltaFromStartAbs.X)
                        _translation_fixedAxis = TranslationFixedAxis.Y;
                    else
                        _translation_fixedAxis = TranslationFixedAxis.X;
                }
			}
			else
			{
				_translation_fixedAxis = null;
			}

			Point resultantOffset_mm = _resize_mouseDownImageOffset_mm;

			Point deltaFromStart_mm = _resize_ptToMm_delta.Transform(deltaFromStart_pt);

            if (_translation_fixedAxis != TranslationFixedAxis.Y)
            {
                // Example: start X 10 plus delta 38.4 mm → 48; the nearest multiple is 50 with
                // diff −2, which is within 3.5, so X becomes 50.
                resultantOffset_mm.X = Math.Round(resultantOffset_mm.X + deltaFromStart_mm.X);
                // The snap grid here is always 50 mm, even for Middle bases, where SnapInterval_mm
                // uses 25.
                var pair = GetNearestOffsetInfo(resultantOffset_mm.X, 50);
                if (Math.Abs(pair.diff) < currentSnapInterval_pt)
                {
                    resultantOffset_mm.X = pair.location;
                }
            }

            if (_translation_fixedAxis != TranslationFixedAxis.X)
            {
                resultantOffset_mm.Y = Math.Round(resultantOffset_mm.Y + deltaFromStart_mm.Y);
                var pair = GetNearestOffsetInfo(resultantOffset_mm.Y, 50);
                if (Math.Abs(pair.diff) < currentSnapInterval_pt)
                {
                    resultantOffset_mm.Y = pair.location;
                }
            }

            // Every write goes through one action registered with the undo manager under the
            // moving-image name.
            document.UndoManager.GroupAndRegister(document.getActionName(UndoAction.movingImage),
                () =>
                {
                    document.ImageOffset_mm = resultantOffset_mm;
                    
                    // Orientation is the start value plus the touch rotation; mouse drags pass 0,
                    // so it stays at the start value.
                    document.ImageOrientation = _rotate_manipulationStartImageOrientation + rotationFromStart;
                    if (isTouch)
                    {
                        var startImageSize = _scale_manipulationStartImageSizeForDisplay_mm;
                        if (rotationFromStart % 2 != 0)
                            startImageSize = new Size(startImageSize.Height, startImageSize.Width);
                        // Comparing aspect ratios decides which side drives the size: an area
                        // wider than the image uses height, otherwise width. Max(1, …) keeps a
                        // zero height from dividing by zero.
                        var imageAspect = startImageSize.Width / Math.Max(1, startImageSize.Height);
                        var imageAreaAspect = PrintableAreaSize_mm.Width / Math.Max(1, PrintableAreaSize_mm.Height);
                        
                        if (_scale_hasScaled || _rotate_hasRotated)
                        {
                            // Pinch scaling caps the driving side at the printable area; a
                            // rotation without scaling applies the scale uncapped.
                            if (_scale_hasScaled)
                            {
                                if (imageAreaAspect > imageAspect)
                                    document.SetImageSizeWithHeightForDisplay_mm(Math.Min(PrintableAreaSize_mm.Height, startImageSize.Height * scaleFromStart));
                                else
                                    document.SetImageSizeWithWidthForDisplay_mm(Math.Min(PrintableAreaSize_mm.Width, startImageSize.Width * scaleFromStart));
                            }
                            else
                            {
                                if (imageAreaAspect > imageAspect)
                                    document.SetImageSizeWithHeightForDisplay_mm(startImageSize.Height * scaleFromStart);
                                else
                                    document.SetImageSizeWithWidthForDisplay_mm(startImageSize.Width * scaleFromStart);
                            }
                        }
                    }
                });
		}

        /// <summary>
        /// A touch manipulation sets the image thumb as the active thumb, which blocks paste,
        /// delete and arrow nudges until it ends.
        /// </summary>
        private void SelectionBox_ManipulationStarted(PreviewGridViewImageSelectionView selectionBox, ManipulationStartedEventArgs e)
		{
            StoreResizeInitialValues(SelectionBox.ImageThumb);
            ShowsOffsetLine = true;
		}

        private void SelectionBox_ManipulationChanged(PreviewGridViewImageSelectionView selectionBox, ManipulationDeltaEventArgs e)
        {
            var cumulative = e.CumulativeManipulation;
            var document = (PrintDocument)DataContext;
            // Scale is the mean of both axes, and rotation becomes quarter turns 0–3. 14400 is a
            // multiple of 360 that keeps the sum positive for rotations above −14400°. Example:
            // −100° → 14300 / 90 = 158.9 → 159 % 4 = 3.
            TranslateImage(document, isTouch: true, new Point() + cumulative.Translation, (cumulative.Scale.X + cumulative.Scale.Y)*0.5, (int)Math.Round((cumulative.Rotation + 14400)/90) % 4);
        }

        /// <summary>
        /// Ends a touch manipulation: hides the guides and frees the thumb.
        /// </summary>
        private void SelectionBox_ImageManipulationEnded(PreviewGridViewImageSelectionView selectionBox, ManipulationCompletedEventArgs e)
        {
            ShowsOffsetLine = false;
            _resize_thumb = null;
        }

        /// <summary>
        /// Starts a thumb drag: takes the snapshot, cancels any pending hide timer so the guides
        /// stay visible during the drag, and shows them.
        /// </summary>
        private void SelectionBox_StartResize(PreviewGridViewImageSelectionView selectionBox, Thumb thumb, DragStartedEventArgs e)
        {
            if (((PrintDocument)DataContext)?.DeviceDescriptor == null)
                return;
            StoreResizeInitialValues(thumb);
            if (HideOffsetFitLinesTimer != null)
            {
                HideOffsetFitLinesTimer.Stop();
                HideOffsetFitLinesTimer = null;
            }
            ShowsOffsetLine = true;
        }

        /// <summary>
        /// An image-thumb drag moves the image; any other thumb resizes it. The pointer position in
        /// mm snaps to 25 or 50 mm only on axes where the current offset is already snapped. It is
        /// then turned into a new size relative to the start offset.
        /// </summary>
        private void SelectionBox_Resize(PreviewGridViewImageSelectionView selectionBox, DragDeltaEventArgs e)
        {
            var document = (PrintDocument)DataContext;
            var deviceDescriptor = document?.DeviceDescriptor;
            if(deviceDescriptor == null)
                return;

            Point mouseLocation = Mouse.GetPosition(this);
            // Current pointer position in mm from the offset base, using the transform captured at
            // drag start.
            Point mouseLocation_mm = _resize_ptToMm_absolute.Transform(mouseLocation);
            Point mouseDragDelta_pt = new Point(mouseLocation.X - _resize_mouseDownPoint_pt.X, mouseLocation.Y - _resize_mouseDownPoint_pt.Y);
            double currentSnapInterval_pt;
            {
				var mmToPoint = _resize_ptToMm_delta.Transform(new Point(SnapThreshold_pt, 0));
				currentSnapInterval_pt = Math.Abs(mmToPoint.X);
            }
            if (_resize_thumb == selectionBox.ImageThumb)
            {
				TranslateImage(document, isTouch: false, mouseDragDelta_pt, 1, 0);
            }
            else
            {
                // Snapping checks the current offset, not the start offset.
                var snapped = ImageOffsetIsSnapped(ImageOffset_mm);
                if (snapped.Item1)
                {
                    var multiplier = 50f;
                    if (ImageOffsetBase.HorizontalPosition == OffsetBaseHorizontalPosition.Middle)
                        multiplier *= 0.5f;
                    var nearestSnapLocation_mm = GetNearestOffsetInfo(mouseLocation_mm.X, multiplier);
                    if (Math.Abs(nearestSnapLocation_mm.diff) < currentSnapInterval_pt)
                    {
                        mouseLocation_mm.X = nearestSnapLocation_mm.location;
                    }
                }
                if (snapped.Item2)
                {
                    var multiplier = 50f;
                    if (ImageOffsetBase.VerticalPosition == OffsetBaseVerticalPosition.Middle)
                        multiplier *= 0.5f;
                    var nearestSnapLocation_mm = GetNearestOffsetInfo(mouseLocation_mm.Y, multiplier);
                    if (Math.Abs(nearestSnapLocation_mm.diff) < currentSnapInterval_pt)
                    {
                        mouseLocation_mm.Y = nearestSnapLocation_mm.location;
                    }
                }


                // marginX_mm is the minimum size on a dragged axis; marginY_mm is passed for the
                // axis an edge thumb doesn't drag.
                double marginX_mm = 5;
                double marginY_mm = 4233.29980469f;
                Size nextSize_mm = new Size();
                // Pointer position relative to the image offset at drag start, in base-oriented
                // mm.
                var mouseOffsets_mm = new Point(mouseLocation_mm.X - _resize_mouseDownImageOffset_mm.X, mouseLocation_mm.Y - _resize_mouseDownImageOffset_mm.Y);
                switch (ImageOffsetBase.VerticalPosition)
                {
					case OffsetBaseVerticalPosition.Top:
                        switch (ImageOffsetBase.HorizontalPosition)
                        {
                            case OffsetBaseHorizontalPosition.Middle:
                                if (_resize_thumb == selectionBox.BottomLeftThumb)
                                {
                                    // A Middle horizontal base grows the image symmetrically, so
                                    // the width is twice the distance; left thumbs use the negated
                                    // distance. Example: −30 mm → 60 mm.
                                    nextSize_mm.Width = Math.Max(-(mouseOffsets_mm.X * 2), marginX_mm);
                                    nextSize_mm.Height = Math.Max(mouseOffsets_mm.Y, marginX_mm);
                                }
                                else if (_resize_thumb == selectionBox.BottomRightThumb)
                                {
                                    nextSize_mm.Width = Math.Max(mouseOffsets_mm.X * 2, marginX_mm);
                                    nextSize_mm.Height = Math.Max(mouseOffsets_mm.Y, marginX_mm);
                                }
                                else if (_resize_thumb == selectionBox.LeftThumb)
                                {
                                    nextSize_mm.Width = Math.Max(-(mouseOffsets_mm.X * 2), marginX_mm);
                                    nextSize_mm.Height = marginY_mm;
                                }
                                else if (_resize_thumb == selectionBox.RightThumb)
                                {
                                    nextSize_mm.Width = Math.Max(mouseOffsets_mm.X * 2, marginX_mm);
                                    nextSize_mm.Height = marginY_mm;
                                }
                                else if (_resize_thumb == selectionBox.BottomMiddleThumb)
                                {
                                    nextSize_mm.Width = marginY_mm;
                                    nextSize_mm.Height = Math.Max(mouseOffsets_mm.Y, marginX_mm);
                                }
                                break;
                            default:
                                // Left and Right bases measure X away from the base edge, so
                                // either horizontal thumb uses the distance as it is.
                                if (_resize_thumb == selectionBox.BottomRightThumb || _resize_thumb == selectionBox.BottomLeftThumb)
                                {
                                    nextSize_mm.Width = Math.Max(mouseOffsets_mm.X, marginX_mm);
                                    nextSize_mm.Height = Math.Max(mouseOffsets_mm.Y, marginX_mm);
                                }
                                else if (_resize_thumb == selectionBox.RightThumb || _resize_thumb == selectionBox.LeftThumb)
                                {
                                    nextSize_mm.Width = Math.Max(mouseOffsets_mm.X, marginX_mm);
                                    nextSize_mm.Height = marginY_mm;
                                }
                                else if (_resize_thumb == selectionBox.BottomMiddleThumb)
                                {
                                    nextSize_mm.Width = marginY_mm;
                                    nextSize_mm.Height = Math.Max(mouseOffsets_mm.Y, marginX_mm);
                                }
                                break;
                        }
                        break;
                    case OffsetBaseVerticalPosition.Middle:
                        switch (ImageOffsetBase.HorizontalPosition)
                        {
                            case OffsetBaseHorizontalPosition.Middle:
                                if (_resize_thumb == selectionBox.TopRightThumb)
                                {
                                    // A Middle vertical base doubles the height and counts Y
                                    // upward, so top thumbs use +Y and bottom thumbs −Y.
                                    nextSize_mm.Width = Math.Max(mouseOffsets_mm.X * 2, marginX_mm);
                                    nextSize_mm.Height = Math.Max(mouseOffsets_mm.Y * 2, marginX_mm);
                                }
                                else if (_resize_thumb == selectionBox.BottomRightThumb)
                                {
                                    nextSize_mm.Width = Math.Max(mouseOffsets_mm.X * 2, marginX_mm);
                                    nextSize_mm.Height = Math.Max(-(mouseOffsets_mm.Y * 2), marginX_mm);
                                }
                                else if (_resize_thumb == selectionBox.BottomLeftThumb)
                                {
                                    nextSize_mm.Width = Math.Max(-(mouseOffsets_mm.X * 2), marginX_mm);
                                    nextSize_mm.Height = Math.Max(-(mouseOffsets_mm.Y * 2), marginX_mm);
                                }
                                else if (_resize_thumb == selectionBox.TopLeftThumb)
                                {
                                    nextSize_mm.Width = Math.Max(-(mouseOffsets_mm.X * 2), marginX_mm);
                                    nextSize_mm.Height = Math.Max(mouseOffsets_mm.Y * 2, marginX_mm);
                                }
                                else if (_resize_thumb == selectionBox.TopMiddleThumb)
                                {
                                    nextSize_mm.Width = marginY_mm;
                                    nextSize_mm.Height = Math.Max(mouseOffsets_mm.Y * 2, marginX_mm);
                                }
                                else if (_resize_thumb == selectionBox.BottomMiddleThumb)
                                {
                                    nextSize_mm.Width = marginY_mm;
                                    nextSize_mm.Height = Math.Max(-(mouseOffsets_mm.Y * 2), marginX_mm);
                                }
                                else if (_resize_thumb == selectionBox.LeftThumb)
                                {
                                    nextSize_mm.Width = Math.Max(-(mouseOffsets_mm.X * 2), marginX_mm);
                                    nextSize_mm.Height = marginY_mm;
                                }
                                else if (_resize_thumb == selectionBox.RightThumb)
                                {
                                    nextSize_mm.Width = Math.Max(mouseOffsets_mm.X * 2, marginX_mm);
                                    nextSize_mm.Height = marginY_mm;
                                }
                                break;
                            default:
                                if (_resize_thumb == selectionBox.TopRightThumb || _resize_thumb == selectionBox.TopLeftThumb)
                                {
                                    nextSize_mm.Width = Math.Max(mouseOffsets_mm.X, marginX_mm);
                                    nextSize_mm.Height = Math.Max(mouseOffsets_mm.Y * 2, marginX_mm);
                                }
                                else if (_resize_thumb == selectionBox.BottomRightThumb || _resize_thumb == selectionBox.BottomLeftThumb)
                                {
                                    nextSize_mm.Width = Math.Max(mouseOffsets_mm.X, marginX_mm);
                                    nextSize_mm.Height = Math.Max(-(mouseOffsets_mm.Y * 2), marginX_mm);
                                }
                                else if (_resize_thumb == selectionBox.RightThumb || _resize_thumb == selectionBox.LeftThumb)
                                {
                                    nextSize_mm.Width = Math.Max(mouseOffsets_mm.X, marginX_mm);
                                    nextSize_mm.Height = marginY_mm;
                                }
                                else if (_resize_thumb == selectionBox.TopMiddleThumb)
                                {
                                    nextSize_mm.Width = marginY_mm;
                                    nextSize_mm.Height = Math.Max(mouseOffsets_mm.Y * 2, marginX_mm);
                                }
                                else if (_resize_thumb == selectionBox.BottomMiddleThumb)
                                {
                                    nextSize_mm.Width = marginY_mm;
                                    nextSize_mm.Height = Math.Max(-(mouseOffsets_mm.Y * 2), marginX_mm);
                                }
                                break;
                        }
                        break;
                    case OffsetBaseVerticalPosition.Bottom:
                        switch (ImageOffsetBase.HorizontalPosition)
                        {
                            case OffsetBaseHorizontalPosition.Middle:
                                // A Bottom base counts Y upward from the bottom, so top thumbs use
                                // the distance directly.
                                if (_resize_thumb == selectionBox.TopLeftThumb)
                                {
                                    nextSize_mm.Width = Math.Max(-(mouseOffsets_mm.X * 2), marginX_mm);
                                    nextSize_mm.Height = Math.Max(mouseOffsets_mm.Y, marginX_mm);
                                }
                                else if (_resize_thumb == selectionBox.TopRightThumb)
                                {
                                    nextSize_mm.Width = Math.Max(mouseOffsets_mm.X * 2, marginX_mm);
                                    nextSize_mm.Height = Math.Max(mouseOffsets_mm.Y, marginX_mm);
                                }
                                else if (_resize_thumb == selectionBox.LeftThumb)
                                {
                                    nextSize_mm.Width = Math.Max(-(mouseOffsets_mm.X * 2), marginX_mm);
                                    nextSize_mm.Height = marginY_mm;
                                }
                                else if (_resize_thumb == selectionBox.RightThumb)
                                {
                                    nextSize_mm.Width = Math.Max(mouseOffsets_mm.X * 2, marginX_mm);
                                    nextSize_mm.Height = marginY_mm;
                                }
                                else if (_resize_thumb == selectionBox.TopMiddleThumb)
                                {
                                    nextSize_mm.Width = marginY_mm;
                                    nextSize_mm.Height = Math.Max(mouseOffsets_mm.Y, marginX_mm);
                                }
                                break;
                            default:
                                if (_resize_thumb == selectionBox.TopRightThumb || _resize_thumb == selectionBox.TopLeftThumb)
                                {
                                    nextSize_mm.Width = Math.Max(mouseOffsets_mm.X, marginX_mm);
                                    nextSize_mm.Height = Math.Max(mouseOffsets_mm.Y, marginX_mm);
                                }
                                else if (_resize_thumb == selectionBox.RightThumb || _resize_thumb == selectionBox.LeftThumb)
                                {
                                    nextSize_mm.Width = Math.Max(mouseOffsets_mm.X, marginX_mm);
                                    nextSize_mm.Height = marginY_mm;
                                }
                                else if (_resize_thumb == selectionBox.TopMiddleThumb)
                                {
                                    nextSize_mm.Width = marginY_mm;
                                    nextSize_mm.Height = Math.Max(mouseOffsets_mm.Y, marginX_mm);
                                }
                                break;
                        }
                        break;
                }
                // The mm size is converted to image pixels at the device dpi and applied with the
                // repeated tiles included.
                document.SetImageSizeWithMaxSizeForDisplay_px(DpiWpf.MmToImagePx(deviceDescriptor.Dpi, nextSize_mm), includeRepeatedImages: true);
            }
		}
        
        /// <summary>
        /// Ends a thumb drag: cancels the hide timer, hides the guides and clears the thumb, which
        /// re-enables animations, paste and delete.
        /// </summary>
        private void SelectionBox_EndResize(PreviewGridViewImageSelectionView selectionBox, DragCompletedEventArgs e)
        {
            if (HideOffsetFitLinesTimer != null)
            {
                HideOffsetFitLinesTimer.Stop();
                HideOffsetFitLinesTimer = null;
            }
            ShowsOffsetLine = false;
            _resize_thumb = null;
        }

        #endregion
        
        #region Scale and Rotate Image
        
        Size _scale_manipulationStartImageSizeForDisplay_mm;
        /// <summary>
        /// Set to true by the first scale other than 1 and left true for the rest of the gesture;
        /// _rotate_hasRotated works the same way for rotation.
        /// </summary>
        bool _scale_hasScaled = false;
        
        int _rotate_manipulationStartImageOrientation;
        bool _rotate_hasRotated = false;
        #endregion

        /// <summary>
        /// One sequence view per split rect, in the same order.
        /// </summary>
        private PreviewGridViewSequenceView[] _sequenceViews = new PreviewGridViewSequenceView[0];

        private System.Windows.Rect[] _splittedImageSourceRects_mm = new System.Windows.Rect[0];
        /// <summary>
        /// Null is stored as an empty array, and equal contents change nothing. Otherwise the
        /// change is logged, views are removed from the end or added, every view gets its rect, and
        /// layout is invalidated.
        /// </summary>
        public System.Windows.Rect[] SplittedImageSourceRects_mm
        {
            get => _splittedImageSourceRects_mm;
            set
            {
                if (value == null)
                    value = new Rect[0];
                if (!_splittedImageSourceRects_mm.SequenceEqual(value))
                {
                    SetChangedProperty(ChangedProperties.SplittedImageSourceRects_mm, _splittedImageSourceRects_mm, value);
                    _splittedImageSourceRects_mm = value;
                    if (_splittedImageSourceRects_mm.Length < _sequenceViews.Length)
                    {
                        var items = _sequenceViews.Length - _splittedImageSourceRects_mm.Length;
                        var views = _sequenceViews.ToList();
                        // Views beyond the new count are removed from the end, so the remaining
                        // Sequence numbers stay contiguous from 0.
                        foreach (var removedView in views.GetRange(_sequenceViews.Length - items, items))
                        {
                            Children.Remove(removedView);
                            views.Remove(removedView);
                        }
                        _sequenceViews = views.ToArray();
                    }
                    else if (_sequenceViews.Length < _splittedImageSourceRects_mm.Length)
                    {
                        var views = _sequenceViews.ToList();
                        // New views are inserted directly after SelectionBox in Children, in
                        // ascending Sequence order, so they come after SelectionBox in drawing
                        // order.
                        var idx = Children.IndexOf(SelectionBox)+1;
                        for (var x = _sequenceViews.Length; x < _splittedImageSourceRects_mm.Length; x++)
                        {
                            var view = new PreviewGridViewSequenceView()
                            {
                                Sequence = x,
                                SourceRect_mm = _splittedImageSourceRects_mm[x],
                            };
                            Children.Insert(idx, view);
                            views.Add(view);
                            idx ++;
                        }
                        _sequenceViews = views.ToArray();
                    }
                    // Every view gets its rect again, because views that were kept may have new
                    // rects too.
                    for (var x = 0; x < _sequenceViews.Length; x++)
                        _sequenceViews[x].SourceRect_mm = _splittedImageSourceRects_mm[x];
                    InvalidateArrange();
                }
            }
        }
    }
}
