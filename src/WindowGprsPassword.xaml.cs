/*
 * Collects a GPRS module serial and password from two text boxes and, on OK, writes both onto the
 * shared CommunicationHandler before closing with a true result; Cancel closes without touching
 * the handler.
 */
using System.Windows;
using System.Windows.Controls;

namespace Remoter
{
    /// <summary>
    /// Interaction logic for WindowGprsPassword.xaml
    /// </summary>
    public partial class WindowGprsPassword : Window
    {
        CommunicationHandler comHandler;

        public WindowGprsPassword(Window owner, CommunicationHandler comHandler)
        {
            InitializeComponent();
            this.Owner = owner;
            this.comHandler = comHandler;
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            // Both values are copied as typed, empty text included, with no validation.
            this.comHandler.GprsModuleSerial = this.tbxModuleSerial.Text;
            this.comHandler.GprsPassword     = this.tbxPw.Text;
            this.DialogResult = true;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
