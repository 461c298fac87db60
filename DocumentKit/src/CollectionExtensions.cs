/*
 * Fills arrays, and reduces a selection to the value that all its elements share. One overload
 * handles reference types and the other nullable structs; both return null when the elements
 * disagree or none are given.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace DocumentKit
{
    public static class CollectionExtensions
    {
        public static void Fill<T>(this T[] array, T value)
        {
            for (int i = 0, count = array.Length; i < count; i++)
            {
                array[i] = value;
            }
        }
        public static ValueType GetCommonValue<ElementType, ValueType>(
            this IEnumerable<ElementType> elements, Func<ElementType, ValueType> handler)
            where ValueType : class, System.IComparable
        {
            // The input is copied once, so a lazy sequence is enumerated a single time and the
            // handler sees a fixed set.
            ElementType[] elements_ = elements != null ? elements.ToArray() : null;
            if (elements_ != null && elements_.Length > 0)
            {
                ValueType firstValue = handler(elements_[0]);
                // The loop starts again at the first element, which always compares equal; e.g.
                // values A, A, B stop at B and return null.
                foreach (ElementType element in elements_)
                {
                    ValueType value = handler(element);
                    if (value != null)
                    {
                        if (value.CompareTo(firstValue) != 0)
                        {
                            return null;
                        }
                    }
                    else if (firstValue != null)
                    {
                        // A null mixed with non-null values counts as disagreement, while values
                        // that are all null return null as the common value.
                        return null;
                    }
                }
                return firstValue;
            }
            else
            {
                return null;
            }
        }

        public static ValueType? GetCommonValue<ElementType, ValueType>(
            this IEnumerable<ElementType> elements, Func<ElementType, ValueType?> handler)
            where ValueType : struct, System.IComparable
        {
            ElementType[] elements_ = elements != null ? elements.ToArray() : null;
            if (elements_ != null && elements_.Length > 0)
            {
                ValueType? firstValue = handler(elements_[0]);
                foreach (ElementType element in elements_)
                {
                    ValueType? value = handler(element);
                    if (value.HasValue)
                    {
                        // Casting boxes the nullable as its underlying value, so CompareTo runs on
                        // the struct itself against the boxed first value.
                        if (((System.IComparable)value).CompareTo(firstValue) != 0)
                        {
                            return null;
                        }
                    }
                    else if (firstValue.HasValue)
                    {
                        return null;
                    }
                }
                return firstValue;
            }
            else
            {
                return null;
            }
        }
    }
}
