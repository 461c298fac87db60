/*
 * Stores a set of integer indexes as a list of IndexRange runs, each with a start Location and a
 * Length. IndexSet keeps its runs sorted by Location, with no two overlapping or touching.
 * AddRange maintains that order: it absorbs every run the new range overlaps or abuts, removes
 * those runs, and inserts the merged run where a BinarySearch ordered by IndexRange.CompareTo puts
 * it. FormUnion, FormIntersection and Shift all work on that sorted, disjoint list, and Clone and
 * GetRanges hand out copies of it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BriroTro
{
    /// <summary>
    /// A value type; CompareTo orders ranges by Location and then Length, which is the order
    /// List.BinarySearch relies on in IndexSet.AddRange.
    /// </summary>
    public struct IndexRange : IComparable
    {
        public int Location;
        public int Length;

        public IndexRange(int location, int length)
        {
            Location = location;
            Length = length;
        }

        /// <summary>min ... max までの範囲を作成します。maxも範囲に含みます</summary>
        public static IndexRange FromTo(int min, int max)
        {
            // Both ends are inclusive, so FromTo(3, 5) gives Location 3, Length 3.
            return new IndexRange(min, max - min + 1);
        }

        // MARK: - Informations and Operations

        public int? MinIndex => Length > 0 ? Location : (int?)null;
        /// <summary>
        /// This is the last included index, so (3, 4) gives 6; it is null when Length is not
        /// positive.
        /// </summary>
        public int? MaxIndex => Length > 0 ? Location + Length - 1 : (int?)null;
        public bool IsEmpty => Length == 0;

        // MARK: - Operate with range

        public bool Contains(int index)
        {
            // With Length above zero, MinIndex and MaxIndex both have values, so these nullable
            // comparisons are plain integer tests.
            return Length > 0 && MinIndex <= index && index <= MaxIndex;
        }

        /// <summary>
        /// Returns one range covering both, including any gap between them: [2..4] with [7..8]
        /// gives [2..8], which is (2, 7).
        /// </summary>
        public IndexRange UnionRange(IndexRange other)
        {
            if (other.Length > 0 && Length > 0)
            {
                int min = Math.Min(other.MinIndex ?? 0, MinIndex ?? 0);
                int max = Math.Max(other.MaxIndex ?? 0, MaxIndex ?? 0);
                return new IndexRange(min, (max - min) + 1);
            }
            else
            {
                // If either range is empty, the other is returned as is; if both are empty, other
                // is returned.
                return Length > 0 ? new IndexRange(Location, Length) : other;
            }
        }
        /// <summary>
        /// Overlap of two non-empty ranges, or null: [2..6] with [5..9] gives min 5, max 6, so (5,
        /// 2); [2..3] with [5..9] gives null.
        /// </summary>
        public IndexRange? IntersectionRange(IndexRange other) //Guaranteed: both(result.Length >= 1 && this.Length >= 1 && other.Length >= 1)
        {
            if (!other.IsEmpty && !IsEmpty)
            {
                int min = Math.Max(other.MinIndex.Value, MinIndex.Value);
                int max = Math.Min(other.MaxIndex.Value, MaxIndex.Value);
                if (min <= max)
                {
                    return new IndexRange(min, (max - min) + 1);
                }
            }
            return null;
        }

        // MARK: - Comparing etc.

        public bool Equals(IndexRange other)
        {
            return (this.Location == other.Location && this.Length == other.Length);
        }

        public int CompareTo(object otherObject)
        {
            if (otherObject is IndexRange other)
            {
                var ret = Location.CompareTo(other.Location); //Locationの次にLengthで比較する仕様
                if (ret == 0)
                {
                    // Ties on Location are broken by the Length difference: (2, 5) against (2, 3)
                    // returns 2.
                    ret = Length - other.Length;
                }
                return ret;
            }
            // Any object that is not an IndexRange, including null, throws.
            throw new ArgumentException("IndexRange can't be compared to other type objects.", nameof(other));
        }

        public override int GetHashCode()
        {
            // Different ranges can share a hash: (1, 2) and (2, 1) both give 3.
            return Location ^ Length; //XORしてハッシュ値を返す
        }

        public override string ToString()
        {
            // (3, 4) prints as "3..(4)..6"; for an empty range both ends print as empty text.
            return string.Format("{0}..({1})..{2}", MinIndex, Length, MaxIndex);
        }
    }

    /// <summary>
    /// index の集合を定める
    /// </summary>
    public class IndexSet
    {
        /// <summary>
        /// Sorted by Location, disjoint and non-adjacent, as long as it is changed only through the
        /// methods below.
        /// </summary>
        private List<IndexRange> _ranges;

        // MARK: - Initializing etc.

        public IndexSet()
        {
            _ranges = new List<IndexRange>();
        }

        public IndexSet Clone()
        {
            // Only the list is copied, and its elements are structs, so the clone changes
            // independently of this set.
            return new IndexSet { _ranges = _ranges.ToList() };
        }

        // MARK: - Adding ranges

        public void AddIndex(int index)
        {
            AddRange(new IndexRange(index, 1));
        }

        /// <summary>
        /// 指定された範囲を追加します
        /// </summary>
        /// <param name="range"></param>
        public void AddRange(IndexRange range)
        {
            // A zero-length range adds nothing.
            if (range.Length == 0)
            {
                return;
            }

            //range: 追加する範囲
            //s: 既存の範囲(_rangesの各要素)
            IndexRange? unshiftRange = null;
            // Existing runs merged into the new range; they are removed after the scan, never
            // during it.
            var containedRanges = new List<IndexRange>();
            // Position of s in the scan; reaching the last run means no later run can stop the
            // scan, so the grown range is queued for insertion there.
            int count = 0;
            if (this._ranges.Count == 0)
            {
                unshiftRange = range;
            }
            else
            {
                // Example: {[1..3],[5..6],[10..12]} plus [4..8]. [1..3] touches it (case 3), so
                // range becomes [1..8]; [5..6] lies inside (case 5); at [10..12], case 2 stops the
                // scan. Both absorbed runs are removed and [1..8] is inserted at 0.
                foreach (var s in this._ranges)
                {
                    // Later runs start past s with a gap, so the merged run is final and the scan
                    // stops.
                    if (range.MaxIndex + 1 == s.MinIndex) //Case 1: [range.........][ s.... ] => UnionRange(range, s)
                    {
                        containedRanges.Add(s);
                        unshiftRange = IndexRange.FromTo(range.MinIndex.Value, s.MaxIndex.Value);
                        break;
                    }
                    else if (range.MaxIndex < s.MinIndex) //Case 2: [range....] [..s..] => Insert(range, s-1)
                    {
                        // range sits in the gap before s and touches nothing further right.
                        unshiftRange = range;
                        break;
                    }
                    else if (s.MaxIndex == range.MinIndex - 1) //Case 3: [ s.... ][range.........] => UnionRange(s, range)
                    {
                        containedRanges.Add(s);
                        // range grows leftwards to cover s, and the scan goes on because later
                        // runs may still overlap its right end.
                        range = IndexRange.FromTo(s.MinIndex.Value, range.MaxIndex.Value);
                        if (count == this._ranges.Count - 1)
                        {
                            unshiftRange = range;
                            break;
                        }
                    }
                    else if (s.MaxIndex < range.MinIndex) //Case 4: [..s..] [Range....] => Insert(s, range)
                    {
                        if (count == this._ranges.Count - 1)
                        {
                            unshiftRange = range;
                            break;
                        }
                    }
                    else //Case 5: [Range..........]<--(includes)-->[.....s.....] || [Range......)<--(intersects)-->[.....s......)
                    {
                        // range starts at or before s.
                        if (range.Contains(s.MinIndex.Value)) //s.MinIndex <= Range.MaxIndex
                        {
                            containedRanges.Add(s);
                            if (range.Contains(s.MaxIndex.Value)) //s.MaxIndex <= Range.MaxIndex
                            {
                                if (count == this._ranges.Count - 1)
                                {
                                    unshiftRange = range;
                                    break;
                                }
                            }
                            else //Intersects here
                            {
                                // range ends inside s; since runs never touch, nothing after s can
                                // join, so the merged run ends at s.MaxIndex.
                                unshiftRange = IndexRange.FromTo(range.MinIndex.Value, s.MaxIndex.Value);
                                break;
                            }
                        }
                        else//case: [.....s......)<--(intersects)-->[Range......)
                        {
                            if (range.Contains(s.MaxIndex.Value))
                            {
                                containedRanges.Add(s);
                                // s starts before range and ends inside it, so range is extended
                                // left to s.MinIndex.
                                range = IndexRange.FromTo(s.MinIndex.Value, range.MaxIndex.Value);
                                if (count == this._ranges.Count - 1)
                                {
                                    unshiftRange = range;
                                    break;
                                }
                            }
                            else //Range is already inside s
                            {
                                // s already covers range entirely, so the set is unchanged.
                                return;
                            }
                        }
                    }

                    count++;
                }
            }

            foreach (var surplus in containedRanges) //surplus is the range to be removed.
            {
                // Removal is by value; runs are disjoint, so each value matches exactly one
                // element.
                this._ranges.Remove(surplus);
            }
            if (unshiftRange != null)
            {
                int insertionIndex = _ranges.BinarySearch(unshiftRange.Value);
                if (insertionIndex < 0)
                {
                    // A negative result is the bitwise complement of the index that keeps the list
                    // sorted by Location.
                    insertionIndex = ~insertionIndex; //register index if not found
                }
                this._ranges.Insert(insertionIndex, unshiftRange.Value); //Insert
            }
        }

        /// <summary>
        /// 和集合
        /// Union
        /// </summary>
        /// <param name="other">combining range</param>
        public void FormUnion(IndexSet other)
        {
            // Each run goes through AddRange, which merges it with any runs it overlaps or touches
            // in this set.
            foreach (var range in other._ranges)
            {
                this.AddRange(range);
            }
        }

        /// <summary>
        /// 共通部分
        /// Intersection
        /// </summary>
        /// <param name="range">intersecting range</param>
        public void FormIntersection(IndexRange range)
        {
            // The old runs are kept aside while the list is rebuilt. range must be non-empty,
            // because MinIndex.Value and MaxIndex are read.
            var rangesStock = this._ranges.ToList();
            this._ranges.Clear();

            int? startIndex = null;
            int? endIndex = null;
            int count = 0;
            foreach (var each in rangesStock)
            {
                // First run that ends at or after the start of range.
                if (startIndex == null && range.MinIndex.Value <= each.MaxIndex)
                {
                    startIndex = count;
                }
                // Last run from startIndex on that begins at or before the end of range. If none
                // does, endIndex stays null and the set ends up empty: intersecting {[10..12]}
                // with [7..8] leaves {}.
                if (startIndex != null && each.MinIndex.Value <= range.MaxIndex)
                {
                    endIndex = count;
                }
                count++;
            }
            if (endIndex != null)
            {
                for (int i = startIndex.Value; i <= endIndex; i++)
                {
                    var each = rangesStock[i];
                    if (!(i == startIndex || i == endIndex))
                    {
                        this._ranges.Add(each);
                    }
                    else
                    {
                        // Only the first and last runs can stick out of range; both are known to
                        // overlap it, so IntersectionRange has a value. {[1..3],[5..6],[10..12]}
                        // with [2..10] gives {[2..3],[5..6],[10..10]}.
                        this._ranges.Add(each.IntersectionRange(range).Value);
                    }
                }
            }
        }

        public void Shift(int amount)
        {
            // Every run moves by the same amount, so sort order and gaps are kept.
            var rangesStock = this._ranges.ToList();
            this._ranges.Clear();
            foreach (var range in rangesStock)
            {
                // The foreach variable is read-only, so a copy of the struct is changed and added.
                var calculatedRange = range;
                calculatedRange.Location += amount;
                this._ranges.Add(calculatedRange);
            }
        }

        /// <summary>Get array of each range</summary>
        public IndexRange[] GetRanges()
        {
            // The elements are structs, so callers cannot alter the set through this array.
            return this._ranges.ToArray(); //Return Copy of each range
        }

        public override string ToString()
        {
            // {[1..3]} prints as "{1..(3)..3}(1)"; the number in parentheses is the run count.
            return "{" + string.Join(", ", this._ranges.Select(range => range.ToString())) + "}(" + this._ranges.Count + ")";
        }

        public bool IsEmpty => this._ranges.Count == 0;
    }
}
