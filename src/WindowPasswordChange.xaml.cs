/*
 * Collects the current password and a new one entered twice, and stores old and new on the shared
 * CommunicationHandler only if both new entries match and form a four-character numeric code.
 * Otherwise a translated message names the problem and the window stays open; Cancel closes
 * without changes.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Remoter
{
    /// <summary>
    /// Interaction logic for WindowPasswordChange.xaml
    /// </summary>
    public partial class WindowPasswordChange : Window
    {
        CommunicationHandler comHandler;

        public WindowPasswordChange(Window owner, CommunicationHandler comHandler)
        {
            InitializeComponent();
            this.Owner = owner;
            this.comHandler = comHandler;
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            string pw = this.pbPwNew.Password;
            // The match test runs first, so differing entries get the confirmation message even
            // when they also have the wrong length.
            if (pw.Equals(this.pbPwNew2.Password))
            {
                // The length test comes first so the index checks never run past a shorter string;
                // Char.IsNumber accepts any Unicode numeric character, not only 0 to 9.
                if (pw.Length == 4 && Char.IsNumber(pw,0) && Char.IsNumber(pw, 1) && Char.IsNumber(pw, 2) && Char.IsNumber(pw, 3))
                {
                    this.comHandler.OldPassword = this.pbPw.Password;
                    this.comHandler.NewPassword = this.pbPwNew.Password;
                    this.DialogResult = true;
                }
                else
                {
                    MessageBox.Show(LanguageManager.Translate.GetValue("msgPwLengthError", "Message"), LanguageManager.Translate.GetValue("msgChangePwTitle", "Message"));
                }
            }
            else
            {
                MessageBox.Show(LanguageManager.Translate.GetValue("msgPwConfError", "Message"), LanguageManager.Translate.GetValue("msgChangePwTitle", "Message"));
            }
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
