/*
 * Inspector pane that picks an image file for the PrintDocument in its DataContext, or removes the
 * current one. Choosing opens a single-file dialog limited to the allowed extensions and hands the
 * chosen path to the document to load. Any exception from loading is passed to the document's
 * error presentation rather than leaving the click handler.
 */
using System;
using System.IO;
using System.Linq;
using System.Security;
using DocumentKit;
using DocumentKit.Inspector;
using Print;

namespace BriroTro.Inspector {
	public partial class Inspector_Image : InspectorPane {
		public Inspector_Image(IInspectorPaneDescriptor paneDescriptor) : base(paneDescriptor) {
			this.InitializeComponent();
		}

		private void ChooseImageFile(object sender, System.Windows.RoutedEventArgs e) {
			PrintDocument document = (PrintDocument)this.DataContext;
			// Builds the "name|patterns" filter. Extensions are expected without a dot, so png and
			// jpg give "name|*.png;*.jpg".
			var filterName = Inspector_Image_Localize.ChooseImageFileDialog_FilterName + "|";
			filterName += String.Join(";", OriginalImage.AllowedFileExtensions.Select(allowedExtension => "*." + allowedExtension));
			var openFileDialog = new Microsoft.Win32.OpenFileDialog {
				Title = Inspector_Image_Localize.ChooseImageFileDialog_Title,
				Filter = filterName,
				Multiselect = false,
			};
			// Opens in the folder of the current image when the document has one, and on the
			// desktop otherwise.
			if (document?.OriginalImage?.FilePath is string imageFilePath) {
				openFileDialog.InitialDirectory = Directory.GetParent(imageFilePath).FullName;
			} else {
				openFileDialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
			}
			// ShowDialog returns a nullable bool, so this check treats both cancel and null as no
			// choice.
			if (openFileDialog.ShowDialog() == true) {
				try {
					document?.LoadImageFromFile(openFileDialog.FileName, System.IO.FileAccess.Read);
				} catch (Exception error) {
					document.PresentError(error);
				}
			}
		}

		private void DeleteImage(object sender, System.Windows.RoutedEventArgs e) {
			((PrintDocument)this.DataContext).DeleteImage();
		}
	}
}
