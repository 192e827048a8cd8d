/*
 * Shows a sign-in window that sends the typed email address and password to the portal's login
 * address and reads the JSON reply as a User. The result goes back to the caller through
 * setSessionLoginUserDetails: the user when the login is accepted, or null when it is rejected,
 * the reply is not OK, or an exception is thrown. The caller's language dictionary supplies every
 * message string shown here. Closing the window by any route runs the close callback from the
 * Closed event.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Windows;
using TuningLibrary.BL.Factories.Tuning;
using DeviceManager.WPF.Entities.User;
using TuningLibrary.BL.Methods;

namespace DeviceManager.WPF.Controls.Login
{
    /// <summary>
    /// Interaction logic for Login.xaml
    /// </summary>
    public partial class Login : Window
    {
        /// <summary>
        /// Receives the signed-in user on success, or null on every failure path.
        /// </summary>
        private Action<User> SetSessionLoginUserDetails;
        private Action CloseLoginWindowCallback;
        private string PortalURL;

        public Login(Action<User> setSessionLoginUserDetails, Action closeLoginWindowCallback, string rememberMeEmailAddress, string portalURL, ResourceDictionary language)
        {
            this.InitializeComponent();
            // Merging the caller's dictionary lets the FindResource calls below find keys such as
            // invalidLoginMessage; FindResource throws when a key is missing.
            this.Resources.MergedDictionaries.Add(language);

            this.PortalURL = portalURL;
            this.SetSessionLoginUserDetails = setSessionLoginUserDetails;
            this.CloseLoginWindowCallback = closeLoginWindowCallback;

            // A remembered address is pre-filled and focus moves to the password box; a null or
            // empty one leaves focus on the email box.
            if (rememberMeEmailAddress != null && rememberMeEmailAddress != "")
            {
                this.emailAddressTextBox.Text = rememberMeEmailAddress;
                this.passwordTextBox.Focus();
            }
            else
                this.emailAddressTextBox.Focus();
        }

        private void cancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void loginButton_Click(object sender, RoutedEventArgs e)
        {
            //Login the user            
            try
            {
                this.loggingInInfoPanel.Visibility = Visibility.Visible;

                // Escaping both values keeps characters such as & or + from splitting the query,
                // e.g. a password "a&b" is sent as "a%26b".
                var httpWebRequest = (HttpWebRequest)WebRequest.Create(this.PortalURL + "/login?" + "emailAddress=" + Uri.EscapeDataString(this.emailAddressTextBox.Text) + "&password=" + Uri.EscapeDataString(this.passwordTextBox.Password) + "&systemIDBit=2"); 

                // GetResponse throws a WebException for error statuses, so those end in the catch
                // block; the else branch below only sees other non-200 replies.
                var httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();

                if(httpResponse.StatusCode == HttpStatusCode.OK)
                {
                    using (var resStream = new StreamReader(httpResponse.GetResponseStream(), Encoding.UTF8))
                    {
                        var loginUserDetails = JsonConvert.DeserializeObject<User>(resStream.ReadToEnd());

                        // A login counts only when the body parses to a non-null User flagged
                        // IsLoggedOn with a positive UserID; a body of "null" or a UserID of 0
                        // takes the invalid path.
                        if(loginUserDetails != null && loginUserDetails.IsLoggedOn && loginUserDetails.UserID > 0)
                        {
                            // The user is handed over before Close, so the Closed callback runs
                            // after the session details are set.
                            this.SetSessionLoginUserDetails.Invoke(loginUserDetails);
                            this.Close();
                        }
                        else
                        {
                            this.SetSessionLoginUserDetails.Invoke(null);
                            MessageBox.Show((string)this.FindResource("invalidLoginMessage"), (string)this.FindResource("invalidLoginTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
                        }
                        
                    }                    
                }
                else
                {
                    httpResponse.Close();
                    this.SetSessionLoginUserDetails.Invoke(null);
                    MessageBox.Show((string)this.FindResource("loginInternetConnectionMessage"), (string)this.FindResource("internetConnectionTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
                }

                // MessageBox.Show blocks, so on a failure the panel stays visible until the
                // message is dismissed.
                this.loggingInInfoPanel.Visibility = Visibility.Collapsed;                    
            }
            catch(Exception ex)
            {
                (ex as WebException)?.Response?.Close();
                // Any exception is reported as an invalid login rather than a connection problem,
                // after any error response has been closed.
                this.loggingInInfoPanel.Visibility = Visibility.Collapsed;
                MessageBox.Show((string)this.FindResource("invalidLoginMessage"), (string)this.FindResource("invalidLoginTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
                TuningFactory.LogError("An error occured during the login procedure. Error: " + ex.ToString());
                this.SetSessionLoginUserDetails.Invoke(null);
            }
        }

        /// <summary>
        /// Closed fires for cancel, successful login and the title bar button alike.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            this.CloseLoginWindowCallback.Invoke();
        }
    }
}
