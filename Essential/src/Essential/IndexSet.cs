/*
 * Holds a set of integers as a list of IndexRange values that AddRange keeps sorted and merges
 * when they overlap or touch. The other operations rely on that order. FormIntersection walks the
 * list to find the first and last range that overlap a given range. Shift moves every range by the
 * same amount, which keeps the order. Equals compares the lists element by element. FormUnion is
 * just repeated AddRange calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Essential
{
    public class IndexSet : IEquatable<IndexSet>
    {
        /// <summary>
        /// Sorted by position. Clone copies this list, and IndexRange is a value type, so a clone
        /// and its source change independently.
        /// </summary>
        private List<IndexRange> _ranges = new List<IndexRange>();

        public IndexSet Clone()
        {
            return new IndexSet
            {
                _ranges = _ranges.ToList()
            };
        }

        public void AddIndex(int index)
        {
            AddRange(new IndexRange(index, 1));
        }

        public void AddRange(IndexRange range)
        {
            // Empty ranges are ignored, so none ever enters the list.
            if (range.Length == 0)
            {
                return;
            }

            // Holds the merged range to insert after the scan; null means nothing is inserted.
            IndexRange? replaceRange = null;
            List<IndexRange> rangesToRemove = new List<IndexRange>();
            int i = 0;
            if (_ranges.Count == 0)
            {
                replaceRange = range;
            }
            else
            {
                // Scans in ascending order. The range grows as lower neighbours are absorbed, and
                // i tracks the position so that reaching the last element can finish the merge.
                foreach (var anotherRange in _ranges)
                {
                    // A range starting right after the new one is merged and the scan stops, since
                    // later ranges lie further up.
                    if (range.MaxIndex + 1 == anotherRange.MinIndex)
                    {
                        // Another range is adjacent to the range from above
                        rangesToRemove.Add(anotherRange);
                        replaceRange = IndexRange.FromTo(range.MinIndex.Value, anotherRange.MaxIndex.Value);
                        break;
                    }
                    else if (range.MaxIndex < anotherRange.MinIndex)
                    {
                        // "Another" range is on lower place - we can safely insert range before another range
                        replaceRange = range;
                        break;
                    }
                    else if (anotherRange.MaxIndex == range.MinIndex - 1)
                    {
                        // Another range is adjacent to the range from below
                        rangesToRemove.Add(anotherRange);
                        // Example: adding 5 to {[2..4],[8..9]} absorbs [2..4] here, making range
                        // [2..5]. At [8..9] the branch above sets replaceRange to [2..5], so the
                        // set becomes {[2..5],[8..9]}.
                        range = IndexRange.FromTo(anotherRange.MinIndex.Value, range.MaxIndex.Value);
                        if (i == _ranges.Count - 1)
                        {
                            // Else we end in the end of ranges array - we must iterate another branch
                            replaceRange = range;
                            break;
                        }
                    }
                    else if (anotherRange.MaxIndex < range.MinIndex)
                    {
                        if (i == _ranges.Count - 1)
                        {
                            // Range is empty place for set insert
                            replaceRange = range;
                            break;
                        }
                    }
                    else if (
                        range.Contains(anotherRange.MinIndex.Value) &&
                        range.Contains(anotherRange.MaxIndex.Value)
                        )
                    {
                        // [ ] newData
                        //   [  ]  existingData
                        rangesToRemove.Add(anotherRange);
                        // A range wholly covered by the new one is dropped. The scan goes on,
                        // because the new range may reach further ranges.
                        if (i == _ranges.Count - 1)
                        {
                            replaceRange = range;
                            break;
                        }
                    }
                    else if (range.Contains(anotherRange.MinIndex.Value))
                    {
                        // Some range are intersects on lower part of another data
                        rangesToRemove.Add(anotherRange);
                        // The new range overlaps the lower end of an existing range, so the union
                        // ends where that range ends and nothing above it can be reached.
                        replaceRange = IndexRange.FromTo(range.MinIndex.Value, anotherRange.MaxIndex.Value);
                        break;
                    }
                    else if (range.Contains(anotherRange.MaxIndex.Value))
                    {
                        // Some range are intersects on top part of another data
                        rangesToRemove.Add(anotherRange);
                        // The new range overlaps the upper end of an existing range, so it is
                        // widened downward and the scan continues upward.
                        range = IndexRange.FromTo(anotherRange.MinIndex.Value, range.MaxIndex.Value);
                        if (i == _ranges.Count - 1)
                        {
                            replaceRange = range;
                            break;
                        }
                    }
                    else
                    {
                        // newData is already exists in set
                        return;
                    }
                    i++;
                }
            }

            // Removals wait until after the scan so that the list is not modified while it is
            // being enumerated.
            foreach (var rangeToRemove in rangesToRemove)
            {
                _ranges.Remove(rangeToRemove);
            }
            if (replaceRange is IndexRange finalRange)
            {
                // BinarySearch, under IndexRange's ordering, returns the bitwise complement of the
                // insertion point when the value is absent; ~ turns that back into the position,
                // which keeps the list sorted.
                var index = _ranges.BinarySearch(finalRange);
                if (index < 0)
                {
                    index = ~index;
                }
                _ranges.Insert(index, finalRange);
            }
        }

        public void FormUnion(IndexSet other)
        {
            // Each range of the other set is merged in turn through AddRange.
            other._ranges.ForEach(range => AddRange(range));
        }
        public void FormIntersection(IndexRange range)
        {
            // Works from a copy so the list can be rebuilt from scratch.
            var oldRanges = _ranges.ToList();
            _ranges.Clear();
            int? firstIntersectedIndex = null;
            int? lastIntersectedIndex = null;

            // Relies on the sorted order. The first index is the first range ending at or after
            // the given range's start; the last is the last range from there on that begins at or
            // before its end.
            for (int i = 0; i < oldRanges.Count; i++)
            {
                IndexRange oldRange = oldRanges[i];
                if (firstIntersectedIndex == null && range.MinIndex <= oldRange.MaxIndex)
                {
                    firstIntersectedIndex = i;
                }
                if (firstIntersectedIndex != null && oldRange.MinIndex <= range.MaxIndex)
                {
                    lastIntersectedIndex = i;
                }
            }

            if (lastIntersectedIndex != null)
            {
                System.Diagnostics.Debug.Assert(firstIntersectedIndex != null);
                // Only the two end ranges can stick out, so only they are clipped and the ranges
                // between are kept whole. Example: {[0..3],[5..6],[9..12]} intersected with
                // [2..10] gives {[2..3],[5..6],[9..10]}.
                for (int i = firstIntersectedIndex.Value; i <= lastIntersectedIndex; i++)
                {
                    var oldRange = oldRanges[i];
                    if (i == firstIntersectedIndex || i == lastIntersectedIndex)
                    {
                        var newRange = oldRange.IntersectionRange(range);
                        // A null result means that end range does not overlap, so it is left out.
                        if (newRange != null)
                        {
                            _ranges.Add(newRange.Value);
                        }
                    }
                    else
                    {
                        _ranges.Add(oldRange);
                    }
                }
            }
        }
        public void Shift(int amount)
        {
            var oldRanges = _ranges.ToList();
            _ranges.Clear();
            foreach (var oldRange in oldRanges)
            {
                var range = oldRange;
                // IndexRange is a value type, so the copy is moved and then added. No bound is
                // checked, so a negative amount can give negative positions.
                range.Location += amount;
                _ranges.Add(range);
            }
        }

        public IndexRange[] GetRanges() => _ranges.ToArray();

        public override string ToString()
        {
            var rangesStrings = _ranges.Select(range => range.ToString());
            var completeString = string.Join(", ", rangesStrings);
            var totalLength = _ranges.Aggregate(0, (int sum, IndexRange range) => sum + range.Length);
            // The doubled braces produce literal ones, giving for example "{r1, r2}(5)", where 5
            // is the total count of indices.
            return $"{{{completeString}}}({totalLength})";
        }

        public bool IsEmpty => _ranges.Count == 0;

        /// <summary>
        /// Equal only when both sets hold the same ranges in the same order.
        /// </summary>
        public bool Equals(IndexSet? other) => other is not null && _ranges.SequenceEqual(other._ranges);
    }
}
