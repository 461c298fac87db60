/*
 * Text box for a number. Enter evaluates the text as a math expression and commits the binding;
 * Up and Down step the value by 1, by 5 with Shift (as DialogContent's NumberTextBox handler does).
 */
using System;
using System.Windows.Controls;
using System.Windows.Input;
using Essential;

namespace DocumentKit.Controls;

public class NumberTextBox : TextBox
{
    /// <summary>
    /// A fractional value first snaps to the integer on the side of the step: 2.3 gives 3 up and 2
    /// down. Returns false, changing nothing, when the text is not a number.
    /// </summary>
    public bool IncreaseValue(double delta)
    {
        if (!double.TryParse(Text.Trim(), out var number))
        {
            return false;
        }
        if (number % 1 != 0)
        {
            number = delta > 0 ? Math.Floor(number) : Math.Ceiling(number);
        }
        Text = (number + delta).ToString();
        GetBindingExpression(TextProperty)?.UpdateSource();
        SelectAll();
        return true;
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        base.OnPreviewKeyDown(e);
        switch (e.Key)
        {
            case Key.Enter:
                try
                {
                    Text = MathEvaluator.Evaluate(Text).ToString();
                }
                catch
                {
                }
                GetBindingExpression(TextProperty)?.UpdateSource();
                SelectAll();
                break;
            case Key.Up:
            case Key.Down:
                var scale = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift ? 5 : 1;
                e.Handled = IncreaseValue(e.Key == Key.Up ? scale : -scale);
                break;
        }
    }
}
