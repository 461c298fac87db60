/*
 * Helpers over arrays and sequences: fill an array, test whether a projection gives one shared
 * value across all elements, and cast a sequence only when every element matches a type. The
 * common-value search has one reference-type version and two value-type versions. The plain
 * value-type version wraps its handler as one that returns a nullable and defers to the nullable
 * overload, so both value-type cases share one comparison path.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace Essential;

public static class CollectionExtensions
{
    public static void Fill<TValue>(this TValue[] array, TValue value)
    {
        var count = array.Length;
        for (var i = 0; i < count; i += 1)
        {
            array[i] = value;
        }
    }

    /// <summary>
    /// Materializes the sequence once and takes the first element's handler result as the
    /// reference. It returns false at the first result that differs by Equals or by nullness.
    /// Example: results "a","a" give true with "a", while "a",null give false. A null or empty
    /// sequence gives false.
    /// </summary>
    public static bool TryGetCommonValue<TElement, TValue>(this IEnumerable<TElement> elements, Func<TElement, TValue> handler, [NotNullWhen(true)] out TValue? value)
        where TValue : class
    {
        value = default;
        var actualElements = elements?.ToArray();
        if (actualElements is not null && actualElements.Length > 0)
        {
            // Lazy, so the handler runs once per element during the loop, plus once more for the
            // first element on the next line.
            var values = actualElements.Select(element => handler(element));
            var referenceValue = handler(actualElements[0]);
            foreach (var element in values)
            {
                if (element is not null)
                {
                    if (element.Equals(referenceValue) == false)
                    {
                        return false;
                    }
                }
                else if (referenceValue is not null)
                {
                    return false;
                }
            }
            value = referenceValue;
            return true;
        }
        return false;
    }

    public static bool TryGetCommonValue<TElement, TValue>(this IEnumerable<TElement> elements, Func<TElement, TValue> handler, [NotNullWhen(true)] out TValue? value)
        where TValue : struct
    {
        // Lifting each result to TValue? selects the nullable-handler overload below; none of its
        // results can be null, so only unequal values make it fail.
        if (TryGetCommonValue<TElement, TValue>(elements, new Func<TElement, TValue?>(e => handler(e)), out TValue? v))
        {
            value = v;
            return true;
        }
        value = default;
        return false;
    }

    public static bool TryGetCommonValue<TElement, TValue>(this IEnumerable<TElement> elements, Func<TElement, TValue?> handler, [NotNullWhen(true)] out TValue? value)
        where TValue : struct
    {
        value = default;
        // Unlike the reference-type version, this does not check for a null sequence before
        // materializing it.
        var items = elements.ToArray();
        if (items.Length > 0)
        {
            var values = items.Select(element => handler(element));
            // The reference is the first nullable result, so a run of all-null results ends in
            // true with a null value.
            var referenceValue = values.First();
            foreach (var element in values)
            {
                if (element.HasValue)
                {
                    if (referenceValue is null)
                    {
                        return false;
                    }
                    else if (element is IEquatable<TValue> comparable && comparable.Equals(referenceValue.Value) == false)
                    {
                        return false;
                    }
                    else if (element.Value.Equals(referenceValue.Value) == false)
                    {
                        return false;
                    }
                }
                else if (referenceValue is not null)
                {
                    return false;
                }
            }
            value = referenceValue;
            return true;
        }
        return false;
    }

    public static IEnumerable<T>? CastIfAllElementsConformsToType<TElement, T>(this IEnumerable<TElement> self)
    {
        var casted = self.OfType<T>();
        // Both counts enumerate the source. Elements that are not T are dropped by OfType, and so
        // are null elements, so either one makes the counts differ and returns null.
        return ((casted.Count() == self.Count())) ? casted : null;
    }
}
