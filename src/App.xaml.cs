/*
 * Keeps the startup command-line arguments in the application's Properties under CmdLineArgs.
 */
namespace Remoter {
    using System.Windows;
    
	public partial class App : Application {

        private void Application_Startup(object sender, StartupEventArgs e) {
            Properties["CmdLineArgs"] = e.Args;
        }
    }
}
