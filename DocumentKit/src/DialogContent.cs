/*
 * Base class for the content of a dialog, carrying the dialog and the document it edits. It also
 * supplies key handlers that text boxes can wire up. Enter commits a text box's binding. In number
 * boxes, Enter first evaluates the text as a math expression, and Up and Down step the value, by 5
 * when Shift is held.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Essential;

namespace DocumentKit;

public abstract class DialogContent : UserControl {
    public static DependencyProperty DialogProperty = DependencyProperty.Register(
        "Dialog",
        typeof(Dialog),
        typeof(DialogContent)
    );
    public Dialog Dialog {
        get {
            return (Dialog)(GetValue(DialogProperty));
        }
        set {
            SetValue(DialogProperty, value);
        }
    }
    public static DependencyProperty DocumentProperty = DependencyProperty.Register(
        "Document",
        typeof(Document),
        typeof(DialogContent)
    );
    public Document Document {
        get {
            return (Document)(GetValue(DocumentProperty));
        }
        set {
            SetValue(DocumentProperty, value);
        }
    }

    /// <summary>
    /// Pushes the text to its binding source on Enter, which matters for bindings that do not
    /// update on every keystroke. Handled stays false so Enter still reaches other handlers.
    /// </summary>
    public void GeneralTextBox_PreviewKeyDown(object sender, KeyEventArgs e) {
        if (sender is TextBox textBox) {
            var bindingExpression = textBox.GetBindingExpression(TextBox.TextProperty);
            if (e.Key == Key.Enter) {
                bindingExpression?.UpdateSource();
                e.Handled = false;
            }
        }
    }

    /// <summary>
    /// Handles Enter, Up and Down for numeric text boxes; other keys pass through untouched.
    /// </summary>
    public void NumberTextBox_PreviewKeyDown(object sender, KeyEventArgs e) {
        if (sender is TextBox textBox) {
            var bindingExpression = textBox.GetBindingExpression(TextBox.TextProperty);
            switch (e.Key) {
                case Key.Enter:
                    try {
                        // Text that is not a valid expression is left as typed, yet is still
                        // committed to the binding below.
                        textBox.Text = MathEvaluator.Evaluate(textBox.Text).ToString();
                    } catch {

                    }
                    bindingExpression?.UpdateSource();
                    textBox.SelectAll();
                    e.Handled = false;
                    break;
                case Key.Up:
                case Key.Down:
                    {
                        var isShiftKeyPressed = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;
                        // Uses the current culture to parse. Non-numeric text leaves the key
                        // unhandled, so the arrows keep their normal behavior.
                        if (double.TryParse(textBox.Text.Trim(), out var number)) {
                            {
                                var sign = e.Key == Key.Up ? 1f : -1f;
                                var scale = isShiftKeyPressed ? 5f : 1f;
                                var delta = sign * scale;
                                var isNumberPositive =  number > 0f;
                                var absoluteNumber = Math.Abs(number);
                                // A fractional value first snaps to the integer in the direction
                                // of the step, then moves by the delta. For example, 2.3 Up gives
                                // floor 2 + 1 = 3, and 2.3 Down gives ceiling 3 - 1 = 2. For -2.3
                                // Up, the absolute value 2.3 rounds up to 3, giving -3 + 1 = -2.
                                // With Shift, 2.3 Up gives 2 + 5 = 7.
                                if (absoluteNumber % 1 > 0) {
                                    if ((isNumberPositive && delta > 0f) || (!isNumberPositive && delta < 0f)) {
                                        absoluteNumber = Math.Floor(absoluteNumber);
                                    } else {
                                        absoluteNumber = Math.Ceiling(absoluteNumber);
                                    }
                                }
                                // Zero counts as not positive, but 0 times -1 plus the delta still
                                // gives exactly the delta.
                                textBox.Text = (absoluteNumber * (isNumberPositive ? 1 : -1) + delta).ToString();
                            }
                            bindingExpression?.UpdateSource();
                            textBox.SelectAll();
                            // Marked handled so the arrow key does not also move the caret.
                            e.Handled = true;
                        }
                    }
                    break;
            }
        }
    }
}
