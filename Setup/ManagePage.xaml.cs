/*
 * Shows the activated licence and the service key, and keeps the settings file in step with the
 * shared Globals. On load it shows the saved logging choice and persists the current state at
 * once. It then reports the background service's status, starts the service if it is stopped, and
 * shows the generated app key. Settings are saved again when the application exits, which is how
 * the Save button works. Logging out releases the key, wipes local state and returns to LoginPage.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.ServiceProcess;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Windows.Threading;
using MiledexHelpers.DataConversionHelpers;
using MiledexHelpers.StringHelpers;
using CloudConnectorBase.Helpers;
using CloudConnectorBase.Model;
using Newtonsoft.Json.Linq;

namespace Setup
{
    /// <summary>
    /// Interaction logic for ManagePage.xaml
    /// </summary>
    public partial class ManagePage : Page
    {
        public ManagePage()
        {
            Loaded += ManagePage_Loaded;
            // Subscribing here ties saving to application exit for the page's lifetime; Shutdown
            // from the Save button relies on it.
            Application.Current.Exit += Current_Exit;
            InitializeComponent();

            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                NavigationWindow navWindow = Window.GetWindow(this) as NavigationWindow;
                if (navWindow != null)
                {
                    navWindow.ShowsNavigationUI = false;
                }

            }), DispatcherPriority.Loaded);
        }

        private void Current_Exit(object sender, ExitEventArgs e)
        {
            SaveSettings();
        }

        /// <summary>
        /// Writes the checkbox state and Globals to the settings JSON, first creating the folder
        /// and a one-time app key file. A null email or key becomes an empty string, and an expiry
        /// that was never set is DateTime.MinValue.
        /// </summary>
        private void SaveSettings()
        {
            var loggingDebug = logging_cb.IsChecked ?? false;
            var email = Globals.Email ?? "";
            var licenceKey = Globals.LicenceKey ?? "";
            var expiryDate = Globals.ExpiryDate;

            var installLoc =
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) +
                "\\DaltaFen";

            if (!Directory.Exists(installLoc)) Directory.CreateDirectory(installLoc);

            // The app key file is written only when absent, so the generated key and install date
            // stay fixed across later saves.
            if (!File.Exists(installLoc + "\\msad_appkey.json"))
            {
                var jsonAppKey = new JObject()
                {
                    ["appKey"] = SimpleTextHasher.GenerateApiKey(),
                    ["dateInstalled"] = WebDateTimeHelper.DateString(DateTime.UtcNow)
                };

                File.WriteAllText(
                    installLoc + "\\msad_appkey.json", jsonAppKey.ToString());
            }

            // Updating the parsed object keeps any other properties already in the file: an extra
            // field beside log, email, key and expire survives, while the else branch writes just
            // these four.
            if (File.Exists(installLoc + "\\msad_settings.json"))
            {
                var readText = File.ReadAllText(installLoc + "\\msad_settings.json");
                var jsonSettings = JObject.Parse(readText);

                jsonSettings["log"] = loggingDebug;
                jsonSettings["email"] = email;
                jsonSettings["key"] = licenceKey;
                jsonSettings["expire"] = expiryDate;
                File.WriteAllText(installLoc + "\\msad_settings.json", jsonSettings.ToString());
            }
            else
            {
                var jsonSettings = new JObject();
                jsonSettings["log"] = loggingDebug;
                jsonSettings["email"] = email;
                jsonSettings["key"] = licenceKey;
                jsonSettings["expire"] = expiryDate;
                File.WriteAllText(installLoc + "\\msad_settings.json", jsonSettings.ToString());
            }
        }

        private void ManagePage_Loaded(object sender, RoutedEventArgs e)
        {
            // Globals must already be filled by LoginPage, either from the saved file or from
            // activation, before this page loads.
            licenceTB.Text = Globals.LicenceKey;
            expiresTB.Text = Globals.ExpiryDate.ToShortDateString();

            var installLoc =
                        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) +
                        "\\DaltaFen";

            if (!Directory.Exists(installLoc)) Directory.CreateDirectory(installLoc);

            // The stored logging choice is shown before SaveSettings writes the checkbox back.
            if (File.Exists(installLoc + "\\msad_settings.json"))
            {
                var readText = File.ReadAllText(installLoc + "\\msad_settings.json");
                var json = JObject.Parse(readText);

                if (json["log"] != null)
                {
                    logging_cb.IsChecked = (bool)json["log"];
                }
            }

            // Saving here persists a fresh activation from LoginPage straight away, not only at
            // exit.
            SaveSettings();

            // The status is matched by exact service name; if no service matches, the label keeps
            // its markup value.
            ServiceController[] services = ServiceController.GetServices();
            foreach (var service in services)
            {
                if (service.ServiceName == "CmaMsadServ")
                {
                    switch (service.Status)
                    {
                        case ServiceControllerStatus.StartPending:
                            status_lbl.Content = "Starting..";
                            break;
                        case ServiceControllerStatus.PausePending:
                            status_lbl.Content = "Pausing..";
                            break;
                        case ServiceControllerStatus.Paused:
                            status_lbl.Content = "Paused";
                            break;
                        case ServiceControllerStatus.Running:
                            status_lbl.Content = "Running";
                            break;
                        case ServiceControllerStatus.ContinuePending:
                            status_lbl.Content = "Continuing..";
                            break;
                        case ServiceControllerStatus.StopPending:
                            status_lbl.Content = "Stopping..";
                            break;
                        case ServiceControllerStatus.Stopped:
                            status_lbl.Content = "Stopped";
                            // The label shows the status read here, so it still says Stopped after
                            // the start request is made.
                            ServiceHelper.StartService(service.ServiceName);
                            break;
                    }
                }
            }

            // The file is read back after SaveSettings has made sure it exists, and only a
            // non-empty appKey is shown.
            if (File.Exists(installLoc + "\\msad_appkey.json"))
            {
                var readText = File.ReadAllText(
                    installLoc + "\\msad_appkey.json");

                var json = JObject.Parse(readText);

                if((string)json["appKey"] != "")
                {
                    appkey_tb.Text = (string)json["appKey"];
                }
            }
        }

        private void save_btn_Click_1(object sender, RoutedEventArgs e)
        {
            // Shutdown raises Application.Exit, whose Current_Exit handler does the actual saving.
            Application.Current.Shutdown();
        }

        private void logout_btn_Click_1(object sender, RoutedEventArgs e)
        {
            var installLoc =
                        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) +
                        "\\DaltaFen";

            if (!Directory.Exists(installLoc)) Directory.CreateDirectory(installLoc);

            var postResult = LicenceHelper.Update(Globals.Email, Globals.LicenceKey, LicenceHelper.ActionType.Release);

            // When the release fails, nothing local is cleared, so the user stays signed in on
            // this page.
            if(postResult.StatusCode != HttpStatusCode.OK)
            {
                MessageBox.Show(postResult.Data.message, "Error releasing key", MessageBoxButton.OK);
                return;
            }

            Globals.Email = "";
            Globals.LicenceKey = "";
            Globals.ExpiryDate = DateTime.MinValue;

            // With the settings file gone, the new LoginPage finds nothing to restore and waits
            // for input.
            File.Delete(installLoc + "\\msad_settings.json");

            ServiceHelper.CheckStopService("CmaMsadServ");
            // This page is left for good: it no longer saves its settings at exit.
            Application.Current.Exit -= Current_Exit;

            var window = Window.GetWindow(this) as NavigationWindow;
            window.Navigate(new LoginPage());
        }

        private void copy_btn_Click_1(object sender, RoutedEventArgs e)
        {
            Clipboard.SetText(appkey_tb.Text);
            MessageBox.Show("The CloudConnector Key has been copied to your clipboard.", "Key Copied", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void logfiles_btn_Click_1(object sender, RoutedEventArgs e)
        {
            var installLoc =
                        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) +
                        "\\DaltaFen";

            if (!Directory.Exists(installLoc)) Directory.CreateDirectory(installLoc);

            if (Directory.Exists(installLoc + "\\log"))
            {
                // Starting a folder path opens it in the shell; nothing happens when the folder is
                // missing.
                Process.Start(installLoc + "\\log");
            }
        }
    }
}
