/*
 * Activates or restores the licence before the manage page is shown. On load, a saved settings
 * file with a non-blank key fills the shared Globals and, if the licence has not yet expired, goes
 * straight to ManagePage. Otherwise the user types an email and key, which are sent for
 * activation. Success copies the result into Globals and moves on to ManagePage, which persists
 * it.
 */
using System;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Newtonsoft.Json.Linq;
using RestSharp;
using CloudConnectorBase.Model;
using System.IO;
using System.Windows.Threading;
using CloudConnectorBase.Helpers;

namespace Setup
{
    /// <summary>
    /// Interaction logic for LoginPage.xaml
    /// </summary>
    public partial class LoginPage : Page
    {
        public LoginPage()
        {
            try
            {
                InitializeComponent();

                Loaded += LoginPage_Loaded;

                // The page is not yet hosted while the constructor runs, so finding its
                // NavigationWindow is deferred to Loaded priority; if the host is not a
                // NavigationWindow, nothing is hidden.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    NavigationWindow navWindow = Window.GetWindow(this) as NavigationWindow;
                    if (navWindow != null)
                    {
                        navWindow.ShowsNavigationUI = false;
                    }

                }), DispatcherPriority.Loaded);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString(), "Error");
                Environment.Exit(1);
            }
        }

        private void LoginPage_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                var installLoc = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) +
                         "\\DaltaFen";

                if (File.Exists(installLoc + "\\msad_settings.json"))
                {
                    var readText = File.ReadAllText(installLoc + "\\msad_settings.json");
                    var json = JObject.Parse(readText);
                    // A settings file whose key is missing or blank, e.g. {"key":""}, is deleted
                    // and the form stays up for fresh entry.
                    if (json["key"] == null || string.IsNullOrWhiteSpace((string) json["key"]))
                    {
                        File.Delete(installLoc + "\\msad_settings.json");
                        return;
                    }

                    var email = (string) json["email"];
                    var key = (string) json["key"];
                    // The explicit cast throws if expire is missing or not a date, which lands in
                    // the catch below and ends the process.
                    var settingsDateInstalled = (DateTime) json["expire"];
                    Globals.Email = email;
                    Globals.LicenceKey = key;
                    Globals.ExpiryDate = settingsDateInstalled;

                    // An expired licence only shows a notice; the values stay in Globals and the
                    // form remains for a new key.
                    if (Globals.ExpiryDate < DateTime.UtcNow)
                    {
                        MessageBox.Show(
                            $"Your licence expired on {Globals.ExpiryDate}, please enter a new key or contact Contoso support.",
                            "Licence Expired", MessageBoxButton.OK);
                    }
                    else
                    {
                        var window = Window.GetWindow(this) as NavigationWindow;
                        window.Navigate(new ManagePage());
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString(), "Error");
                Environment.Exit(1);
            }
        }

        private void Login_btn_OnClick(object sender, RoutedEventArgs e)
        {
            // The email is checked before the key, and the first empty one stops the click before
            // any activation request is made.
            if (email_tb.Text == "")
            {
                MessageBox.Show("Email address has to be filled out.", "Validation Error", MessageBoxButton.OK);
                return;
            }

            if (String.IsNullOrWhiteSpace(pw_tb.Text))
            {
                MessageBox.Show("Licence key has to be filled out.", "Validation Error", MessageBoxButton.OK);
                return;
            }

            var postResult = LicenceHelper.Update(email_tb.Text, pw_tb.Text, LicenceHelper.ActionType.Activate);
            if (postResult.StatusCode == HttpStatusCode.OK)
            {
                Globals.Email = email_tb.Text;
                Globals.LicenceKey = pw_tb.Text;
                // The expiry comes from the activation response, not the form; it reaches disk
                // when ManagePage loads and calls SaveSettings.
                Globals.ExpiryDate = postResult.Data.data.ExpiryDate;

                MessageBox.Show("Licence was successfully activated!", "Licence Activated", MessageBoxButton.OK);
                var window = Window.GetWindow(this) as NavigationWindow;
                window.Navigate(new ManagePage());
            }
            else
            {
                // The failure text is the response's message field or, when that is null, the
                // Message property of the raw JSON body.
                JToken responseToken = postResult.Data.message ?? JObject.Parse(postResult.Content)["Message"];
                MessageBox.Show($"Licence failed to activate. Message: {responseToken}", "Licence Activation Failed", MessageBoxButton.OK);
            }
        }
    }
}
