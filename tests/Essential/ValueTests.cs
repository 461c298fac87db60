/*
 * Tests value types from Essential. IndexSet keeps indexes as ranges that merge when they touch or
 * overlap, and can intersect with a range. IndexRange intersects and unites. Dpi converts between
 * millimetres and pixels.
 */
using Essential;
using Xunit;

namespace Tests.Essential;

public class IndexSetTests
{
	[Fact]
	public void AddedRangesMergeWhenTheyTouchOrOverlap()
	{
		var set = new IndexSet();
		set.AddRange(new IndexRange(10, 5));
		set.AddIndex(2);
		set.AddIndex(15);
		set.AddRange(IndexRange.FromTo(3, 4));
		// IndexRange(10, 5) covers 10 to 14, so 15 touches it and extends it to 15. Adding 3 to 4
		// joins index 2, giving 2 to 4.
		Assert.Equal(new[] { IndexRange.FromTo(2, 4), IndexRange.FromTo(10, 15) }, set.GetRanges());
		set.AddRange(IndexRange.FromTo(4, 12));
		// 4 to 12 overlaps both ranges and fuses them into 2 to 15.
		Assert.Equal(new[] { IndexRange.FromTo(2, 15) }, set.GetRanges());
		set.AddIndex(8);
		// Index 8 is already inside, so the count stays 14, that is, 2 through 15.
		Assert.Equal("{" + IndexRange.FromTo(2, 15) + "}(14)", set.ToString());
	}

	[Fact]
	public void IntersectionKeepsTheOverlappingParts()
	{
		var set = new IndexSet();
		set.AddRange(IndexRange.FromTo(0, 3));
		set.AddRange(IndexRange.FromTo(6, 7));
		set.AddRange(IndexRange.FromTo(10, 20));
		set.FormIntersection(IndexRange.FromTo(2, 12));
		Assert.Equal(new[] { IndexRange.FromTo(2, 3), IndexRange.FromTo(6, 7), IndexRange.FromTo(10, 12) }, set.GetRanges());
		set.FormIntersection(IndexRange.FromTo(30, 40));
		// No range reaches 30 to 40, so nothing is left.
		Assert.True(set.IsEmpty);
	}

	[Fact]
	public void RangesIntersectAndUnite()
	{
		Assert.Null(new IndexRange(0, 2).IntersectionRange(new IndexRange(5, 2)));
		Assert.Equal(IndexRange.FromTo(1, 1), new IndexRange(0, 2).IntersectionRange(new IndexRange(1, 4)));
		Assert.Equal(IndexRange.FromTo(0, 6), new IndexRange(0, 2).UnionRange(new IndexRange(5, 2)));
		// An empty range takes no part in the union, so the result is just the other range.
		Assert.Equal(new IndexRange(5, 2), new IndexRange(0, 0).UnionRange(new IndexRange(5, 2)));
		// A range of length 0 has no last index.
		Assert.Null(new IndexRange(4, 0).MaxIndex);
	}
}

public class DpiTests
{
	[Fact]
	public void MillimetresAndPixelsConvertAtTheGivenResolution()
	{
		var dpi = new Dpi(300);
		Assert.Equal(300, dpi.MmToImagePx(25.4));
		Assert.Equal(25.4, dpi.ImagePxToMm(300));
		// 100 px at 300 dpi is 100 / 300 × 25.4 = 8.4666… mm. By default this is rounded to 8.5,
		// while round: false keeps the full value.
		Assert.Equal(8.5, dpi.ImagePxToMm(100));
		Assert.Equal(8.4666, dpi.ImagePxToMm(100, round: false), 3);
	}
}
