/*
 * Hosts the page navigation and makes sure setup runs with administrator rights. Before anything
 * else it routes unhandled exceptions to a log writer. When the user is not an administrator it
 * relaunches itself elevated and exits, or explains how to do this by hand if the relaunch fails.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Principal;
using System.Windows;
using System.Windows.Navigation;

namespace Setup
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : NavigationWindow
    {
        public MainWindow()
        {
            try
            {
                // Registered before InitializeComponent, so exceptions thrown while loading the
                // window's markup are also written to a log file.
                AppDomain.CurrentDomain.UnhandledException +=
                    new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
                InitializeComponent();

                var isElevated =
                    new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole
                        .Administrator);
                if (!isElevated)
                {
                    var loc = Assembly.GetExecutingAssembly().Location;
                    // The runas verb asks Windows to start this same executable with elevation;
                    // this instance then exits so only the elevated copy continues.
                    var proc = new ProcessStartInfo {Verb = "runas", FileName = loc};
                    try
                    {
                        Process.Start(proc);
                        Environment.Exit(0);
                    }
                    catch (Exception)
                    {
                        // Reached when Process.Start throws, for example when the elevation prompt
                        // is declined.
                        MessageBox.Show(
                            "You are running this application without Windows Administrator rights. To run it, please do the following:" +
                            Environment.NewLine + Environment.NewLine +
                            "1. Hold down the 'Shift' key." + Environment.NewLine +
                            "2. Right-click the Application icon and select 'Run as Administrator'." +
                            Environment.NewLine + "3. When prompted 'Do you want to allow this app..' choose 'Yes'.",
                            "Not an Administrator");
                        Environment.Exit(0);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString(), "Error");
                Environment.Exit(1);
            }
        }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            var dLogLocation = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) +
                               "\\DaltaFen\\logs";

            if (!Directory.Exists(dLogLocation)) Directory.CreateDirectory(dLogLocation);

            // Each exception gets its own GUID-named text file, so repeated crashes do not
            // overwrite one another.
            File.WriteAllText(dLogLocation + "\\" + Guid.NewGuid() + ".txt", e.ExceptionObject.ToString());
        }
    }
}
