/*
 * Creates the main window at startup, hands it a file path taken from the command line, and then
 * shows it.
 */
using System.Windows;

namespace AppV_DefConGroups
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        string OpenFileName = "";
        private void app_Startup(object sender, StartupEventArgs e)
        {
            var window = new MainWindow();

            if (e.Args.Length > 0)
            {
                // A first argument starting with - or / is treated as a switch, so the path comes
                // from the second argument; a switch given alone yields no path.
                if (e.Args[0].StartsWith("-") || e.Args[0].StartsWith("/"))
                {
                    if (e.Args.Length > 1)
                    {
                        OpenFileName = e.Args[1];
                    }
                }
                else
                    OpenFileName = e.Args[0];
            }

            window.CommandLineFileArgument = OpenFileName;
            window.Show();
        }
    }
}
