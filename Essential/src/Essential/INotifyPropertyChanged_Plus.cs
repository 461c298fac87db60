/*
 * Base class for observable objects. Raising a key also raises every property P of the instance
 * that declares a member KeysForValuesAffecting<P> (a string array or sequence, public or not)
 * listing that key, and so on transitively.
 */
using System.ComponentModel;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Essential
{
	public abstract class INotifyPropertyChanged_Plus : INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler? PropertyChanged;

		const string AffectingPrefix = "KeysForValuesAffecting";
		static readonly ConditionalWeakTable<Type, Dictionary<string, string[]>> DependentKeysCache = new();

		/// <summary>Maps a key to the properties whose KeysForValuesAffecting list names it; the lists are constant, so they are read once a type.</summary>
		Dictionary<string, string[]> DependentKeys => DependentKeysCache.GetValue(GetType(), type => {
			var dependents = new Dictionary<string, List<string>>();
			for (var current = type; current != null; current = current.BaseType) {
				foreach (var member in current.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) {
					if (member.Name.StartsWith(AffectingPrefix) && member.GetIndexParameters().Length == 0 && member.GetValue(this) is IEnumerable<string> keys) {
						foreach (var key in keys) {
							if (!dependents.TryGetValue(key, out var list)) {
								dependents[key] = list = new List<string>();
							}
							list.Add(member.Name.Substring(AffectingPrefix.Length));
						}
					}
				}
			}
			return dependents.ToDictionary(pair => pair.Key, pair => pair.Value.ToArray());
		});

		protected void CurrentPropertyDidChange([CallerMemberName] string key = "") => PropertyDidChangeForKey(key);

		protected void PropertyDidChangeForKey(string key)
		{
			var raised = new HashSet<string>();
			var pending = new Queue<string>();
			pending.Enqueue(key);
			while (pending.Count > 0) {
				var current = pending.Dequeue();
				if (!raised.Add(current)) {
					continue;
				}
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(current));
				if (DependentKeys.TryGetValue(current, out var dependents)) {
					foreach (var dependent in dependents) {
						pending.Enqueue(dependent);
					}
				}
			}
		}
	}
}
