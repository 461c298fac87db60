/*
 * Backs the image repeat inspector pane: the pane passes its PrintDocument data context to a view
 * model that exposes the horizontal and vertical repeat counts and margins as text. Observers on
 * document key paths raise change notifications for those properties. The step buttons adjust the
 * count text boxes.
 */
using System.Linq;
using System.Windows;
using DocumentKit;

namespace BriroTro.Inspector;

public static class Inspector_ImageRepeat_Localize
{
    /// <summary>
    /// Each property looks up its key in LocalizableTable.Interface on every read.
    /// </summary>
    public static string Title => LocalizableTable.Interface["Inspector.ImageRepeat.Title"];
    public static string Label_XCount => LocalizableTable.Interface["Inspector.ImageRepeat.Label.XCount"];
    public static string Label_YCount => LocalizableTable.Interface["Inspector.ImageRepeat.Label.YCount"];
    public static string Label_XMargin => LocalizableTable.Interface["Inspector.ImageRepeat.Label.XMargin"];
    public static string Label_YMargin => LocalizableTable.Interface["Inspector.ImageRepeat.Label.YMargin"];
}

public partial class Inspector_ImageRepeat: DocumentKit.Inspector.InspectorPane
{
    public Inspector_ImageRepeat_ViewModel ViewModel { get; } = new Inspector_ImageRepeat_ViewModel();

    public Inspector_ImageRepeat(DocumentKit.Inspector.IInspectorPaneDescriptor paneDescriptor): base(paneDescriptor)
    {
        InitializeComponent();
        DataContextChanged += DataContextDidChange;
    }

    /// <summary>
    /// A data context that is not a PrintDocument sets the view model's document to null, so its
    /// properties read as empty text.
    /// </summary>
    void DataContextDidChange(object sender, DependencyPropertyChangedEventArgs e)
        => ViewModel.Document = DataContext as PrintDocument;

    /// <summary>
    /// The result of IncreaseValue decides whether the click is marked handled; when it returns
    /// false, the routed event keeps propagating.
    /// </summary>
    void RepeatButton_IncreaseXCount(object sender, RoutedEventArgs e)
    {
        if (XCountTextBox.IncreaseValue(1))
            e.Handled = true;
    }

    void RepeatButton_IncreaseYCount(object sender, RoutedEventArgs e)
    {
        if (YCountTextBox.IncreaseValue(1))
            e.Handled = true;
    }

    /// <summary>
    /// Decreasing reuses IncreaseValue with a step of -1.
    /// </summary>
    void RepeatButton_DecreaseXCount(object sender, RoutedEventArgs e)
    {
        if (XCountTextBox.IncreaseValue(-1))
            e.Handled = true;
    }
    
    void RepeatButton_DecreaseYCount(object sender, RoutedEventArgs e)
    {
        if (YCountTextBox.IncreaseValue(-1))
            e.Handled = true;
    }
}

public class Inspector_ImageRepeat_ViewModel: Essential.INotifyPropertyChanged_Plus
{
    IPropertyObserver<object>[] Observers;

    /// <summary>
    /// Each tuple maps a document key path to the view model property it drives. The callback
    /// notifies through sender, the observed view model, rather than capturing this.
    /// </summary>
    public Inspector_ImageRepeat_ViewModel()
    {
        (string Key, string Name)[] changeKeyInfo =
        [
            ("Document.ImageRepeatXCount", "XCount"),
            ("Document.ImageRepeatYCount", "YCount"),
            ("Document.ImageRepeatXMargin_mm", "XMargin_mm"),
            ("Document.ImageRepeatYMargin_mm", "YMargin_mm")
        ];
        Observers = changeKeyInfo.Select(info =>
            new PropertyObserver<Inspector_ImageRepeat_ViewModel>(this, info.Key, (sender, e) =>
            {
                sender.PropertyDidChangeForKey(info.Name);
            })).ToArray();
    }

    PrintDocument? _document;
    public PrintDocument? Document
    {
        get => _document;
        set
        {
            if (_document == value) return;
            _document = value;
            PropertyDidChangeForKey(nameof(Document));
        }
    }

    /// <summary>
    /// Counts are parsed as integers and passed through without clamping. Text that does not parse,
    /// or an edit with no document, is ignored.
    /// </summary>
    public string XCount
    {
        get => Document?.ImageRepeatXCount.ToString() ?? "";
        set
        {
            if (Document == null) return;
            if (!int.TryParse(value, out var iResult)) return;
            Document.ImageRepeatXCount = iResult;
        }
    }

    public string YCount
    {
        get => Document?.ImageRepeatYCount.ToString() ?? "";
        set
        {
            if (Document == null) return;
            if (!int.TryParse(value, out var iResult)) return;
            Document.ImageRepeatYCount = iResult;
        }
    }

    public string XMargin_mm
    {
        get => Document?.ImageRepeatXMargin_mm.ToString() ?? "";
        set
        {
            if (Document == null) return;
            if (!double.TryParse(value, out var iResult)) return;
            // Margins are clamped to 0–500 mm, so "-2" stores 0 and "640" stores 500.
            if(iResult < 0)
                iResult = 0;
            else if (iResult > 500)
                iResult = 500;
            Document.ImageRepeatXMargin_mm = iResult;
        }
    }
    
    /// <summary>
    /// Uses the same parsing and 0–500 mm clamp as XMargin_mm, for the vertical margin.
    /// </summary>
    public string YMargin_mm
    {
        get => Document?.ImageRepeatYMargin_mm.ToString() ?? "";
        set
        {
            if (Document == null) return;
            if (!double.TryParse(value, out var iResult)) return;
            if(iResult < 0)
                iResult = 0;
            else if (iResult > 500)
                iResult = 500;
            Document.ImageRepeatYMargin_mm = iResult;
        }
    }
}
