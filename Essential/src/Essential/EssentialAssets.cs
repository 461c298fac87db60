/*
 * Loads the Essential localized strings from this assembly's embedded resource on first access and
 * reuses the same table afterward.
 */
using System.Reflection;

namespace Essential {
	public static class EssentialAssets {
		private static LocalizableTable? _localizableTable;
		public static LocalizableTable LocalizableTable { get {
			if (_localizableTable == null) {
				_localizableTable = new LocalizableTable(Assembly.GetAssembly(typeof(EssentialAssets)), "Essential.Localization.Localizable.strings", false);
			}
			return _localizableTable;
		} }
	}
}
