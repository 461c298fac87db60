/*
 * Represents a run of integers by its start and length; length 0 is empty and has no min or max.
 * Union and intersection work on the inclusive min..max bounds, and ordering sorts by start, then
 * by length.
 */
using System;

namespace Essential {
/// <summary>A contiguous range of non-negative integers.</summary>
public struct IndexRange: IComparable, IEquatable<IndexRange> {
	public int Location, Length;
	public IndexRange(int location, int length) {
		this.Location = location;
		this.Length = length;
	}
	public static IndexRange FromTo(int min, int max) {
		// Both ends are inclusive, so FromTo(3, 5) gives Location 3 and Length 3.
		return new IndexRange(min, max - min + 1);
	}
	public int? MinIndex => Length > 0 ? this.Location : (int?)null;
	public int? MaxIndex => Length > 0 ? this.Location + this.Length - 1 : (int?)null;
	public bool IsEmpty => Length == 0;

	public bool Contains(int index) {
		return Length > 0 && MinIndex <= index && index <= MaxIndex;
	}
	/// <summary>
	/// The result spans both ranges, including any gap between them: [2..3] with [7..7] gives
	/// [2..7], Length 6. If either range is empty, a copy of the other one is returned.
	/// </summary>
	public IndexRange UnionRange(IndexRange other) {
		if (other.Length > 0 && Length > 0) {
			int min = Math.Min(other.MinIndex.GetValueOrDefault(), MinIndex.GetValueOrDefault());
			int max = Math.Max(other.MaxIndex.GetValueOrDefault(), MaxIndex.GetValueOrDefault());
			return new IndexRange(min, max - min + 1);
		}
		return Length > 0 ? new IndexRange(this.Location, this.Length) : other;
	}
	/// <summary>
	/// Overlap of the inclusive bounds: [2..6] and [4..13] give [4..6], while disjoint or empty
	/// input gives null.
	/// </summary>
	public IndexRange? IntersectionRange(IndexRange other) {
		if (!other.IsEmpty && !IsEmpty) {
			int minIndex = Math.Max(other.MinIndex.GetValueOrDefault(), MinIndex.GetValueOrDefault());
			int maxIndex = Math.Min(other.MaxIndex.GetValueOrDefault(), MaxIndex.GetValueOrDefault());
			if (minIndex <= maxIndex) {
				return new IndexRange(minIndex, maxIndex - minIndex + 1);
			}
			else {
				return null;
			}
		}
		return null;
	}
	public bool Equals(IndexRange other) {
		return this.Location == other.Location && this.Length == other.Length;
	}

	public int CompareTo(object? otherObject) {
		if (otherObject is IndexRange other) {
			int n = this.Location.CompareTo(other.Location);
			if (n == 0) {
				return this.Length - other.Length;
			}
			else {
				return n;
			}
		}
		else { throw new ArgumentException("IndexRange can't be compared to other type objects.", "other"); }
	}
	public override int GetHashCode() {
		return this.Location ^ this.Length; //The hashtable is already hashing us, so we'll just XOR these
	}
	/// <summary>
	/// Length 1 prints just the index, such as "4"; otherwise the output looks like "2..(5)..6".
	/// </summary>
	public override string? ToString() {
		if (Length == 1) {
			return MinIndex.ToString();
		}
		else {
			return $"{MinIndex}..({this.Length})..{MaxIndex}";
		}
	}
	
}
}
