/*
 * Lazily loads, on first access, the DocumentKit localization string table embedded in this
 * library's own assembly and caches it for reuse.
 */
using Essential;
using System.Reflection;

namespace DocumentKit;

public static class DocumentKitAssets {
    static LocalizableTable? _localizableTable;
    public static LocalizableTable LocalizableTable {
        get {
            if (_localizableTable == null) {
                _localizableTable = new LocalizableTable(
                    Assembly.GetAssembly(typeof(DocumentKitAssets))!,
                    resourceName: "DocumentKit.Localization.Localizable.strings"
                );
            }
            return _localizableTable;
        }
    }
}
