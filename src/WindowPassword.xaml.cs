/*
 * Asks for a password in a password box and, on OK, stores it as Password on the shared
 * CommunicationHandler and closes with a true result; Cancel closes without changing the handler.
 */
using System.Windows;
using System.Windows.Controls;

namespace Remoter
{
    /// <summary>
    /// Interaction logic for WindowPassword.xaml
    /// </summary>
    public partial class WindowPassword : Window
    {
        CommunicationHandler comHandler;

        public WindowPassword(Window owner, CommunicationHandler comHandler)
        {
            InitializeComponent();
            this.Owner = owner;
            this.comHandler = comHandler;
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            // Any text is accepted, including an empty one.
            this.comHandler.Password = this.pbPw.Password;
            this.DialogResult = true;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
