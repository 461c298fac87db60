/*
 * Exposes the image pane's localised strings as static properties, each looked up by key in the
 * interface string table on every access. Image.xaml binds its button through x:Static, which
 * reads the value once when the pane loads.
 */
namespace BriroTro.Inspector {
	public static class Inspector_Image_Localize {
		public static string Title => LocalizableTable.Interface["Inspector.Image.Title"];
		public static string Label_None => LocalizableTable.Interface["Inspector.Image.Label.None"];
		public static string Button_ChooseImageFile => LocalizableTable.Interface["Inspector.Image.Button.ChooseImageFile"];
		public static string Button_Choose => LocalizableTable.Interface["Inspector.Image.Button.Choose"];
		public static string Button_Remove => LocalizableTable.Interface["Inspector.Image.Button.Remove"];
		public static string ChooseImageFileDialog_Title => LocalizableTable.Interface["Inspector.Image.ChooseImageFileDialog.Title"];
		public static string ChooseImageFileDialog_FilterName => LocalizableTable.Interface["Inspector.Image.ChooseImageFileDialog.FilterName"];
	}
}
