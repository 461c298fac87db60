/*
 * Inspector pane for the document's horizontal image split settings, with its labels read from the
 * Interface string table. The pane keeps one view model and points its Document at the DataContext
 * whenever that changes. The reset button asks the document to reset its split settings, then
 * shakes the two limit text boxes. The clear button sets the end whitespace length to zero and
 * puts the caret in its text box.
 */
using System.Linq;
using System.Windows;
using DocumentKit;

namespace BriroTro.Inspector;

/// <summary>
/// Each property is expression-bodied, so every read looks the key up in the Interface table again;
/// all keys sit under "Inspector.HorizontalImageSplit.".
/// </summary>
public static class Inspector_ImageSplitX_Localize
{
    public static string Title => LocalizableTable.Interface["Inspector.HorizontalImageSplit.Title"];
    public static string Reset => LocalizableTable.Interface["Inspector.HorizontalImageSplit.Reset"];
    public static string MinimumBlankWidth_CheckBox => LocalizableTable.Interface["Inspector.HorizontalImageSplit.MinimumBlankWidth.CheckBox"];
    public static string MinimumBlankWidth_Description => LocalizableTable.Interface["Inspector.HorizontalImageSplit.MinimumBlankWidth.Description"];
    public static string MaximumContinuousPrintDistance_CheckBox => LocalizableTable.Interface["Inspector.HorizontalImageSplit.MaximumContinuousPrintDistance.CheckBox"];
    public static string MaximumContinuousPrintDistance_Description => LocalizableTable.Interface["Inspector.HorizontalImageSplit.MaximumContinuousPrintDistance.Description"];
    public static string AdditionalWhitespaceLength_Title => LocalizableTable.Interface["Inspector.HorizontalImageSplit.AdditionalWhitespaceLength.Title"];
    public static string AdditionalWhitespaceLength_End_Label => LocalizableTable.Interface["Inspector.HorizontalImageSplit.AdditionalWhitespaceLength.End.Label"];
}

public partial class Inspector_ImageSplitX: DocumentKit.Inspector.InspectorPane
{
    /// <summary>
    /// Created once per pane and never replaced; only its Document changes, so bindings to
    /// ViewModel stay valid.
    /// </summary>
    public Inspector_ImageSplitX_ViewModel ViewModel { get; } = new Inspector_ImageSplitX_ViewModel();

    public Inspector_ImageSplitX(DocumentKit.Inspector.IInspectorPaneDescriptor paneDescriptor): base(paneDescriptor)
    {
        InitializeComponent();
        // Subscribed after InitializeComponent so the handler keeps ViewModel.Document in step
        // with every later DataContext change.
        DataContextChanged += DataContextDidChange;
    }

    /// <summary>
    /// "as" yields null when the DataContext is not a PrintDocument, so the view model is then left
    /// without a document.
    /// </summary>
    void DataContextDidChange(object sender, DependencyPropertyChangedEventArgs e)
        => ViewModel.Document = DataContext as PrintDocument;
    
    /// <summary>
    /// With no PrintDocument the reset is skipped, but both text boxes still shake.
    /// </summary>
    void ResetButton_Click(object sender, RoutedEventArgs e)
    {
        (DataContext as PrintDocument)?.ResetHorizontalImageSplit();
        ShakeTextBox(MinimumBlankWidthTextBox);
        ShakeTextBox(MaximumContinuousPrintDistanceTextBox);
    }

    /// <summary>
    /// Builds a new rotation on each call and replaces the element's RenderTransform with it.
    /// CenterY is half the height and CenterX stays 0, so the box swings about the middle of its
    /// left edge. The angle runs from -30 to 0 degrees over 400 ms with an elastic ease.
    /// </summary>
    void ShakeTextBox(FrameworkElement element)
    {
        var transform = new System.Windows.Media.RotateTransform()
        {
            CenterY = element.ActualHeight * 0.5
        };
        var animation = new System.Windows.Media.Animation.DoubleAnimation(-30, 0, new Duration(new TimeSpan(0, 0, 0, 0, 400)))
        {
            EasingFunction = new System.Windows.Media.Animation.ElasticEase(),
        };
        transform.BeginAnimation(System.Windows.Media.RotateTransform.AngleProperty, animation);
        element.RenderTransform = transform;
    }

    /// <summary>
    /// After the value is zeroed, focusing and selecting all lets the user type a new length
    /// straight over it.
    /// </summary>
    void ClearAdditionalWhitespaceLength_end_Button_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is PrintDocument document)
        {
            document.AdditionalWhitespaceLength_end_mm = 0;
            AdditionalWhitespaceLength_end_TextBox.Focus();
            AdditionalWhitespaceLength_end_TextBox.SelectAll();
        }
    }
}
