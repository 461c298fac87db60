/*
 * The parameter views: a row of the parameter's label and its control (a check box, a slider or a
 * pick list). A view reads its value from the device setting and writes a change through the
 * document in its DataContext (IPrintDocument.SetCurrentDeviceSettingValue, which constrains,
 * registers undo and remembers the value); it follows the setting when that reports changes.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace Print.UI.ParameterStackView
{
    /// <summary>
    /// TValue is the type the control edits, and TParameter is the matching parameter kind.
    /// Deriving from the non-generic ParameterViewBase lets one stack hold views of every kind.
    /// </summary>
    public abstract class ParameterViewBase<TValue, TParameter> : ParameterViewBase where TParameter : DeviceSettingParameter.IParameter
    {
        public DeviceSetting Setting { get; }

        public TParameter Parameter { get; }

        /// <summary>Set while the control is being set from the setting, so that it writes nothing back.</summary>
        private bool IsUpdatingControl;

        protected ParameterViewBase(DeviceSetting setting, TParameter parameter)
        {
            Setting = setting;
            Parameter = parameter;
            if (setting is INotifyPropertyChanged notifyingSetting)
            {
                // Only changes named with this parameter's identifier update the view. The weak
                // handler lets the setting outlive the view without keeping it alive.
                PropertyChangedEventManager.AddHandler(notifyingSetting, Setting_PropertyChanged, parameter.Identifier);
            }
        }

        /// <summary>
        /// Falls back to the parameter's DefaultValue whenever the setting returns no value of type
        /// TValue for this identifier.
        /// </summary>
        public TValue Value => Setting.GetValue(Parameter.Identifier) is TValue value ? value : (TValue)Parameter.DefaultValue;

        /// <summary>Lays out the label and the control, and shows the current value.</summary>
        protected void SetControl(FrameworkElement control)
        {
            var grid = new Grid { Margin = new Thickness(0, 2, 0, 2) };
            // The label column sizes to its text, and the control takes the remaining width.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            var label = new TextBlock { Text = Parameter.LocalizedLeftColumnText, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(control, 1);
            grid.Children.Add(label);
            grid.Children.Add(control);
            Content = grid;
            // Runs last, after the subclass has created its control, which is why each subclass
            // calls SetControl at the end of its constructor.
            UpdateControl();
        }

        private void Setting_PropertyChanged(object? sender, PropertyChangedEventArgs e) => UpdateControl();

        private void UpdateControl()
        {
            // Assigning a slider value or a combo box selection raises that control's change
            // event. Without this flag, that event would write the value back through the document
            // and register an undo step for a change the user never made.
            IsUpdatingControl = true;
            ShowValue(Value);
            IsUpdatingControl = false;
        }

        protected abstract void ShowValue(TValue value);

        /// <summary>
        /// Called by a subclass when the user changes the control. With no document in DataContext,
        /// nothing is written, and the control keeps the user's value until the setting next
        /// reports a change.
        /// </summary>
        protected void ControlDidChangeValue(TValue value)
        {
            if (IsUpdatingControl) return;
            (DataContext as IPrintDocument)?.SetCurrentDeviceSettingValue(value!, Parameter.Identifier);
        }
    }

    public class ParameterView_Bool : ParameterView_Bool_Base
    {
        private readonly CheckBox CheckBox;

        public ParameterView_Bool(DeviceSetting setting, DeviceSettingParameter.BoolParameter parameter) : base(setting, parameter)
        {
            CheckBox = new CheckBox { Content = parameter.LocalizedCheckboxTitleText, VerticalAlignment = VerticalAlignment.Center };
            // Click is raised only by user interaction, not by assigning IsChecked, and an
            // IsChecked of null counts as false.
            CheckBox.Click += (sender, e) => ControlDidChangeValue(CheckBox.IsChecked == true);
            SetControl(CheckBox);
        }

        protected override void ShowValue(bool value) => CheckBox.IsChecked = value;
    }

    public class ParameterView_Number : ParameterView_Number_Base
    {
        private readonly Slider Slider;

        /// <summary>
        /// The minimum width keeps the slider's length steady as the text grows, for example from
        /// "5" to "100".
        /// </summary>
        private readonly TextBlock ValueTextBlock = new TextBlock { MinWidth = 32, TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center };

        public ParameterView_Number(DeviceSetting setting, DeviceSettingParameter.NumberParameter parameter) : base(setting, parameter)
        {
            // With snapping, a drag lands on the nearest tick. For example, with a minimum of 0
            // and a tick frequency of 2, a drag to 3.1 yields 4, and 4 is the value written.
            Slider = new Slider
            {
                Minimum = parameter.MinValue,
                Maximum = parameter.MaxValue,
                TickFrequency = parameter.TickFrequency,
                IsSnapToTickEnabled = true,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Slider.ValueChanged += (sender, e) =>
            {
                ValueTextBlock.Text = e.NewValue.ToString();
                ControlDidChangeValue(e.NewValue);
            };
            // The value text is docked to the right and added first, so the slider, added last,
            // fills the rest of the panel.
            var panel = new DockPanel();
            DockPanel.SetDock(ValueTextBlock, Dock.Right);
            panel.Children.Add(ValueTextBlock);
            panel.Children.Add(Slider);
            SetControl(panel);
        }

        protected override void ShowValue(double value)
        {
            Slider.Value = value;
            // Reads back Slider.Value instead of value because the slider coerces values into its
            // range. For example, 15 with a maximum of 10 is shown as 10.
            ValueTextBlock.Text = Slider.Value.ToString();
        }
    }

    public class ParameterView_Pick : ParameterView_Pick_Base
    {
        private readonly ComboBox ComboBox;

        public ParameterView_Pick(DeviceSetting setting, DeviceSettingParameter.PickParameter parameter) : base(setting, parameter)
        {
            ComboBox = new ComboBox
            {
                ItemsSource = parameter.Options.Select(option => new ComboBoxItem { Content = parameter.LocalizedOptionTitle(option), Tag = option }).ToArray(),
            };
            ComboBox.SelectionChanged += (sender, e) =>
            {
                // SelectedItem is null when the selection is cleared, and in that case nothing is
                // written.
                if (ComboBox.SelectedItem is ComboBoxItem item)
                {
                    ControlDidChangeValue((string)item.Tag);
                }
            };
            SetControl(ComboBox);
        }

        /// <summary>
        /// A value that is not among the options gives an index of -1, which clears the selection.
        /// </summary>
        protected override void ShowValue(string value) => ComboBox.SelectedIndex = Array.IndexOf(Parameter.Options, value);
    }
}
