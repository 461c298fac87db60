/*
 * The device parameters of one inspector pane (PaneIdentifier: "Print" unless set, or
 * "PrinterOptions") of the model of the document in DataContext, one view each, stacked. The views
 * are rebuilt when the document, its model or its current device setting changes;
 * ParameterViewControllers is a dependency property so that panes can observe it.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace Print.UI.ParameterStackView
{
    public class ParameterStackView : UserControl
    {
        /// <summary>
        /// Changing the pane rebuilds the views at once through this callback, so a stack switched
        /// to "PrinterOptions" drops its "Print" views.
        /// </summary>
        public static readonly DependencyProperty PaneIdentifierProperty = DependencyProperty.Register(nameof(PaneIdentifier), typeof(string), typeof(ParameterStackView),
            new PropertyMetadata("Print", (sender, e) => ((ParameterStackView)sender).Reload()));

        public string PaneIdentifier
        {
            get => (string)GetValue(PaneIdentifierProperty);
            set => SetValue(PaneIdentifierProperty, value);
        }

        /// <summary>
        /// Starts as an empty array, so the stack shows nothing until Reload runs; Reload assigns a
        /// new array each time and does not edit the existing one.
        /// </summary>
        public static readonly DependencyProperty ParameterViewControllersProperty = DependencyProperty.Register(nameof(ParameterViewControllers), typeof(ParameterViewBase[]), typeof(ParameterStackView),
            new PropertyMetadata(new ParameterViewBase[0]));

        public ParameterViewBase[] ParameterViewControllers
        {
            get => (ParameterViewBase[])GetValue(ParameterViewControllersProperty);
            // Only Reload assigns it, so observers see one change per rebuild.
            private set => SetValue(ParameterViewControllersProperty, value);
        }

        private readonly StackPanel StackPanel = new StackPanel();

        public ParameterStackView()
        {
            Content = StackPanel;
            // The weak event manager lets a document outlive this view without holding it, and the
            // empty property name subscribes to every property. Unsubscribing from the old
            // document first keeps a replaced document from triggering rebuilds.
            DataContextChanged += (sender, e) =>
            {
                if (e.OldValue is INotifyPropertyChanged oldDocument)
                {
                    PropertyChangedEventManager.RemoveHandler(oldDocument, Document_PropertyChanged, "");
                }
                if (e.NewValue is INotifyPropertyChanged newDocument)
                {
                    PropertyChangedEventManager.AddHandler(newDocument, Document_PropertyChanged, "");
                }
                Reload();
            };
        }

        private void Document_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Value edits inside the current setting do not rebuild the stack, because each
            // parameter view follows its own value.
            if (e.PropertyName is nameof(IPrintDocument.DeviceDescriptor) or nameof(IPrintDocument.CurrentDeviceSetting))
            {
                Reload();
            }
        }

        private void Reload()
        {
            var document = DataContext as IPrintDocument;
            var setting = document?.CurrentDeviceSetting;
            // A non-null setting implies a document, which justifies the null-forgiving operator.
            // With no document, no setting or no model, the list is empty and the stack is
            // cleared.
            var parameters = setting is null ? [] : document!.DeviceDescriptor?.ParameterProperties ?? [];
            // Parameters of another pane are skipped, and a parameter kind without a matching view
            // maps to null and is dropped by OfType. For example, a model with two "Print"
            // parameters and one "PrinterOptions" parameter gives this pane, left at "Print", two
            // views, in the model's order.
            ParameterViewControllers = parameters
                .Where(parameter => parameter.PaneIdentifier == PaneIdentifier)
                .Select<DeviceSettingParameter.IParameter, ParameterViewBase?>(parameter => parameter switch
                {
                    DeviceSettingParameter.BoolParameter boolParameter => new ParameterView_Bool(setting!, boolParameter),
                    DeviceSettingParameter.NumberParameter numberParameter => new ParameterView_Number(setting!, numberParameter),
                    DeviceSettingParameter.PickParameter pickParameter => new ParameterView_Pick(setting!, pickParameter),
                    _ => null,
                })
                .OfType<ParameterViewBase>()
                .ToArray();

            // All old views are removed before the new ones are added, so the stack never holds
            // views from two rebuilds.
            StackPanel.Children.Clear();
            foreach (var view in ParameterViewControllers)
            {
                StackPanel.Children.Add(view);
            }
        }
    }
}
