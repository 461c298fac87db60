/*
 * Small helpers that callers across the parts name: unwrapping nullables and first elements in
 * the Try pattern, lower-casing a name's first character, turning a dictionary into a JSON element.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;

namespace Essential
{
	public static class Extensions
	{
		public static bool TryGetValue<T>(this T? value, out T result) where T : struct
		{
			result = value.GetValueOrDefault();
			return value.HasValue;
		}

		public static bool TryGetFirst<T>(this IEnumerable<T> elements, [MaybeNullWhen(false)] out T first) => elements.TryGetFirst(_ => true, out first);

		public static bool TryGetFirst<T>(this IEnumerable<T> elements, Func<T, bool> predicate, [MaybeNullWhen(false)] out T first)
		{
			foreach (var element in elements) {
				if (predicate(element)) {
					first = element;
					return true;
				}
			}
			first = default;
			return false;
		}

		/// <summary>"DateTime" becomes "dateTime".</summary>
		public static string ToFirstCharacterLower(this string text) => text.Length == 0 ? text : char.ToLowerInvariant(text[0]) + text.Substring(1);

		public static JsonElement MakeJsonElement(this Dictionary<string, object> dictionary, JsonSerializerOptions options) => JsonSerializer.SerializeToElement(dictionary, options);
	}

	public static class MathEvaluator
	{
		/// <summary>Evaluates an arithmetic expression such as "(2+3)*4"; bad input throws.</summary>
		public static double Evaluate(string expression) => Convert.ToDouble(new System.Data.DataTable().Compute(expression, null));
	}
}
