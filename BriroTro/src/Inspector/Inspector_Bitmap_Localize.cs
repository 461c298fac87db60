/*
 * Exposes the bitmap-conversion pane's title and its threshold and expansion labels, each read by
 * key from the interface string table.
 */
namespace BriroTro.Inspector {
	public static class Inspector_Bitmap_Localize {
		public static string Title => LocalizableTable.Interface["Inspector.BitmapConversion.Title"];
		public static string Label_Threshold => LocalizableTable.Interface["Inspector.BitmapConversion.Label.Threshold"];
		public static string Label_Expansion => LocalizableTable.Interface["Inspector.BitmapConversion.Label.Expansion"];
	}
}
