/*
 * Accepts a SIM PIN only when it is exactly four ASCII digits, then stores it as SimPin on the
 * shared CommunicationHandler and closes with a true result. Any other input leaves the dialog
 * open without a message; Cancel closes without changes.
 */
using System.Windows;
using System.Windows.Controls;

namespace Remoter
{
    /// <summary>
    /// Interaction logic for WindowSimPassword.xaml
    /// </summary>
    public partial class WindowSimPassword : Window
    {
        CommunicationHandler comHandler;

        public WindowSimPassword(Window owner, CommunicationHandler comHandler)
        {
            InitializeComponent();
            this.Owner = owner;
            this.comHandler = comHandler;
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            if(this.pbPw.Password.Length == 4)
            {
                bool correct = true;
                for (int i = 0; i < 4; i++)
                {
                    // 0x30 to 0x39 are the character codes of '0' to '9'; the first character
                    // outside that range ends the scan.
                    if (this.pbPw.Password[i] < 0x30 || this.pbPw.Password[i] > 0x39)
                    {
                        correct = false;
                        break;
                    }
                }
                if (correct)
                {
                    this.comHandler.SimPin = this.pbPw.Password;
                    this.DialogResult = true;
                }
            }
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
