/*
 * Holds one printable image document: a source image, its layout on a device canvas, the chosen
 * printer model with its settings, and a drum size. Almost every stored property is a setter that
 * normalizes or clamps the value, returns early if nothing changed, registers an undo step while
 * the old value is still in place, stores the value, and announces the change. Device, canvas and
 * transport live in MutablePrintTask, and the image layout lives in OriginalImageDrawingOptions.
 * NewTaskForPrint combines the two into the task that printing and sequence splitting use. Saving
 * writes a zip holding a Settings.json entry and the raw image bytes, and loading restores them in
 * a fixed order.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;  //Thickness, Point, Rect, Size
using System.Windows.Media.Imaging;  //BitmapSource
using System.IO;  //FileAccess, FileStream, FileMode, MemoryStream
using System.IO.Compression;  //ZipFile, ZipArchive, ZipArchiveMode, ZipArchiveEntry
using System.Reflection;  //Assembly, AssemblyName
using System.Text;  //StringBuilder, UTF8Encoding
using System.Text.Json;  //JsonSerializer

using System.Text.RegularExpressions;
using Essential;
using DocumentKit;
using BriroTro.Properties;

namespace BriroTro
{
	/// <summary>
	/// Acts as the DocumentKit document for one print job and as the Print.IPrintDocument that the
	/// print layer reads; the key-value notification hooks route nested device-setting edits into
	/// undo.
	/// </summary>
	public class PrintDocument : DocumentKit.Document, Essential.IKeyValueSetNotified, Print.IPrintDocument
	{
		/// <summary>
		/// Runs once for the type, before any instance exists, and registers a single file type: a
		/// localized display name and the extension taken from the current application type.
		/// </summary>
		static PrintDocument() {
			DocumentKit.DocumentClassProperties<PrintDocument>.FileTypeInfos = new []{
				new DocumentKit.FileTypeInfo{
					DisplayName=LocalizableTable.Interface["Document.FileTypeDisplayName"],
					Extension=((BriroTroApplicationType)(ApplicationType.Current)).PrintDocumentFileExtension,
				},
			};
		}


		/*
		*  Public Properties (Stored)
		*/
		public struct TCylinder: IEquatable<TCylinder> {
			/// <summary>
			/// Keeps only the measurement that was last given, flagged as diameter or
			/// circumference; the other one is computed on each read. A new value starts as a 70 mm
			/// diameter.
			/// </summary>
			public (double Value,bool IsDiameter_mm) StoredValue;
			public TCylinder() {
				StoredValue = (70,true);
			}
			/// <summary>
			/// Clamps to 30–300 mm before storing, so 20 becomes 30 and 350 becomes 300.
			/// </summary>
			public static TCylinder WithDiameter_mm(double diameter_mm) {
				if(diameter_mm<30) {
					diameter_mm=30;
				}
				else if(diameter_mm>300) {
					diameter_mm=300;
				}
				return new TCylinder{StoredValue=(diameter_mm,true)};
			}
			/// <summary>
			/// Clamps to 90–600 mm and stores the value flagged as a circumference.
			/// </summary>
			public static TCylinder WithCircumference_mm(double circumference_mm) {
				if(circumference_mm<90) {
					circumference_mm=90;
				}
				else if(circumference_mm>600) {
					circumference_mm=600;
				}
				return new TCylinder{StoredValue=(circumference_mm,false)};
			}
			/// <summary>
			/// When the stored value is a circumference it is converted, so a stored circumference
			/// of 219.9 reads back as a diameter of 70.
			/// </summary>
			public double Diameter_mm {
				get {
					if(StoredValue.IsDiameter_mm==false) {
						return CircumferenceToDiameter(StoredValue.Value);
					}
					return StoredValue.Value;
				}
				// Both setters store the value exactly as given, without the range the With…
				// factories apply, and they switch the stored kind.
				set {
					StoredValue=(value,true);
				}
			}
			public double Circumference_mm {
				get {
					if(StoredValue.IsDiameter_mm==false) {
						return StoredValue.Value;
					}
					return DiameterToCircumference(StoredValue.Value);
				}
				set {
					StoredValue=(value,false);
				}
			}
			/// <summary>
			/// Rounds to 0.1 mm: 70 × π = 219.91, and ×10 rounded then /10 gives 219.9.
			/// </summary>
			private double DiameterToCircumference(double diameter) {
				return Math.Round(diameter*Math.PI*10)/10;
			}
			/// <summary>
			/// The inverse, also rounded to 0.1 mm: 219.9 × 10 / π ≈ 699.97, which rounds to 700,
			/// and /10 gives 70.
			/// </summary>
			private double CircumferenceToDiameter(double circumference) {
				return Math.Round(circumference*10/Math.PI)/10;
			}
			/// <summary>
			/// Builds text such as "TCylinder { StoredValue = (70, True), Diameter_mm = 70,
			/// Circumference_mm = 219.9 }", in the style of record output.
			/// </summary>
			public override string ToString() {
				var builder=new System.Text.StringBuilder();  
				builder.Append("TCylinder");  
				builder.Append(" { ");  
				if (PrintMembers(builder))  builder.Append(" ");  
				builder.Append("}"); 
				return builder.ToString(); 
			}  
			private bool PrintMembers(System.Text.StringBuilder builder) {  
				builder.Append("StoredValue = "); 
				builder.Append(this.StoredValue switch { var a => $"{a}" });  
				builder.Append(", "); 
				builder.Append("Diameter_mm = "); 
				builder.Append(this.Diameter_mm switch { var a => $"{a}" });  
				builder.Append(", "); 
				builder.Append("Circumference_mm = "); 
				builder.Append(this.Circumference_mm switch { var a => $"{a}" });  
				return true; 
			}  
			public static bool operator!=(TCylinder left, TCylinder right) { 
				return !(left==right);
			}
			/// <summary>
			/// Equality compares the stored tuple with its flag, so a 70 mm diameter and a 219.9 mm
			/// circumference are unequal even though each converts to the other. Setting Cylinder
			/// from one to the other therefore still registers an undo step.
			/// </summary>
			public static bool operator==(TCylinder left, TCylinder right) {  
				return left.Equals(right); 
			}
			/// <summary>
			/// Hashes the same tuple that Equals compares, so equal cylinders always hash alike.
			/// </summary>
			public override readonly int GetHashCode() {  
				return EqualityComparer<(double Value,bool IsDiameter_mm)>.Default.GetHashCode((StoredValue)); 
			}
			public override readonly bool Equals(object obj) { 
				return obj is TCylinder other&&this.Equals(other); 
			}
			public readonly bool Equals(TCylinder other) {  
				return EqualityComparer<(double Value,bool IsDiameter_mm)>.Default.Equals(StoredValue,other.StoredValue); 
			}
		}
		/// <summary>
		/// Backing store for Cylinder; starts at the struct's default 70 mm diameter.
		/// </summary>
		private TCylinder _cylinder=new();

		/// <summary>
		/// Upper bound applied by both repeat-count setters; the lower bound is 1.
		/// </summary>
		private int IMAGE_REPEAT_COUNT_MAX=50;

		/// <summary>
		/// Scratch width and height used by SetImageSizeWithMaxSizeForDisplay_px while it trims the
		/// available box for repeats and the 5 mm minimum.
		/// </summary>
		private struct _PositiveSize {
			public double Width;
			public double Height;
		}



		/*
		* Private Properties (Stored)
		*/
		private Print.OriginalImage _originalImage;
		/// <summary>
		/// Holds device descriptor, canvas and transport type; those properties read and write
		/// straight through it, and NewTaskForPrint clones it.
		/// </summary>
		private Print.PrintTask MutablePrintTask=new Print.PrintTask();
		/// <summary>
		/// Holds every image-layout value (threshold, expansion, offset, size, orientation, flip,
		/// repeats, split and whitespace options); the matching properties delegate to it and it
		/// travels with the image in NewTaskForPrint.
		/// </summary>
		private Print.IPrintImageSource.ImageWithLayout.TDrawingOptions OriginalImageDrawingOptions=global::Print.IPrintImageSource.ImageWithLayout.TDrawingOptions.Default();



		/*
		* Initializer
		*/
		public PrintDocument() {
			{
				// Restores the model saved by the last user-driven device change, matched by model
				// name.
				string lastModelName=BriroTro.Properties.Settings.Default.lastModelName;
				var descriptor=global::Print.DeviceDescriptor.SupportedDeviceDescriptors.Where(d=>d.ModelName==lastModelName).FirstOrDefault();
				// With no saved match, the first supported device is used; First throws if the
				// supported list is empty.
				descriptor=descriptor??global::Print.DeviceDescriptor.SupportedDeviceDescriptors.First();
				this.DeviceDescriptor=descriptor;
			}
			// Setting the device above registered undo steps and may have changed canvas and
			// offsets; clearing them and marking the state saved keeps a fresh document undo-free
			// and not counted as modified.
			this.UndoManager.ClearAllOperations();
			this.UndoManager.MarkCurrentStateAsSaved();
		}



		/*
		*  Public Properties (Computed)
		*/
		//

		private BitmapSource _printedImage;
		/// <summary>
		/// Preview bitmap rebuilt by UpdatePrintedImage; the setter announces a change only when
		/// the reference actually differs.
		/// </summary>
		public BitmapSource PrintedImage {
			set {
				if(_printedImage!=value) {
					_printedImage=value;
					this.PropertyDidChangeForKey(nameof(PrintedImage));
				}
			}
			get {
				return _printedImage;
			}
		}
		/// <summary>
		/// Renders the preview at a fixed pixel area, whatever the print size is, in the color mode
		/// of the current device. Setters for the image, threshold, expansion, orientation, flip
		/// and device call it after changing.
		/// </summary>
		public void UpdatePrintedImage() {
			if(this.OriginalImage is null) {
				this.PrintedImage=null;
				return;
			}
			// Targets 960,000 pixels. For a width-to-height ratio of 2: height = √(960000 / 2) ≈
			// 692.8, so height is 693 and width (692.8 × 2 = 1385.6) is 1386 after rounding up.
			const int DefaultImageAreaPxCount=800*600*2;
			var imageSize_px=new Size();
			double imageWidthPerHeight=this.OriginalImage.WidthPerHeight;
			// Odd orientations swap the axes, so the ratio is inverted; a 2:1 image rotated to
			// orientation 1 is rendered 1:2.
			if((this.ImageOrientation%2)!=0) {imageWidthPerHeight=1/imageWidthPerHeight;}
			imageSize_px.Height=Math.Pow((double)DefaultImageAreaPxCount/imageWidthPerHeight,0.5);
			imageSize_px.Width=imageSize_px.Height*imageWidthPerHeight;
			imageSize_px.Width=(int)Math.Ceiling(imageSize_px.Width);
			imageSize_px.Height=(int)Math.Ceiling(imageSize_px.Height);
			// Without a device the preview is treated as black-and-white.
			var colorAbility=this.DeviceDescriptor?.ColorAbility??global::Print.ColorAbility.BlackWhite;
			switch(colorAbility) {
				case global::Print.ColorAbility.BlackWhite:{
					//image data is bi color px, so we have to apply ImageConvertionThreshold
					this.PrintedImage=this.OriginalImage.CreateGrayBitmapSource(
						outputBounds_px: new Rect(imageSize_px),
						destinationRectArray_px: new[]{ new Rect(imageSize_px) },
						orientation: this.ImageOrientation,
						flips: this.FlipsImageHorizontal,
						blackWhiteConversion: (this.ImageBitmapConvertionThreshold,this.ImageBitmapExpansionLevel)
					);
				}break;
				// Gray output with no black-white conversion, so the threshold and expansion level
				// do not affect this preview.
				case global::Print.ColorAbility.Grayscale:{
					this.PrintedImage=this.OriginalImage.CreateGrayBitmapSource(
						outputBounds_px: new Rect(imageSize_px),
						destinationRectArray_px: new[]{ new Rect(imageSize_px) },
						orientation: this.ImageOrientation,
						flips: this.FlipsImageHorizontal,
						blackWhiteConversion: null
					);
				}break;
				// Color output at 96 dpi; threshold and expansion are not passed here.
				case global::Print.ColorAbility.FullColor:{
					this.PrintedImage=this.OriginalImage.CreateColorBitmapSource(
						outputBounds_px: new Rect(imageSize_px),
						destinationRectArray_px: new[]{ new Rect(imageSize_px) },
						orientation: this.ImageOrientation,
						flips: this.FlipsImageHorizontal,
						dpi: new Dpi(96)
					);
				}break;
			}
		}

		/*
		* (Computed) Image
		*/
		public void ResizeImageToActualSize() {
			// Sets the pixel size to the image's own size, grouped as a single undo step. It needs
			// a device for the mm conversion and does nothing without an image.
			if(this.DeviceDescriptor is null) return;
			if(this.OriginalImage is not null) {
				this.UndoManager.GroupAndRegister(this.getActionName(UndoAction.resizingImage),()=>{
					// A pixel size is preferred; only images that report a size in millimetres
					// alone are converted through the device dpi.
					if(this.OriginalImage.Size_px is Size size_px) {
						this.ImageSize_px=size_px;
					}
					else if(this.OriginalImage.Size_mm is Size size_mm) {
						this.ImageSize_px=this.DeviceDescriptor.Dpi.MmToImagePx(size_mm);
					}
				});
			}
		}
		/// <summary>
		/// Wraps the canvas fit in one named undo group, so the size and offset changes undo
		/// together.
		/// </summary>
		public void ResizeImageScaleToFit() {
			if(this.Canvas is null) return;
			if(this.OriginalImage is not null) {
				this.UndoManager.GroupAndRegister(this.getActionName(UndoAction.resizingImage),()=>{resizeToFitCurrentCanvas();});
			}
		}
		/// <summary>
		/// Fits the image, repeats included, inside the canvas and moves it back to zero offset. It
		/// dereferences DeviceDescriptor, so a device must be set.
		/// </summary>
		private void resizeToFitCurrentCanvas() {
			var canvasSize_mm=this.Canvas.Size_mm;
			// On devices carrying rolling information the printable height is the cylinder
			// circumference, not the canvas height; with a 70 mm diameter that is 219.9 mm.
			if(this.DeviceDescriptor?.AdditionalInfos.TryGetValue<Print.RollingAdditionalInfo>(out var additionalInfo)??false) {
				canvasSize_mm.Height=this.Cylinder.Circumference_mm;
			}
			var canvasSize_px=this.DeviceDescriptor.Dpi.MmToImagePx(canvasSize_mm);
			this.SetImageSizeWithMaxSizeForDisplay_px(canvasSize_px,true);
			this.ImageOffset_mm=new Point(0,0);
		}
		/// <summary>
		/// Starts at actual size and refits only when the result overflows the canvas.
		/// </summary>
		public void ResizeImageScaleToFitOrActualSizeIfTooLarge() {
			if(this.Canvas is null) return;
			if(this.OriginalImage is not null) {
				this.ResizeImageToActualSize();
				var canvasSize_mm=this.Canvas.Size_mm;
				var imageSize_mm=this.AllImageArea_mm.Size;
				bool needsReset=false;
				// Vector images must fit exactly. Raster images may exceed the canvas by up to
				// 20%: on a 100 mm canvas a 115 mm bitmap stays at actual size, while a 125 mm one
				// is refitted.
				if(this.OriginalImage.IsVectorImage) {
					if(imageSize_mm.Width>canvasSize_mm.Width || imageSize_mm.Height>canvasSize_mm.Height) {
						needsReset=true;
					}
				}
				else {
					if(imageSize_mm.Width>canvasSize_mm.Width*1.2f || imageSize_mm.Height>canvasSize_mm.Height*1.2f) {
						needsReset=true;
					}
				}
				if(needsReset) {
					this.ResizeImageScaleToFit();
				}
			}
		}
		/// <summary>
		/// Both counts return to 1 inside one undo group.
		/// </summary>
		public void ResetImageRepeatCount() {
			this.UndoManager.GroupAndRegister(this.getActionName(UndoAction.resettingImageRepeatCount),()=>{
				this.ImageRepeatXCount=1;
				this.ImageRepeatYCount=1;
			});
		}
		/// <summary>
		/// Restores both split switches to on and the margins to 70 mm and 150 mm, the same
		/// defaults used when a saved file lacks these fields.
		/// </summary>
		public void ResetHorizontalImageSplit() {
			this.UndoManager.GroupAndRegister(this.getActionName(UndoAction.resettingHorizontalImageSplit),()=>{
				this.UsesMinimumSeparatedXMargin=true;
				this.UsesMaximumBlackXLength=true;
				this.MinimumSeparatedXMargin_mm=70;
				this.MaximumBlackXLength_mm=150;
			});
		}

		/// <summary>
		/// Reports, per side, how far the tiled image area sticks out of the canvas, whose rect
		/// starts at 0,0. Example: canvas 100 mm wide, image area X = −3 and width 110 gives Left 3
		/// and Right −(100 − 107) = 7.
		/// </summary>
		public Thickness ImageOverflownAmount_mm {
			get {
				if(this.Canvas is null) return new Thickness();
				var canvasRect=new Rect(this.Canvas.Size_mm);
				var allImageRect=this.AllImageArea_mm;
				var overflow=new Thickness{
					Top=canvasRect.Top-allImageRect.Top,
					Bottom=-(canvasRect.Bottom-allImageRect.Bottom),
					Left=canvasRect.Left-allImageRect.Left,
					Right=-(canvasRect.Right-allImageRect.Right)
				};
				// Values under 0.5 mm, including negatives (the image is inside on that side),
				// become 0, so tiny rounding overlaps are not reported.
				if(overflow.Top<0.5) overflow.Top=0;
				if(overflow.Bottom<0.5) overflow.Bottom=0;
				if(overflow.Left<0.5) overflow.Left=0;
				if(overflow.Right<0.5) overflow.Right=0;
				return overflow;
			}
		}
		/// <summary>
		/// Keys whose changes are treated as changing ImageOverflownAmount_mm, following the
		/// KeysForValuesAffecting naming used throughout this class.
		/// </summary>
		protected string[] KeysForValuesAffectingImageOverflownAmount_mm=>new[] {"Canvas","AllImageArea_mm"};
		/// <summary>
		/// Joins the nonzero sides in the order left, top, right, bottom with four spaces, e.g. "⇤
		/// 3    ⇥ 7 mm"; returns null when nothing overflows.
		/// </summary>
		public string ImageOverflownAmountDescription {
			get {
				var overflow=this.ImageOverflownAmount_mm;
				var descriptions=new List<string>(4);
				if(overflow.Left>0) {
					descriptions.Add(string.Format("⇤ {0:0.#}",overflow.Left));
				}
				if(overflow.Top>0) {
					descriptions.Add(string.Format("⤒ {0:0.#}",overflow.Top));
				}
				if(overflow.Right>0) {
					descriptions.Add(string.Format("⇥ {0:0.#}",overflow.Right));
				}
				if(overflow.Bottom>0) {
					descriptions.Add(string.Format("⤓ {0:0.#}",overflow.Bottom));
				}
				if(descriptions.Count>0) {
					return string.Join("    ",descriptions)+" mm";
				}
				return null;
			}
		}
		protected string[] KeysForValuesAffectingImageOverflownAmountDescription=>new[] {nameof(ImageOverflownAmount_mm)};

		/// <summary>
		/// The size as seen after rotation: odd orientations swap width and height both when
		/// reading and when writing, so callers can work in screen axes.
		/// </summary>
		public Size ImageSizeForDisplay_px {
			get {
				if((this.ImageOrientation%2)==0) {
					return this.ImageSize_px;
				}
				return new Size(this.ImageSize_px.Height,this.ImageSize_px.Width);
			}
			set {
				if((this.ImageOrientation%2)==0) {
					this.ImageSize_px=value;
				}
				else {
					this.ImageSize_px=new Size(value.Height,value.Width);
				}
			}
		}
		/// <summary>
		/// Converts the displayed pixel size to millimetres with rounding through the device dpi;
		/// with no device it is Size.Empty.
		/// </summary>
		public Size ImageSizeForDisplay_mm {
			get {
				if(this.DeviceDescriptor is null) {
					return Size.Empty;
				}
				var imageSizeForDisplay_px=this.ImageSizeForDisplay_px;
				return this.DeviceDescriptor.Dpi.ImagePxToMm(imageSizeForDisplay_px,round: true);
			}
		}
		/// <summary>
		/// Dependency keys: orientation decides the axis swap, and the device supplies the dpi for
		/// the mm variant.
		/// </summary>
		protected string[] KeysForValuesAffectingImageSizeForDisplay_px=>new List<string> {
			nameof(ImageOrientation),
			nameof(ImageSize_px),
			"DeviceDescriptor",
		}.ToArray();
		protected string[] KeysForValuesAffectingImageSizeForDisplay_mm=>new List<string> {
			nameof(ImageSizeForDisplay_px),
			"DeviceDescriptor",
		}.ToArray();

		/// <summary>
		/// The bounding rect of all tiles in canvas millimetres. Width is tile × count + margin ×
		/// (count − 1): three 40 mm tiles with 5 mm gaps give 130 mm. With no canvas it is an empty
		/// rect at 0,0.
		/// </summary>
		public Rect AllImageArea_mm {
			get {
				if(this.Canvas is null) return new Rect();
				var canvasSize=this.Canvas.Size_mm;
				var imageSize=this.ImageSizeForDisplay_mm;
				var rect=new Rect{
					Width=imageSize.Width*this.ImageRepeatXCount+this.ImageRepeatXMargin_mm*(this.ImageRepeatXCount-1),
					Height=imageSize.Height*this.ImageRepeatYCount+this.ImageRepeatYMargin_mm*(this.ImageRepeatYCount-1),
				};
				// On a 200 mm canvas a 130 mm area is placed at 35 + offset.X for Middle, and at
				// 70 − offset.X for Right, so for Right a positive X moves the area left, away
				// from that edge.
				switch(this.ImageOffsetBase.HorizontalPosition) {
					case global::Print.OffsetBaseHorizontalPosition.Left:{
						rect.X=this.ImageOffset_mm.X;
					}break;
					case global::Print.OffsetBaseHorizontalPosition.Right:{
						rect.X=canvasSize.Width-rect.Width-this.ImageOffset_mm.X;
					}break;
					case global::Print.OffsetBaseHorizontalPosition.Middle:{
						rect.X=(canvasSize.Width-rect.Width)*0.5f+this.ImageOffset_mm.X;
					}break;
				}
				// For Middle and Bottom the Y offset is subtracted, so a positive Y moves the area
				// upward; only Top adds it.
				switch(this.ImageOffsetBase.VerticalPosition) {
					case global::Print.OffsetBaseVerticalPosition.Top:{
						rect.Y=this.ImageOffset_mm.Y;
					}break;
					case global::Print.OffsetBaseVerticalPosition.Middle:{
						rect.Y=(canvasSize.Height-rect.Height)*0.5f-this.ImageOffset_mm.Y;
					}break;
					case global::Print.OffsetBaseVerticalPosition.Bottom:{
						rect.Y=canvasSize.Height-rect.Height-this.ImageOffset_mm.Y;
					}break;
				}
				return rect;
			}
		}
		protected string[] KeysForValuesAffectingAllImageArea_mm=>new List<string> {
			"DeviceDescriptor",
			nameof(ImageOffset_mm),
			nameof(ImageSizeForDisplay_mm),
			nameof(ImageOffsetBase),
			nameof(ImageRepeatXCount),
			nameof(ImageRepeatYCount),
			nameof(ImageRepeatXMargin_mm),
			nameof(ImageRepeatYMargin_mm),
		}.ToArray();

		/// <summary>
		/// Empty without an image. When an image is present it dereferences DeviceDescriptor, so a
		/// device must be set.
		/// </summary>
		public string OriginalImageSizeInfoText=>this.OriginalImage?.GetSizeInfoText(this.DeviceDescriptor.Dpi)??"";

		protected string[] KeysForValuesAffectingOriginalImageSizeInfoText=>new[]{"OriginalImage","DeviceDescriptor","Canvas"};

		/// <summary>
		/// Exposes the base document's undo manager through the print interface.
		/// </summary>
		Essential.UndoManager Print.IPrintDocument.UndoManager=>this.UndoManager;

		/// <summary>
		/// Titles the document after the image file name without extension; clipboard images, no
		/// image, or a path yielding no name give the localized untitled text.
		/// </summary>
		protected override string PreferredTitle {
			get {
				{
					string fileName=(this.OriginalImage is not null)?System.IO.Path.GetFileNameWithoutExtension(this.OriginalImage.FilePath):null;
					if(fileName is null||fileName=="") {
						return LocalizableTable.Interface["Document.Untitled"];
					}
					return fileName;
				}
			}
		}
		protected string[] KeysForValuesAffectingPreferredTitle=>new[]{nameof(OriginalImage)};

		/// <summary>
		/// Static list of every key whose change is treated as affecting the split print sequences:
		/// image, device, canvas and all layout options.
		/// </summary>
		public static string[] KeyPathsForValuesAffectingSequences=>new[]{
			nameof(OriginalImage),
			nameof(DeviceDescriptor),
			nameof(Canvas),
			nameof(ImageBitmapConvertionThreshold),
			nameof(ImageBitmapExpansionLevel),
			nameof(ImageOffset_mm),
			nameof(ImageSize_px),
			nameof(ImageOrientation),
			nameof(ImageOffsetBase),
			nameof(FlipsImageHorizontal),
			nameof(ImageRepeatXCount),
			nameof(ImageRepeatYCount),
			nameof(ImageRepeatXMargin_mm),
			nameof(ImageRepeatYMargin_mm),
			nameof(MinimumSeparatedXMargin_mm),
			nameof(MaximumBlackXLength_mm),
			nameof(UsesMinimumSeparatedXMargin),
			nameof(UsesMaximumBlackXLength),
			nameof(AdditionalWhitespaceLength_start_mm),
			nameof(AdditionalWhitespaceLength_end_mm),
		};

		/// <summary>
		/// Looks up the localized undo label by enum name, e.g. movingImage reads the key
		/// "PrintDocument_UndoActionName_movingImage".
		/// </summary>
		public string getActionName(UndoAction undoAction) {
			return LocalizableTable.Main["PrintDocument_UndoActionName_"+undoAction.ToString()];
		}

		/// <summary>
		/// Registers undo for the nested path "CurrentDeviceSetting.&lt;key&gt;" before the value
		/// changes; it is called both from SetCurrentDeviceSettingValue and from the key-path hook
		/// at the end of the class.
		/// </summary>
		public void WillSetCurrentDeviceSettingValue(object value,string key) {
			if(this.CurrentDeviceSetting is not null) {
				this.CurrentDeviceSetting.GetValue(key);
				var fullkey=$"CurrentDeviceSetting.{key}";
				this.UndoManager.RegisterSingleUndoOperation(this.getActionName(UndoAction.changingDeviceSetting),this,fullkey,isHeavy:false);
			}
		}

		/// <summary>
		/// Ignored when there is no current device setting. Otherwise it registers undo, stores the
		/// value, and remembers it per model when the user made the change.
		/// </summary>
		public void SetCurrentDeviceSettingValue(object value,string key) {
			if(this.CurrentDeviceSetting is not null) {
				this.WillSetCurrentDeviceSettingValue(value,key);
				if(value is double doubleValue) {
					// Finds the device parameter with the same identifier; with a device present
					// but no parameter matching the key, First throws.
					var param=this.DeviceDescriptor?.ParameterProperties.First((param)=>param.Identifier==key);
					if(param is Print.DeviceSettingParameter.NumberParameter numberParam) {
						// Number parameters clamp the value, and the clamped value also replaces
						// value, so the remembered last value matches what was stored.
						doubleValue=numberParam.ConstrainValue(doubleValue);
						value=doubleValue;
					}
					this.CurrentDeviceSetting.SetValue(key,doubleValue);
				}
				else {
					this.CurrentDeviceSetting.SetValue(key,value);
				}
				// Changes made by undo, redo or loading are not written to the saved per-model
				// defaults.
				if(this.CurrentOperationIsPerformedByUser) {
					if(this.DeviceDescriptor?.ModelName is string modelName) {
						global::Print.SavedDeviceSettingsManager.SetLastDeviceSettingValue(value,key,modelName);
					}
				}
			}
		}

		/// <summary>
		/// The private setter marks the undo step as heavy only when an image is being stored. It
		/// then forces a collection right after dropping the old image reference and rebuilds the
		/// preview. ReadFromPath calls it directly, so geometry defaults from _loadOriginalImage
		/// are not applied there.
		/// </summary>
		public Print.OriginalImage OriginalImage {
			private set {
				if(this._originalImage==value) return;
				this.UndoManager.RegisterSingleUndoOperation(this.getActionName(UndoAction.changingImage),this,nameof(OriginalImage),isHeavy:value is not null);
				this._originalImage=value;
				this.CurrentPropertyDidChange(nameof(OriginalImage));
				GC.Collect();
				this.UpdatePrintedImage();
			}
			get {
				return this._originalImage;
			}
		}
		/// <summary>
		/// Threshold used for black-and-white conversion in UpdatePrintedImage; a change rebuilds
		/// the preview.
		/// </summary>
		public double ImageBitmapConvertionThreshold {
			set {
				if(this.OriginalImageDrawingOptions.ImageBitmapConvertionThreshold == value) return;
				this.UndoManager.RegisterSingleUndoOperation(this.getActionName(UndoAction.changingBitmapConversionThreshold),this,nameof(ImageBitmapConvertionThreshold),isHeavy:false);
				this.OriginalImageDrawingOptions.ImageBitmapConvertionThreshold = value;
				this.CurrentPropertyDidChange(nameof(ImageBitmapConvertionThreshold));
				this.UpdatePrintedImage();
			}
			get {
				return this.OriginalImageDrawingOptions.ImageBitmapConvertionThreshold;
			}
		}
		public int ImageBitmapExpansionLevel {
			set {
				if(this.OriginalImageDrawingOptions.ImageBitmapExpansionLevel==value) return;
				this.UndoManager.RegisterSingleUndoOperation(this.getActionName(UndoAction.changingBitmapExpansionLevel),this,nameof(ImageBitmapExpansionLevel),isHeavy:false);
				this.OriginalImageDrawingOptions.ImageBitmapExpansionLevel=value;
				this.CurrentPropertyDidChange(nameof(ImageBitmapExpansionLevel));
				this.UpdatePrintedImage();
			}
			get {
				return this.OriginalImageDrawingOptions.ImageBitmapExpansionLevel;
			}
		}

		/// <summary>
		/// Changes the printer model inside one undo group, then reconciles the dependent settings
		/// and rebuilds the preview once the group ends, because the device's color ability decides
		/// the preview mode.
		/// </summary>
		public Print.DeviceDescriptor DeviceDescriptor {
			set {
				if(this.MutablePrintTask.DeviceDescriptor==value) return;
				this.UndoManager.GroupAndRegister(this.getActionName(UndoAction.changingPrinterModel),()=>{
					this.UndoManager.RegisterUndoOperation(this,nameof(DeviceDescriptor),isHeavy:false);
					this.MutablePrintTask.DeviceDescriptor=value;
					this.CurrentPropertyDidChange(nameof(DeviceDescriptor));
					var newDescriptor=this.MutablePrintTask.DeviceDescriptor;
					if(newDescriptor is not null) {
						var modelName=newDescriptor.ModelName;
						// Each model switch loads that model's last or default setting, replacing
						// the current one.
						this.CurrentDeviceSetting=global::Print.SavedDeviceSettingsManager.LastOrDefaultDeviceSetting(modelName);
						// During undo or redo, canvas, transport and offset are restored by their
						// own recorded steps, so the defaults are only applied to fresh changes.
						if(!this.UndoManager.IsUndoing && !this.UndoManager.IsRedoing) {
							var allowedCanvases=newDescriptor.Canvases;
							var oldCanvas=this.Canvas;
							// A canvas the new model also offers is kept; otherwise the choice is
							// the saved last canvas, then a canvas with the old canvas's exact
							// size, then whatever LastOrDefaultCanvas returned.
							if(oldCanvas is null||!allowedCanvases.Contains(oldCanvas)) {
								Print.IPrintCanvas newCanvas=null;
								var (lastCanvas,lastCanvasExists)=global::Print.SavedDeviceSettingsManager.LastOrDefaultCanvas(newDescriptor);
								if(lastCanvasExists) {
									newCanvas=lastCanvas;
								}
								if(newCanvas is null && oldCanvas is not null) {
									var oldCanvasSize=oldCanvas.Size_mm;
									newCanvas=allowedCanvases.FirstOrDefault((canvas)=>canvas.Size_mm==oldCanvasSize);
								}
								newCanvas=newCanvas??lastCanvas;
								this.Canvas=newCanvas;
							}
							// Transport type and offset base come from the model's saved or
							// default values, and the offset resets to 0,0 so the image is not
							// left where the old canvas put it.
							this.TransportType=global::Print.SavedDeviceSettingsManager.LastOrDefaultTransportType(newDescriptor).TransportType;
							this.ImageOffsetBase=global::Print.SavedDeviceSettingsManager.LastOrDefaultImageOffsetBase(newDescriptor).OffsetBase;
							this.ImageOffset_mm=new Point(0,0);
						}
					}
					// Only user changes are saved as the start-up model used by the constructor.
					if(this.CurrentOperationIsPerformedByUser) {
						if(this.MutablePrintTask.DeviceDescriptor?.ModelName is string lastModelName) {
							Settings.Default.lastModelName=lastModelName;
							Settings.Default.Save();
						}
					}
				});
				this.UpdatePrintedImage();
			}
			get {
				return this.MutablePrintTask.DeviceDescriptor;
			}
		}
		/// <summary>
		/// Stored in MutablePrintTask; DeviceDescriptor may set it as part of a model change.
		/// </summary>
		public Print.IPrintCanvas Canvas {
			set {
				if(this.MutablePrintTask.Canvas==value) return;
				this.UndoManager.RegisterSingleUndoOperation(this.getActionName(UndoAction.changingCanvas),this,nameof(Canvas),isHeavy:false);
				this.MutablePrintTask.Canvas=value;
				this.CurrentPropertyDidChange(nameof(Canvas));
			}
			get {
				return this.MutablePrintTask.Canvas;
			}
		}
		public Print.TransportType TransportType {
			set {
				if(this.MutablePrintTask.TransportType==value) return;
				this.UndoManager.RegisterSingleUndoOperation(this.getActionName(UndoAction.changingTransportType),this,nameof(TransportType),isHeavy:false);
				this.MutablePrintTask.TransportType=value;
				this.CurrentPropertyDidChange(nameof(TransportType));
			}
			get {
				return this.MutablePrintTask.TransportType;
			}
		}
		
		/// <summary>
		/// Offset in millimetres, read relative to ImageOffsetBase; see AllImageArea_mm for how
		/// each base applies the sign.
		/// </summary>
		public Point ImageOffset_mm {
			set {
				if(this.OriginalImageDrawingOptions.ImageOffset_mm==value) return;
				this.UndoManager.RegisterSingleUndoOperation(this.getActionName(UndoAction.movingImage),this,nameof(ImageOffset_mm),isHeavy:false);
				this.OriginalImageDrawingOptions.ImageOffset_mm=value;
				this.CurrentPropertyDidChange(nameof(ImageOffset_mm));
			}
			get {
				return this.OriginalImageDrawingOptions.ImageOffset_mm;
			}
		}
		/// <summary>
		/// Rounds both sides to whole pixels before comparing, so 100.4 × 50 equals a stored 100 ×
		/// 50 and registers nothing.
		/// </summary>
		public Size ImageSize_px {
			set {
				value=new Size(Math.Round(value.Width),Math.Round(value.Height));
				if(this.OriginalImageDrawingOptions.ImageSize_px==value) return;
				this.UndoManager.RegisterSingleUndoOperation(this.getActionName(UndoAction.resizingImage),this,nameof(ImageSize_px),isHeavy:false);
				this.OriginalImageDrawingOptions.ImageSize_px=value;
				this.CurrentPropertyDidChange(nameof(ImageSize_px));
			}
			get {
				return this.OriginalImageDrawingOptions.ImageSize_px;
			}
		}
		/// <summary>
		/// A base the current device does not allow, or any base while no device is set, is dropped
		/// silently.
		/// </summary>
		public Print.OffsetBase ImageOffsetBase {
			set {
				if(this.OriginalImageDrawingOptions.ImageOffsetBase==value) return;
				if(this.DeviceDescriptor?.AllowedOffsetBases.Contains(value)??false) {
					this.UndoManager.RegisterSingleUndoOperation(this.getActionName(UndoAction.changingOffsetBase),this,nameof(ImageOffsetBase),isHeavy:false);
					this.OriginalImageDrawingOptions.ImageOffsetBase=value;
					this.CurrentPropertyDidChange(nameof(ImageOffsetBase));
				}
			}
			get {
				return this.OriginalImageDrawingOptions.ImageOffsetBase;
			}
		}
		/// <summary>
		/// Normalized to 0–3: 5 becomes 1, and −1 gives −1 in C#, which +4 turns into 3.
		/// </summary>
		public int ImageOrientation {
			set {
				value=value%4;
				if(value<0) value+=4;
				if(this.OriginalImageDrawingOptions.ImageOrientation==value) return;
				this.UndoManager.RegisterSingleUndoOperation(this.getActionName(UndoAction.rotatingImage),this,nameof(ImageOrientation),isHeavy:false);
				this.OriginalImageDrawingOptions.ImageOrientation=value;
				// The preview is rebuilt before the change is announced, so observers already see
				// the rotated preview.
				this.UpdatePrintedImage();
				this.CurrentPropertyDidChange(nameof(ImageOrientation));
			}
			get {
				return this.OriginalImageDrawingOptions.ImageOrientation;
			}
		}
		public bool FlipsImageHorizontal {
			set {
				if(this.OriginalImageDrawingOptions.FlipsImageHorizontal==value) return;
				this.UndoManager.RegisterSingleUndoOperation(this.getActionName(UndoAction.flippingImage),this,nameof(FlipsImageHorizontal),isHeavy:false);
				this.OriginalImageDrawingOptions.FlipsImageHorizontal=value;
				this.UpdatePrintedImage();
				this.CurrentPropertyDidChange(nameof(FlipsImageHorizontal));
			}
			get {
				return this.OriginalImageDrawingOptions.FlipsImageHorizontal;
			}
		}

		private Print.DeviceSetting _currentDeviceSetting;
		/// <summary>
		/// Replaced as a whole on every model switch and when loading; changes to single values
		/// inside it go through SetCurrentDeviceSettingValue.
		/// </summary>
		public Print.DeviceSetting CurrentDeviceSetting {
			get {
				return this._currentDeviceSetting;
			}
			set {
				if(this._currentDeviceSetting==value) return;
				this.UndoManager.RegisterSingleUndoOperation(this.getActionName(UndoAction.changingDeviceSetting),this,nameof(CurrentDeviceSetting),isHeavy:false);
				this._currentDeviceSetting=value;
				this.CurrentPropertyDidChange(nameof(CurrentDeviceSetting));
			}
		}

		/// <summary>
		/// Clamped to 1–IMAGE_REPEAT_COUNT_MAX, so 0 becomes 1 and 80 becomes 50; the Y count
		/// follows the same rule.
		/// </summary>
		public int ImageRepeatXCount {
			get {
				return this.OriginalImageDrawingOptions.ImageRepeatXCount;
			}
			set {
				{
					if(value<1) {
						value=1;
					}
					else if(value>this.IMAGE_REPEAT_COUNT_MAX) {
						value=this.IMAGE_REPEAT_COUNT_MAX;
					}
				}
				if(this.OriginalImageDrawingOptions.ImageRepeatXCount==value) return;
				this.UndoManager.RegisterSingleUndoOperation(this.getActionName(UndoAction.changingImageRepeatXCount),this,nameof(ImageRepeatXCount),isHeavy:false);
				this.OriginalImageDrawingOptions.ImageRepeatXCount=value;
				this.CurrentPropertyDidChange(nameof(ImageRepeatXCount));
			}
		}
		public int ImageRepeatYCount {
			get {
				return this.OriginalImageDrawingOptions.ImageRepeatYCount;
			}
			set {
				{
					if(value<1) {
						value=1;
					}
					else if(value>this.IMAGE_REPEAT_COUNT_MAX) {
						value=this.IMAGE_REPEAT_COUNT_MAX;
					}
				}
				if(this.OriginalImageDrawingOptions.ImageRepeatYCount==value) return;
				this.UndoManager.RegisterSingleUndoOperation(this.getActionName(UndoAction.changingImageRepeatYCount),this,nameof(ImageRepeatYCount),isHeavy:false);
				this.OriginalImageDrawingOptions.ImageRepeatYCount=value;
				this.CurrentPropertyDidChange(nameof(ImageRepeatYCount));
			}
		}
		/// <summary>
		/// Negative gaps become 0; the Y margin follows the same rule.
		/// </summary>
		public double ImageRepeatXMargin_mm {
			get {
				return this.OriginalImageDrawingOptions.ImageRepeatXMargin_mm;
			}
			set {
				if(value<0) {
					value=0;
				}
				if(this.OriginalImageDrawingOptions.ImageRepeatXMargin_mm==value) return;
				this.UndoManager.RegisterSingleUndoOperation(this.getActionName(UndoAction.changingImageRepeatXMargin),this,nameof(ImageRepeatXMargin_mm),isHeavy:false);
				this.OriginalImageDrawingOptions.ImageRepeatXMargin_mm=value;
				this.CurrentPropertyDidChange(nameof(ImageRepeatXMargin_mm));
			}
		}
		public double ImageRepeatYMargin_mm {
			get {
				return this.OriginalImageDrawingOptions.ImageRepeatYMargin_mm;
			}
			set {
				if(value<0) {
					value=0;
				}
				if(this.OriginalImageDrawingOptions.ImageRepeatYMargin_mm==value) return;
				this.UndoManager.RegisterSingleUndoOperation(this.getActionName(UndoAction.changingImageRepeatYMargin),this,nameof(ImageRepeatYMargin_mm),isHeavy:false);
				this.OriginalImageDrawingOptions.ImageRepeatYMargin_mm=value;
				this.CurrentPropertyDidChange(nameof(ImageRepeatYMargin_mm));
			}
		}

		/// <summary>
		/// Clamped to 5–600 mm.
		/// </summary>
		public double MinimumSeparatedXMargin_mm {
			get {
				return this.OriginalImageDrawingOptions.MinimumSeparatedXMargin_mm;
			}
			set {
				{
					if(value<5) {
						value=5;
					}
					else if(value>600) {
						value=600;
					}
				}
				if(this.OriginalImageDrawingOptions.MinimumSeparatedXMargin_mm==value) return;
				this.UndoManager.RegisterSingleUndoOperation(this.getActionName(UndoAction.changingMinimumSeparatedXMargin),this,nameof(MinimumSeparatedXMargin_mm),isHeavy:false);
				this.OriginalImageDrawingOptions.MinimumSeparatedXMargin_mm=value;
				this.CurrentPropertyDidChange(nameof(MinimumSeparatedXMargin_mm));
			}
		}
		/// <summary>
		/// Clamped to 30–600 mm.
		/// </summary>
		public double MaximumBlackXLength_mm {
			get {
				return this.OriginalImageDrawingOptions.MaximumBlackXLength_mm;
			}
			set {
				{
					if(value<30) {
						value=30;
					}
					else if(value>600) {
						value=600;
					}
				}
				if(this.OriginalImageDrawingOptions.MaximumBlackXLength_mm==value) return;
				this.UndoManager.RegisterSingleUndoOperation(this.getActionName(UndoAction.changingMaximumBlackXLength),this,nameof(MaximumBlackXLength_mm),isHeavy:false);
				this.OriginalImageDrawingOptions.MaximumBlackXLength_mm=value;
				this.CurrentPropertyDidChange(nameof(MaximumBlackXLength_mm));
			}
		}
		public bool UsesMinimumSeparatedXMargin {
			get {
				return this.OriginalImageDrawingOptions.UsesMinimumSeparatedXMargin;
			}
			set {
				if(this.OriginalImageDrawingOptions.UsesMinimumSeparatedXMargin==value) return;
				this.UndoManager.RegisterSingleUndoOperation(this.getActionName(UndoAction.changingUsesMinimumSeparatedXMargin),this,nameof(UsesMinimumSeparatedXMargin),isHeavy:false);
				this.OriginalImageDrawingOptions.UsesMinimumSeparatedXMargin=value;
				this.CurrentPropertyDidChange(nameof(UsesMinimumSeparatedXMargin));
			}
		}
		public bool UsesMaximumBlackXLength {
			get {
				return this.OriginalImageDrawingOptions.UsesMaximumBlackXLength;
			}
			set {
				if(this.OriginalImageDrawingOptions.UsesMaximumBlackXLength==value) return;
				this.UndoManager.RegisterSingleUndoOperation(this.getActionName(UndoAction.changingUsesMaximumBlackXLength),this,nameof(UsesMaximumBlackXLength),isHeavy:false);
				this.OriginalImageDrawingOptions.UsesMaximumBlackXLength=value;
				this.CurrentPropertyDidChange(nameof(UsesMaximumBlackXLength));
			}
		}

		/// <summary>
		/// Clamped to 0–100 mm; the end length below shares both the range and the undo label.
		/// </summary>
		public double AdditionalWhitespaceLength_start_mm {
			get {
				return this.OriginalImageDrawingOptions.AdditionalWhitespaceLength_start_mm;
			}
			set {
				if(value<0) {
					value=0;
				}
				else if(value>100) {
					value=100;
				}
				if(this.OriginalImageDrawingOptions.AdditionalWhitespaceLength_start_mm==value) return;
				this.UndoManager.RegisterSingleUndoOperation(this.getActionName(UndoAction.changingAdditionalWhitespaceLength),this,nameof(AdditionalWhitespaceLength_start_mm),isHeavy:false);
				this.OriginalImageDrawingOptions.AdditionalWhitespaceLength_start_mm=value;
				this.CurrentPropertyDidChange(nameof(AdditionalWhitespaceLength_start_mm));
			}
		}
		public double AdditionalWhitespaceLength_end_mm {
			get {
				return this.OriginalImageDrawingOptions.AdditionalWhitespaceLength_end_mm;
			}
			set {
				if(value<0) {
					value=0;
				}
				else if(value>100) {
					value=100;
				}
				if(this.OriginalImageDrawingOptions.AdditionalWhitespaceLength_end_mm==value) return;
				this.UndoManager.RegisterSingleUndoOperation(this.getActionName(UndoAction.changingAdditionalWhitespaceLength),this,nameof(AdditionalWhitespaceLength_end_mm),isHeavy:false);
				this.OriginalImageDrawingOptions.AdditionalWhitespaceLength_end_mm=value;
				this.CurrentPropertyDidChange(nameof(AdditionalWhitespaceLength_end_mm));
			}
		}
		/// <summary>
		/// Uses the device-setting undo label. The comparison is the struct's tuple equality, so
		/// switching between diameter and circumference form counts as a change.
		/// </summary>
		public TCylinder Cylinder {
			set {
				if(this._cylinder==value) return;
				this.UndoManager.RegisterSingleUndoOperation(this.getActionName(UndoAction.changingDeviceSetting),this,nameof(Cylinder),isHeavy:false);
				this._cylinder=value;
				this.CurrentPropertyDidChange(nameof(Cylinder));
			}
			get {
				return this._cylinder;
			}
		}


		/*
		* Public Methods
		*/
		public async Task LoadImageFromFile(System.Uri fileUri) => await this.LoadImageFromFile(fileUri.LocalPath,System.IO.FileAccess.Read);
		/// <summary>
		/// The stream is closed after the image is built, since the image is created with
		/// disposeStream false; errors, such as a missing file, surface through the error path,
		/// which also deletes the image.
		/// </summary>
		public async Task LoadImageFromFile(string filePath,System.IO.FileAccess fileAccess=System.IO.FileAccess.Read) {
			await _LoadImageAndDisplayError(async ()=>{
				using (var fileStream=new System.IO.FileStream(filePath,System.IO.FileMode.Open,fileAccess)) {
					return new Print.OriginalImage(fileStream,filePath,disposeStream:false);
				}
			});
		}
		/// <summary>
		/// Does nothing when the clipboard holds no image.
		/// </summary>
		public async Task LoadImageFromClipboard() {
			await this.TryAndPresentError(async ()=>{
				if(System.Windows.Clipboard.ContainsImage()) {
					var bitmapSource=System.Windows.Clipboard.GetImage();
					await this.LoadImageFromBitmapSource(bitmapSource);
				}
			});
		}
		public async Task LoadImageFromBitmapSource(BitmapSource bitmapSource) {
			await _LoadImageAndDisplayError(async ()=>(new Print.OriginalImage(bitmapSource)));
		}
		/// <summary>
		/// Any failure while building or loading the image deletes the current image before the
		/// error is presented, so the document is never left half-loaded.
		/// </summary>
		private async Task _LoadImageAndDisplayError(Func<Task<Print.OriginalImage>> originalImageHandler) {
			await this.TryAndPresentError(
				operation: async ()=>{
					var image=await originalImageHandler();
					this._loadOriginalImage(image);
				},
				errorWillPresent: (exception)=>{
					this.DeleteImage();
					return exception;
				}
			);
		}
		/// <summary>
		/// Replaces the image inside one undo group labelled add, change or delete, resetting
		/// conversion options and, when needed, geometry.
		/// </summary>
		private void _loadOriginalImage(Print.OriginalImage newImage) {
			var oldImage=this.OriginalImage;
			// Missing data counts as empty, so deleting when there is no image, or reloading
			// identical bytes, returns without an undo step.
			if((oldImage?.Data??new byte[0]).SequenceEqual(newImage?.Data??new byte[0])) {
				return;
			}
			if(this.OriginalImage!=newImage) {
				UndoAction undoAction;
				if(newImage is not null && oldImage is not null) {
					undoAction=UndoAction.changingImage;
				}
				else if(newImage is not null && oldImage is null) {
					undoAction=UndoAction.addingImage;
				}
				else if(newImage is null && oldImage is not null) {
					undoAction=UndoAction.deletingImage;
				}
				else {
					undoAction=UndoAction.changingImage;
				}
				this.UndoManager.GroupAndRegister(this.getActionName(undoAction),()=>{
					// Geometry is kept only when old and new images are both vector or both raster
					// and share a millimetre size or, failing that, a pixel size; a first image or
					// a deletion always resets it.
					var setsDefaultGeometry=true;
					if(newImage is null || oldImage is null) {
						setsDefaultGeometry=true;
					}
					else if(oldImage.IsVectorImage==newImage.IsVectorImage) {
						if(oldImage.Size_mm is not null && oldImage.Size_mm==newImage.Size_mm) {
							setsDefaultGeometry=false;
						}
						else if(oldImage.Size_px is not null && oldImage.Size_px==newImage.Size_px) {
							setsDefaultGeometry=false;
						}
						else {
							setsDefaultGeometry=true;
						}
					}
					else {
						setsDefaultGeometry=true;
					}
					this.OriginalImage=newImage;
					this.PropertyDidChangeForKey(nameof(OriginalImage));
					GC.Collect();
					// Threshold and expansion are reset for every new image, even when geometry is
					// kept.
					this.ImageBitmapConvertionThreshold=0.5;
					this.ImageBitmapExpansionLevel=0;
					// After a delete, orientation, flip, offset and size return to zero, and the
					// rest of the setup is skipped.
					if(this.OriginalImage is null) {
						this.ImageOrientation=0;
						this.FlipsImageHorizontal=false;
						this.ImageOffset_mm=new Point(0,0);
						this.ImageSize_px=new Size(0,0);
						return;
					}
					if(setsDefaultGeometry) {
						this.ImageOrientation=0;
						this.FlipsImageHorizontal=false;
						// Vector images keep their offset; raster images move back to 0,0 before
						// the actual-size-or-fit resize.
						if(!this.OriginalImage.IsVectorImage) {
							this.ImageOffset_mm=new Point(0,0);
						}
						this.ResizeImageScaleToFitOrActualSizeIfTooLarge();
					}
				});
			}
		}

		/// <summary>
		/// Only image changes are listed as affecting the unsaved-changes state here.
		/// </summary>
		protected string[] KeysForValuesAffectingHasUnsavedChanges=>new[]{nameof(OriginalImage)};

		/// <summary>
		/// Deletion goes through the same path as loading, so it is grouped and undoable.
		/// </summary>
		public void DeleteImage() {
			this._loadOriginalImage(null);
		}

		/// <summary>
		/// Takes the width as seen on screen and keeps the aspect ratio. For odd orientations the
		/// on-screen width is the stored height, so that axis gets the converted value. Nothing
		/// happens without a device or image.
		/// </summary>
		public void SetImageSizeWithWidthForDisplay_mm(double width_mm) {
			if(this.DeviceDescriptor is null) return;
			if(this.OriginalImage is null) return;
			var dpi=this.DeviceDescriptor.Dpi;
			Size newImageSize_px=new();
			if((this.ImageOrientation%2)==0) {
				newImageSize_px.Width=dpi.MmToImagePx(width_mm);
				newImageSize_px.Height=Math.Round(newImageSize_px.Width/this.OriginalImage.WidthPerHeight);
			}
			else {
				newImageSize_px.Height=dpi.MmToImagePx(width_mm);
				newImageSize_px.Width=Math.Round(newImageSize_px.Height*this.OriginalImage.WidthPerHeight);
			}
			this.ImageSize_px=newImageSize_px;
		}
		/// <summary>
		/// The mirror of the width method: the on-screen height drives the stored height, or the
		/// stored width when the orientation is odd.
		/// </summary>
		public void SetImageSizeWithHeightForDisplay_mm(double height_mm) {
			if(this.DeviceDescriptor is null) return;
			if(this.OriginalImage is null) return;
			var dpi=this.DeviceDescriptor.Dpi;
			Size newImageSize_px=new();
			if((this.ImageOrientation%2)==0) {
				newImageSize_px.Height=dpi.MmToImagePx(height_mm);
				newImageSize_px.Width=Math.Round(newImageSize_px.Height*this.OriginalImage.WidthPerHeight);
			}
			else {
				newImageSize_px.Width=dpi.MmToImagePx(height_mm);
				newImageSize_px.Height=Math.Round(newImageSize_px.Width/this.OriginalImage.WidthPerHeight);
			}
			this.ImageSize_px=newImageSize_px;
		}
		/// <summary>
		/// Finds the largest tile that keeps the image's ratio inside maxSize_px and sets it as the
		/// display size.
		/// </summary>
		public void SetImageSizeWithMaxSizeForDisplay_px(Size maxSize_px,bool includeRepeatedImages) {
			if(this.DeviceDescriptor is null) return;
			if(this.OriginalImage is null) return;
			var dpi=this.DeviceDescriptor.Dpi;
			var maxSize=new _PositiveSize();
			maxSize.Width=maxSize_px.Width;
			maxSize.Height=maxSize_px.Height;
			// Margins are taken out first, then the rest is shared: 1000 px wide, three tiles and
			// margins worth 100 px leave 900 px, so each tile may be 300 px. A non-positive rest
			// becomes 1 px before the division.
			if(includeRepeatedImages) {
				if(this.ImageRepeatXCount>1) {
					var xMargin=dpi.MmToImagePx(this.ImageRepeatXMargin_mm*(this.ImageRepeatXCount-1));
					maxSize.Width-=xMargin;
					if(maxSize.Width<=0) {
						maxSize.Width=1;
					}
					maxSize.Width=Math.Floor(maxSize.Width/this.ImageRepeatXCount);
				}
				if(this.ImageRepeatYCount>1) {
					var yMargin=dpi.MmToImagePx(this.ImageRepeatYMargin_mm*(this.ImageRepeatYCount-1));
					maxSize.Height-=yMargin;
					if(maxSize.Height<=0) {
						maxSize.Height=1;
					}
					maxSize.Height=Math.Floor(maxSize.Height/this.ImageRepeatYCount);
				}
			}
			// The 5 mm floor applies after the per-tile division, so small boxes raise each tile
			// to at least 5 × 5 mm even if the tiles then exceed the box.
			var sizeConstraint=dpi.MmToImagePx(new Size(5,5));  //min 5mm
			if(maxSize.Width<sizeConstraint.Width) {maxSize.Width=sizeConstraint.Width;}
			if(maxSize.Height<sizeConstraint.Height) {maxSize.Height=sizeConstraint.Height;}
			double imageWidthPerHeight=this.OriginalImage.WidthPerHeight;
			if((this.ImageOrientation%2)!=0) {imageWidthPerHeight=1/imageWidthPerHeight;}
			double maxWidthPerHeight=maxSize.Width/maxSize.Height;
			Size resizedImageSize_px=new();
			// The tighter axis wins. With a 2:1 image and a 300 × 400 box (ratio 0.75), width
			// limits the tile: 300 wide and 300 / 2 = 150 high.
			if(imageWidthPerHeight>maxWidthPerHeight) {
				resizedImageSize_px.Height=Math.Round(maxSize.Width/imageWidthPerHeight);
				resizedImageSize_px.Width=maxSize.Width;
			}
			else {
				resizedImageSize_px.Width=Math.Round(maxSize.Height*imageWidthPerHeight);
				resizedImageSize_px.Height=maxSize.Height;
			}
			this.ImageSizeForDisplay_px=resizedImageSize_px;
		}

		/// <summary>
		/// Builds a task from a clone of MutablePrintTask plus the current device-setting values
		/// (empty without a setting) and an image with its layout, or a null image when none is
		/// loaded.
		/// </summary>
		public Print.PrintTask NewTaskForPrint {
			get {
				Print.IPrintImageSource image=null;
				if(this._originalImage is not null) {
					image=new Print.IPrintImageSource.ImageWithLayout{
						OriginalImage=this._originalImage,
						DrawingOptions=this.OriginalImageDrawingOptions,
					};
				}
				var task=this.MutablePrintTask.Clone();
				task.DeviceSettingValues=this.CurrentDeviceSetting?.Values??new Dictionary<string,object>();
				task.PrintImageSource=image;
				return task;
			}
		}
		/// <summary>
		/// Null when no device or image is set. When the connection for the chosen transport cannot
		/// split images it returns an empty array.
		/// </summary>
		public async Task<Rect[]> GetSplittedSequenceAreas_mm(bool isRapidlyRepeated,Progress progress) {
			var device=this.DeviceDescriptor;
			var image=this.OriginalImage;
			if(device is null || image is null) return null;
			var transport=this.TransportType;
			var splitter=device.NewConnection(transport) as Print.IImageSplittable_px;
			if(splitter is not null) {
				var areas=await splitter.GetSplittedSequenceAreas_mm(this.NewTaskForPrint,progress,isRapidlyRepeated);
				return areas?.ToArray();
			}
			return new Rect[]{};
		}
		/// <summary>
		/// Builds one task and sends it debugMultipleCount times through a single connection. A
		/// cancel or error ends the loop, since each is rethrown into the error-presenting wrapper.
		/// </summary>
		public async Task Print(int debugMultipleCount=1) {
			var device=this.DeviceDescriptor;
			var connection=device.NewConnection(this.TransportType);
			Print.PrintTask task;
			{
				task=this.NewTaskForPrint;
			}
			int succeededCount=0;
			bool hasCancelled=false;
			await this.PerformOperationAndShowError(async (progress)=>{
				for(int i=0;i<debugMultipleCount;i+=1) {
					try {
						await connection.Print(
							task,
							progress,
							customProgressTitle: (debugMultipleCount>1)?$"Debug Multiple Print ({i+1}/{debugMultipleCount})":null
						);
						succeededCount+=1;
					}
					catch(OperationCanceledException) {
						hasCancelled=true;
						throw;
					}
					catch {
						throw;
					}
				}
			});
			// The device's completion alert is shown only when every attempt succeeded.
			if(succeededCount==debugMultipleCount) {
				if(global::Print.UI.DeviceDescriptorUIExtension.PrintCompletionAlert(device) is {} presAlert) {
					await this.PresentAlert(presAlert);
				}
			}
			// With several attempts the user gets a summary, e.g. "2 of 3 prints are succeeded but
			// error on the last print."; when none succeeded there is no summary, since the error
			// was already shown.
			if(debugMultipleCount>1) {
				string description=null;
				if(succeededCount==debugMultipleCount) {
					//ok all request are succeeded
					description=$"All prints are succeeded! ({debugMultipleCount} count)";
				}
				else if(succeededCount==0) {
					//all request failed (maybe due to cancel,or error)
					description=null;
				}
				else {
					description=$"{succeededCount} of {debugMultipleCount} prints are succeeded but {(hasCancelled?"cancelled":"error")} on the last print.";
				}
				if(description!=null) {
					var alert=new WpfAlert(description,"","","");
					alert.AlertType=Alert.Type.Information;
					await this.PresentAlert(alert);
				}
			}
		}

		/// <summary>
		/// Serializes the settings as UTF-8 JSON with null fields left out. It dereferences
		/// DeviceDescriptor for the model name, so a device must be set when saving.
		/// </summary>
		private byte[] SettingsJsonData {
			get {
				JsonElement? deviceSettingElm=null;
				// Only the part of the device setting meant for documents is written, with its own
				// null values dropped.
				if(this._currentDeviceSetting?.DictionaryForDocumentSaving is {} dictToSave) {
					deviceSettingElm=dictToSave.MakeJsonElement(new JsonSerializerOptions {
						IgnoreNullValues=true,
					});
				}
				string jsonString = JsonSerializer.Serialize(new SettingsSerialized_1_0{
					minimumApplicationVersion="1.0",
					imageOriginalFilePath=this.OriginalImage?.FilePath,
					imageBitmapConversionThreshold=this.ImageBitmapConvertionThreshold,
					imageOffset_mm=new SettingsSerialized_1_0.TOffset{
						X=this.ImageOffset_mm.X,
						Y=this.ImageOffset_mm.Y,
					},
					imageSize_px=new SettingsSerialized_1_0.TSize{
						Width=this.ImageSize_px.Width,
						Height=this.ImageSize_px.Height,
					},
					imageOrientation=this.ImageOrientation,
					flipsImageHorizontal=this.FlipsImageHorizontal,
					modelName=this.DeviceDescriptor.ModelName,
					imageOffsetBase=this.ImageOffsetBase.Identifier,
					imageRepeatXCount=this.ImageRepeatXCount,
					imageRepeatYCount=this.ImageRepeatYCount,
					imageRepeatXMargin_mm=this.ImageRepeatXMargin_mm,
					imageRepeatYMargin_mm=this.ImageRepeatYMargin_mm,
					usesMinimumSeparatedXMargin=this.UsesMinimumSeparatedXMargin,
					usesMaximumBlackXLength=this.UsesMaximumBlackXLength,
					minimumSeparatedXMargin_mm=this.MinimumSeparatedXMargin_mm,
					maximumBlackXLength_mm=this.MaximumBlackXLength_mm,
					imageBitmapExpansionLevel=this.ImageBitmapExpansionLevel,
					additionalWhitespaceLength_start_mm=this.AdditionalWhitespaceLength_start_mm,
					additionalWhitespaceLength_end_mm=this.AdditionalWhitespaceLength_end_mm,
					currentDeviceSetting=deviceSettingElm,
					canvasIdentifier=this.Canvas?.Identifier,
				},new JsonSerializerOptions{
					DefaultIgnoreCondition=System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
				});
				// UTF8Encoding with no arguments writes no byte-order mark, and GetBytes never
				// adds one.
				return new UTF8Encoding().GetBytes(jsonString);
			}
		}
		/// <summary>
		/// Applies a saved settings file to this document and returns the stored image path, which
		/// ReadFromPath uses to decide whether image bytes must be present.
		/// </summary>
		private string ReadSettingsJsonDataAndGetOriginalImageFilePath(byte[] jsonData) {
			string jsonString=new UTF8Encoding().GetString(jsonData);
			// Parsing into a plain JsonElement first lets the version check run before any field
			// is read into the typed settings or applied to the document.
			var jsonObject=JsonSerializer.Deserialize<JsonElement>(jsonString,new JsonSerializerOptions {
				DefaultIgnoreCondition=System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
			});
			string minimumAppVersion="";
			minimumAppVersion=jsonObject.TryGetProperty("minimumApplicationVersion",out var minimumApplicationVersion)?minimumApplicationVersion.GetString():null;
			if(!string.IsNullOrEmpty(minimumAppVersion)) {
				var appVersion=Assembly.GetExecutingAssembly().GetName().Version;
				var versionPattern=@"^([0-9]+)\.([0-9]+)$";
				var versionRegex=new Regex(versionPattern);
				var versionMatch=versionRegex.Match(minimumAppVersion);
				if(versionMatch.Success) {
					Version docVersion=null;
					try {
						int majorVersion=int.Parse(versionMatch.Groups[1].Value);
						int minorVersion=int.Parse(versionMatch.Groups[2].Value);
						docVersion=new Version(majorVersion,minorVersion);
					}
					catch {
						//document's application version is unreadable, so the check is skipped
						docVersion=null;
					}
					if(docVersion is not null && appVersion<docVersion) {
						//show error with document's version
						throw new FileReadingError.DocumentWasMadeOnHigherVersionApp(minimumAppVersion,appVersion.ToString());
					}
				}
			}
			var json=JsonSerializer.Deserialize<SettingsSerialized_1_0>(jsonString,new JsonSerializerOptions {
				DefaultIgnoreCondition=System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
			});
			{
				string modelName=json.modelName;
				var descriptor=modelName is not null ? global::Print.DeviceDescriptor.SupportedDeviceDescriptors.FirstOrDefault((someDeviceDescriptor)=>someDeviceDescriptor.ModelName==modelName) : null;
				// A missing model name means the file is not a valid document; a name with no
				// supported device raises the unsupported-device error instead.
				if(descriptor is null) {
					if(modelName is null) {
						throw new System.IO.FileFormatException();
					}
					throw new FileReadingError.DeviceIsNotSupported(ApplicationType.Current.Name,Assembly.GetExecutingAssembly().GetName().Version.ToString(),modelName);
				}
				// The device is applied first because its setter resets canvas, offset base and
				// offset, and the offset-base and canvas checks below depend on the new device;
				// the values applied after it overwrite those defaults.
				this.DeviceDescriptor=descriptor;
				var imageOffsetBase=global::Print.OffsetBase.FromIdentifier(json.imageOffsetBase);
				// An unknown or disallowed saved base falls back to the device's first allowed
				// base.
				if(imageOffsetBase is not null && this.DeviceDescriptor.AllowedOffsetBases.Contains(imageOffsetBase.Value)) {
					ImageOffsetBase=imageOffsetBase.Value;
				}
				else {
					ImageOffsetBase=this.DeviceDescriptor.AllowedOffsetBases.FirstOrDefault();
				}
				string canvasIdentifier=json.canvasIdentifier;
				// An identifier not offered by the device leaves the canvas the device setter
				// picked.
				if(canvasIdentifier is not null) {
					//search canvas
					this.Canvas=descriptor.Canvases.FirstOrDefault((someCanvas)=>someCanvas.Identifier==canvasIdentifier)??this.Canvas;
				}
			}
			// Fields missing from older files take the same defaults a new image or the reset
			// command uses: threshold 0.5, margins 70 and 150, whitespace 0. The values still pass
			// through the setters' clamps.
			this.ImageBitmapConvertionThreshold=json.imageBitmapConversionThreshold??0.5f;
			this.ImageBitmapExpansionLevel=json.imageBitmapExpansionLevel??0;
			this.ImageOrientation=json.imageOrientation;
			this.FlipsImageHorizontal=json.flipsImageHorizontal;
			this.ImageRepeatXCount=json.imageRepeatXCount;
			this.ImageRepeatYCount=json.imageRepeatYCount;
			this.ImageRepeatXMargin_mm=json.imageRepeatXMargin_mm;
			this.ImageRepeatYMargin_mm=json.imageRepeatYMargin_mm;
			this.UsesMinimumSeparatedXMargin=json.usesMinimumSeparatedXMargin??true;
			this.UsesMaximumBlackXLength=json.usesMaximumBlackXLength??true;
			this.MinimumSeparatedXMargin_mm=json.minimumSeparatedXMargin_mm??70;
			this.MaximumBlackXLength_mm=json.maximumBlackXLength_mm??150;
			this.AdditionalWhitespaceLength_start_mm=json.additionalWhitespaceLength_start_mm??0;
			this.AdditionalWhitespaceLength_end_mm=json.additionalWhitespaceLength_end_mm??0;
			if(json.currentDeviceSetting.TryGetValue(out var jsonCurrentDeviceSetting)) {
				var options=new JsonSerializerOptions {
					DefaultIgnoreCondition=System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
				};
				options.Converters.Add(new Print.ObjectToDeviceSettingValueConverter());
				var values=JsonSerializer.Deserialize<Dictionary<string,object>>(jsonCurrentDeviceSetting.GetRawText(),options);
				// The model's last or default setting is the base, and the saved values are laid
				// over it, so keys absent from the file keep that base value.
				var deviceSetting=global::Print.SavedDeviceSettingsManager.LastOrDefaultDeviceSetting(this.DeviceDescriptor.ModelName);
				if(values is not null)
					deviceSetting.LoadDictionaryForSave(values);
				this.CurrentDeviceSetting=deviceSetting;
			}
			// Offset and size are applied last, after the device and orientation are in place; any
			// failure reading them is reported as a format error.
			try {
				var imageOffset=json.imageOffset_mm;
				var imageSize=json.imageSize_px;
				this.ImageOffset_mm=new Point(imageOffset.X,imageOffset.Y);
				this.ImageSize_px=new Size(imageSize.Width,imageSize.Height);
			}
			catch {
				throw new System.IO.FileFormatException();
			}
			return json.imageOriginalFilePath;
		}

		/// <summary>
		/// Builds the whole zip in memory, with leaveOpen so the stream survives the archive's
		/// disposal, and only then creates the file. An error while serializing therefore leaves an
		/// existing file untouched.
		/// </summary>
		protected override void WriteToPath(string path) {
			using (var memoryStream=new MemoryStream()) {
				using (var zipArchive=new System.IO.Compression.ZipArchive(memoryStream,ZipArchiveMode.Create,true)) {
					var settingsJsonEntry=zipArchive.CreateEntry("Settings.json");
					using (var settingsJsonDataStream=new MemoryStream(this.SettingsJsonData)) {
						using(var settingsStream=settingsJsonEntry.Open()) {
							settingsJsonDataStream.CopyTo(settingsStream);
						}
					}
					var imageData=this.OriginalImage?.Data;
					if(imageData is not null) {
						var imageDataEntry=zipArchive.CreateEntry("ImageData");
						using(var imageDataStream=new MemoryStream(imageData)) {
							using(var entryStream=imageDataEntry.Open()) {
								imageDataStream.CopyTo(entryStream);
							}
						}
					}
				}
				// Disposing the archive above writes the finished zip into the memory stream;
				// rewinding is needed because writing left the position at the end.
				using (var fileStream=new System.IO.FileStream(path,FileMode.Create)) {
					memoryStream.Seek(0,SeekOrigin.Begin);
					memoryStream.CopyTo(fileStream);
				}
			}
		}
		/// <summary>
		/// Requires a Settings.json entry. An ImageData entry is required only when the settings
		/// name an image path.
		/// </summary>
		protected override void ReadFromPath(string path) {
			using (var archive=System.IO.Compression.ZipFile.Open(path,ZipArchiveMode.Read)) {
				var settingsJsonEntry=archive.GetEntry("Settings.json");
				if(settingsJsonEntry is null) {
					throw new System.IO.FileFormatException();
				}
				byte[] settingsJsonElm;
				using (var settingsStream=settingsJsonEntry.Open()) {
					using var ms=new MemoryStream();
					settingsStream.CopyTo(ms);
					settingsJsonElm=ms.ToArray();
				}
				string imageFilePath=this.ReadSettingsJsonDataAndGetOriginalImageFilePath(settingsJsonElm);
				if(imageFilePath is not null) {
					var imageDataEntry=archive.GetEntry("ImageData");
					if(imageDataEntry is null) {
						throw new Exception("image data is not contained.");
					}
					using (var imageDataStream=imageDataEntry.Open()) {
						// Uses the private setter directly, so geometry read from the settings
						// stays as saved.
						this.OriginalImage=new Print.OriginalImage(imageDataStream,imageFilePath,disposeStream:false);
					}
				}
			}
		}

		/// <summary>
		/// Only multi-part paths starting with "CurrentDeviceSetting" are routed:
		/// "CurrentDeviceSetting.speed" registers undo for key "speed", and
		/// "CurrentDeviceSetting.a.b" for "a.b".
		/// </summary>
		public void WillSetObjectForKeyPath(string keyPath,object value) {
			var foundKeys=keyPath.Split('.').ToList();
			if(foundKeys.Count>1 && foundKeys[0]=="CurrentDeviceSetting") {
				foundKeys.RemoveAt(0);
				var key=string.Join(".",foundKeys);
				this.WillSetCurrentDeviceSettingValue(value,key);
			}
		}
		public void DidSetObjectForKeyPath(string keyPath,object value) {
			//not used
		}

	}
}
