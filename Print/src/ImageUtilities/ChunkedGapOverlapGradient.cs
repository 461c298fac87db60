/*
 * The white fade drawn over the strip where two chunked pages overlap (ImageUtility): gradient
 * stops of white alpha by offset across the strip, from the page's inside towards its edge.
 */
namespace Print.ImageUtilities;

public readonly record struct ChunkedGapOverlapGradient((byte Alpha, double Offset)[] GradientStops)
{
	public static ChunkedGapOverlapGradient Strong { get; } = new([(0, 0.0), (192, 0.5), (255, 1.0)]);
}
