/*
 * Shows a dialog that closes itself with a false result twenty seconds after loading, unless it
 * has already closed. The timer is created in Window_Loaded and fires only once, because its
 * handler stops it and detaches itself before doing anything else.
 */
using System.Windows;
using System.Windows.Controls;

namespace Remoter
{
    /// <summary>
    /// Interaction logic for WindowModuleConfig.xaml
    /// </summary>
    public partial class WindowModuleConfig : Window
    {
        private System.Timers.Timer timer;
        private System.Timers.ElapsedEventHandler elapsedEventHandler;

        public WindowModuleConfig(Window owner)
        {
            InitializeComponent();
            this.Owner = owner;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            this.elapsedEventHandler = new System.Timers.ElapsedEventHandler(this.timer_Elapsed);
            // The interval is in milliseconds, so 20000 gives the 20-second timeout.
            this.timer = new System.Timers.Timer(20000);
            this.timer.Elapsed += this.elapsedEventHandler;
            this.timer.Start();
        }

        private void timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            this.timer.Stop();
            this.timer.Elapsed -= this.elapsedEventHandler;
            // System.Timers.Timer raises Elapsed on a thread-pool thread, so the window can only
            // be touched through its Dispatcher.
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new System.Windows.Threading.DispatcherOperationCallback(delegate
            {
                // Only a still-visible window gets the false result, which also closes it.
                if (this.IsVisible)
                {
                    this.DialogResult = false;
                }
                return null;
            }), new object[] { });
        }
    }
}
