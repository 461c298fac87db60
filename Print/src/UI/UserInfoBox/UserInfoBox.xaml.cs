/*
 * The user info box: shows the mail address and license key stored in UserInfo.Default, read-only.
 */
using System.Windows.Controls;

namespace Print.UI.UserInfoBox;

public static class UserInfoBoxLocalize
{
    public static string Label_Mail => LocalizableTable.Interface["UserInfoBox.Label.Mail"];

    public static string Label_LicenseKey => LocalizableTable.Interface["UserInfoBox.Label.LicenseKey"];
}

public partial class UserInfoBox : UserControl
{
    public UserInfoBox()
    {
        InitializeComponent();
        MailTextBox.Text = UserInfo.Default.Mail;
        LicenseKeyTextBox.Text = UserInfo.Default.LKey;
    }
}
