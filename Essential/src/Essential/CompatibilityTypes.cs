/*
 * Plain geometry and colour values that code without WPF (the PDFium wrapper) shares with the WPF
 * layer, which converts them to and from its own types.
 */
namespace Essential
{
	public static class CompatibilityTypes
	{
		public record struct Size(double Width, double Height);

		public record struct Point(double X, double Y);

		public struct Color
		{
			public byte A { get; set; }
			public byte R { get; set; }
			public byte G { get; set; }
			public byte B { get; set; }
		}

		public struct Rect
		{
			public double X { get; set; }
			public double Y { get; set; }
			public double Width { get; set; }
			public double Height { get; set; }

			public Rect(double x, double y, double width, double height)
			{
				X = x;
				Y = y;
				Width = width;
				Height = height;
			}

			public Rect(Point location, Size size) : this(location.X, location.Y, size.Width, size.Height) { }

			public Point Location => new(X, Y);
			public Size Size => new(Width, Height);

			public void Offset(double offsetX, double offsetY)
			{
				X += offsetX;
				Y += offsetY;
			}

			/// <summary>True when the two rectangles share an area or touch at an edge.</summary>
			public bool IntersectsWith(Rect rect) =>
				rect.X <= X + Width && rect.X + rect.Width >= X && rect.Y <= Y + Height && rect.Y + rect.Height >= Y;
		}
	}

	public interface IIdentification
	{
		string Identifier { get; }
	}
}
