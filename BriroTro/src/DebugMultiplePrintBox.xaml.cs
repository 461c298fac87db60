/*
 * Debug box that asks how many copies to print in a row. It writes the number, or that it was
 * cancelled, into the model the main window passes in and reads after the dialog is dismissed.
 */
using System.Windows;

namespace BriroTro;

public partial class DebugMultiplePrintBox : DocumentKit.DialogContent
{
    public class TModel
    {
        public int Number { get; set; } = 2;
        public bool HasCancelled { get; set; }
    }

    public static DependencyProperty ModelProperty = DependencyProperty.Register(nameof(Model), typeof(TModel), typeof(DebugMultiplePrintBox));

    public TModel Model
    {
        get => (TModel)GetValue(ModelProperty);
        set => SetValue(ModelProperty, value);
    }

    public DebugMultiplePrintBox()
    {
        InitializeComponent();
    }

    void DialogContent_Loaded(object sender, RoutedEventArgs e)
    {
        NumberTextBox.Text = Model?.Number.ToString();
        NumberTextBox.Focus();
        NumberTextBox.SelectAll();
    }

    void OkButton_Click(object sender, RoutedEventArgs e)
    {
        if (!int.TryParse(NumberTextBox.Text, out var number) || number < 1) return;
        Model.Number = number;
        Model.HasCancelled = false;
        Dialog.Dismiss();
    }

    void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        Model.HasCancelled = true;
        Dialog.Dismiss();
    }
}
