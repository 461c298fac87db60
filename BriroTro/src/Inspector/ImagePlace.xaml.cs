/*
 * Backs the image placement inspector pane: the pane hands its PrintDocument data context to a
 * view model, which exposes the document's image size, offset, offset base and orientation as
 * bindable values. Text input is parsed and clamped before it is written to the document.
 * Observers on document key paths turn document changes into change notifications for the matching
 * view model properties. The rotate and resize buttons act on the document directly.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DocumentKit;

namespace BriroTro.Inspector;

public static class Inspector_ImagePlace_Localize
{
    /// <summary>
    /// Every key gets the "Inspector.ImageLayout." prefix, so Title reads the table entry
    /// "Inspector.ImageLayout.Title".
    /// </summary>
    static string Localized(string key) => LocalizableTable.Interface["Inspector.ImageLayout." + key];
    
    public static string Title => Localized("Title");
    public static string Label_Origin => Localized("Label.Origin");
    public static string Label_Position => Localized("Label.Position");
    public static string Label_XOffset => Localized("Label.XOffset");
    public static string Label_YOffset => Localized("Label.YOffset");
    public static string Label_Orientation => Localized("Label.Orientation");
    public static string Label_Size => Localized("Label.Size");
    public static string Label_Width => Localized("Label.Width");
    public static string Label_Height => Localized("Label.Height");
    public static string Button_ActualSize => Localized("Button.ActualSize");
    public static string Button_DotByDot => Localized("Button.DotByDot");
    public static string Button_ScaleToFit => Localized("Button.ScaleToFit");
}

public partial class Inspector_ImagePlace: DocumentKit.Inspector.InspectorPane
{
    public Inspector_ImagePlace_ViewModel ViewModel { get; } = new Inspector_ImagePlace_ViewModel();

    public Inspector_ImagePlace(DocumentKit.Inspector.IInspectorPaneDescriptor paneDescriptor): base(paneDescriptor)
    {
        InitializeComponent();
        DataContextChanged += DataContextDidChange;
    }

    /// <summary>
    /// A data context that is not a PrintDocument, including null, clears the view model's
    /// document, after which its getters fall back to empty text, Center and 0.
    /// </summary>
    void DataContextDidChange(object sender, DependencyPropertyChangedEventArgs e)
        => ViewModel.Document = DataContext as PrintDocument;
        
    void ResizeImageToActualSizeButton_Click(object sender, RoutedEventArgs e)
        => (DataContext as PrintDocument)?.ResizeImageToActualSize();

    void ResizeImageScaleToFitButton_Click(object sender, RoutedEventArgs e)
        => (DataContext as PrintDocument)?.ResizeImageScaleToFit();
        
    /// <summary>
    /// Orientation is stepped by one per click, and this handler does no wrapping or range check of
    /// its own.
    /// </summary>
    void RotateRightButton_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not PrintDocument document) return;
        document.ImageOrientation += 1;
    }
    
    void RotateLeftButton_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not PrintDocument document) return;
        document.ImageOrientation -= 1;
    }
}

public class Inspector_ImagePlace_ViewModel: Essential.INotifyPropertyChanged_Plus
{
    IPropertyObserver<object>[] Observers;

    /// <summary>
    /// Each tuple pairs a key path rooted at this view model with the handler that raises
    /// notifications for the dependent bound properties, and one observer is built per tuple.
    /// </summary>
    public Inspector_ImagePlace_ViewModel()
    {
        (string Key, PropertyObserver<Inspector_ImagePlace_ViewModel>.PropertyChangedCallback callback)[] changeCallbackInfo =
        [
            ("Document.ImageSizeForDisplay_mm", ImageSizeDidChange),
            ("Document.ImageOffset_mm"        , ImageOffsetDidChange),
            ("Document.ImageOffsetBase"       , ImageOffsetBaseDidChange),
            ("Document.DeviceDescriptor.AllowedOffsetBases", AllowedOffsetBasesDidChange),
            ("Document.ImageOrientation"      , ImageOrientationDidChange)
        ];
        Observers = changeCallbackInfo.Select(info => new PropertyObserver<Inspector_ImagePlace_ViewModel>(this, info.Key, info.callback)).ToArray();
    }
    
    /// <summary>
    /// A size change notifies both Width and Height, since one display size supplies both strings.
    /// </summary>
    void ImageSizeDidChange(Inspector_ImagePlace_ViewModel sender, DependencyPropertyChangedEventArgs args)
    {
        PropertyDidChangeForKey(nameof(ImageWidth_mm));
        PropertyDidChangeForKey(nameof(ImageHeight_mm));
    }

    void ImageOffsetDidChange(Inspector_ImagePlace_ViewModel sender, DependencyPropertyChangedEventArgs args)
    {
        PropertyDidChangeForKey(nameof(ImageOffsetX_mm));
        PropertyDidChangeForKey(nameof(ImageOffsetY_mm));
    }
        
    void ImageOffsetBaseDidChange(Inspector_ImagePlace_ViewModel sender, DependencyPropertyChangedEventArgs args)
    {
        PropertyDidChangeForKey(nameof(ImageOffsetBase));
    }
        
    void AllowedOffsetBasesDidChange(Inspector_ImagePlace_ViewModel sender, DependencyPropertyChangedEventArgs args)
    {
        PropertyDidChangeForKey(nameof(AllowedOffsetBases));
    }
        
    void ImageOrientationDidChange(Inspector_ImagePlace_ViewModel sender, DependencyPropertyChangedEventArgs args)
    {
        PropertyDidChangeForKey(nameof(ImageOrientation));
    }
    
    PrintDocument? _document;
    public PrintDocument? Document
    {
        get => _document;
        set
        {
            // Assigning the same document again raises no notification.
            if (_document == value) return;
            _document = value;
            PropertyDidChangeForKey(nameof(Document));
        }
    }
    
    /// <summary>
    /// Reads format the width with the current culture and writes parse it with that culture. Text
    /// that does not parse, or any edit while there is no document, is ignored.
    /// </summary>
    public string ImageWidth_mm
    {
        get => Document?.ImageSizeForDisplay_mm.Width.ToString() ?? "";
        set
        {
            // Parsed widths are clamped to 5–800 mm, so "3" becomes 5 and "1200" becomes 800
            // before SetImageSizeWithWidthForDisplay_mm is called.
            const double minSizeMM = 5.0;
            const double maxSizeMM = 800;
            if (Document == null) return;
            if (!double.TryParse(value, out var iSize)) return;
            if (iSize < minSizeMM) iSize = minSizeMM;
            else if (iSize > maxSizeMM) iSize = maxSizeMM;
            Document.SetImageSizeWithWidthForDisplay_mm(iSize);
        }
    }

    /// <summary>
    /// Mirrors ImageWidth_mm with the same 5–800 mm clamp, but passes the value to the height-based
    /// setter.
    /// </summary>
    public string ImageHeight_mm
    {
        get => Document?.ImageSizeForDisplay_mm.Height.ToString() ?? "";
        set
        {
            const double minSizeMM = 5.0;
            const double maxSizeMM = 800;
            if (Document == null) return;
            if (!double.TryParse(value, out var iSize)) return;
            if (iSize < minSizeMM) iSize = minSizeMM;
            else if (iSize > maxSizeMM) iSize = maxSizeMM;
            Document.SetImageSizeWithHeightForDisplay_mm(iSize);
        }
    }

    public string ImageOffsetX_mm
    {
        get => Document?.ImageOffset_mm.X.ToString() ?? "";
        set
        {
            const double maxOffsetMM = 500;
            if (Document == null) return;
            // ImageOffset_mm is a Point value, so the copy is edited and written back whole; Y
            // keeps its current value and only X changes.
            var iOffset = Document.ImageOffset_mm;
            if (!double.TryParse(value, out var offset)) return;
            iOffset.X = offset;
            // X is clamped to ±500 mm, so "620" stores 500 and "-750" stores -500.
            if (iOffset.X < -maxOffsetMM) iOffset.X = -maxOffsetMM;
            else if (iOffset.X > maxOffsetMM) iOffset.X = maxOffsetMM;
            Document.ImageOffset_mm = iOffset;
        }
    }

    /// <summary>
    /// Works like ImageOffsetX_mm for the Y coordinate, leaving X as read from the document.
    /// </summary>
    public string ImageOffsetY_mm
    {
        get => Document?.ImageOffset_mm.Y.ToString() ?? "";
        set
        {
            const double maxOffsetMM = 500;
            if (Document == null) return;
            var iOffset = Document.ImageOffset_mm;
            if (!double.TryParse(value, out var offset)) return;
            iOffset.Y = offset;
            if (iOffset.Y < -maxOffsetMM) iOffset.Y = -maxOffsetMM;
            else if (iOffset.Y > maxOffsetMM) iOffset.Y = maxOffsetMM;
            Document.ImageOffset_mm = iOffset;
        }
    }
   
    public Print.OffsetBase ImageOffsetBase
    {
        get => Document?.ImageOffsetBase ?? Print.OffsetBase.Center;
        set
        {
            if (Document == null) return;
            // Changing the base and zeroing the offset are registered as one undo group, so a
            // single undo restores both, and the offset restarts at (0, 0) from the new base.
            Document.UndoManager.GroupAndRegister(Document.getActionName(UndoAction.changingOffsetBase), () =>
            {
                Document.ImageOffsetBase = value;
                Document.ImageOffset_mm = new Point(0, 0);
            });
            // After the document change, the chosen base's identifier is recorded against the
            // device model name.
            Print.SavedDeviceSettingsManager.SetLastImageOffsetBaseIdentifier(value.Identifier, Document.DeviceDescriptor.ModelName);
        }
    }        

    /// <summary>
    /// Yields an empty array when there is no document or no device descriptor.
    /// </summary>
    public Print.OffsetBase[] AllowedOffsetBases => Document?.DeviceDescriptor?.AllowedOffsetBases ?? [];

    public int ImageOrientation
    {
        get => Document?.ImageOrientation ?? 0;
        set
        {
            if (Document == null) return;
            Document.ImageOrientation = value;
        }
    }
}
