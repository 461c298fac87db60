/*
 * Shows a box for entering a mail address and license key. On construction it wires the OK button
 * to a routed command and prefills the view model from stored defaults. The Exit button ends the
 * whole application. The view model raises a change for the derived CanClickOkButton whenever
 * either input changes, so the OK state stays in step with what is typed.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using DocumentKit;
using Essential;
using static Print.UserInfo;

namespace Print.UI.UserEnterBox
{
    /// <summary>The command of the OK button; its parameter is a WeakReference to the box (MainWindow handles it).</summary>
    public static class UserEnterBoxConstants
    {
        /// <summary>
        /// Registered with this class as owner; no handler is attached here, so executing it leaves
        /// the handling to an element up the tree.
        /// </summary>
        public static RoutedCommand SOK { get; } = new RoutedCommand(nameof(SOK), typeof(UserEnterBoxConstants));
    }

    public partial class UserEnterBox : UserControl, IComponentConnector
    {
        public static DependencyProperty DialogProperty = DependencyProperty.Register(nameof(Dialog), typeof(Dialog), typeof(UserEnterBox));

        public Dialog Dialog
        {
            get => (Dialog)GetValue(DialogProperty);
            set => SetValue(DialogProperty, value);
        }

        /// <summary>警告文</summary>
        public static DependencyProperty AlertMessageProperty = DependencyProperty.Register(nameof(AlertMessage), typeof(string), typeof(UserEnterBox));

        /// <summary>警告文</summary>
        public string AlertMessage
        {
            get => (string)GetValue(AlertMessageProperty);
            set => SetValue(AlertMessageProperty, value);
        }

        public UserEnterBoxViewModel ViewModel { get; } = new UserEnterBoxViewModel();

        public UserEnterBox()
        {
            InitializeComponent();
            // Command and parameter are set in code after InitializeComponent, once OkButton
            // exists.
            OkButton.Command = UserEnterBoxConstants.SOK;
            // A WeakReference does not keep the box alive, so a holder of the parameter must check
            // whether the target still exists.
            var weakThis = new System.WeakReference<UserEnterBox>(this);
            OkButton.CommandParameter = weakThis;

            // Default comes from the static import of Print.UserInfo.
            ViewModel.MailAddress = Default.Mail;
            ViewModel.LicenseKey = Default.LKey;
        }

        private void ExitButton_Click(object sender, RoutedEventArgs e)
        {
            // Shuts down the application rather than only closing this box.
            Application.Current.Shutdown();
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {

        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            MailTextBox.Focus();
            // Selecting the prefilled address lets typing replace it at once.
            MailTextBox.SelectAll();
        }
    }

    public class UserEnterBoxViewModel : INotifyPropertyChanged_Plus
    {
        private string _mailAddress = "";

        public string MailAddress
        {
            get => _mailAddress;

            set
            {
                // Skips the notifications when the value is unchanged.
                if (_mailAddress == value) { return; }
                _mailAddress = value;

                CurrentPropertyDidChange();
                // CanClickOkButton has no setter of its own, so the inputs must announce its
                // change for bindings to re-read it.
                PropertyDidChangeForKey(nameof(CanClickOkButton));
            }
        }

        private string _licenseKey = "";        

        public string LicenseKey
        {
            get => _licenseKey;
            set
            {
                if (_licenseKey == value) { return; }
                _licenseKey = value;

                CurrentPropertyDidChange();
                PropertyDidChangeForKey(nameof(CanClickOkButton));
            }
        }

        /// <summary>
        /// Names the two inputs that CanClickOkButton is derived from.
        /// </summary>
        public IEnumerable<string> KeysForValuesAffectingCanClickOkButton =>
            [nameof(MailAddress), nameof(LicenseKey)];

        /// <summary>
        /// For example, "a@b" with a key of "  " gives false, because the key trims to length 0.
        /// </summary>
        public bool CanClickOkButton =>
            MailAddress.Contains("@") && MailAddress.Trim().Length > 0
            && LicenseKey.Trim().Length > 0;
    }
}
