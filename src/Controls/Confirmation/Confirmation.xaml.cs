using System;
using System.Windows;

namespace DeviceManager.WPF.Controls.Confirmation
{
    /// <summary>
    /// Interaction logic for Confirmation.xaml
    /// </summary>
    public partial class Confirmation : Window
    {
        //Variables
        private Action ConfrimationCallback;//This gets called when the confirm button has been clicked

        /// <summary>
        /// Constructor used for Confirmation window construction.
        /// </summary>
        /// <param name="confimationMessage">The message shown to the user.</param>
        /// <param name="confrimationCallback">This function points to, or creates a method that gets called when the confirm button is clicked.</param>
        public Confirmation(string title, string confimationMessage, Action confrimationCallback)
        {
            //Process Variables
            this.ConfrimationCallback = confrimationCallback;
            // InitializeComponent must run first, because the named controls such as
            // confimationMessageTextBox are null until the XAML has loaded.
            this.InitializeComponent();
            this.Title = title;
            this.confimationMessageTextBox.Text = confimationMessage;
        }

        private void confirmButton_Click(object sender, RoutedEventArgs e)
        {
            // The callback runs only once the check box is ticked. Otherwise the window stays open
            // and only a warning is shown.
            if (this.confirmCheckBox.IsChecked.Value)
            {
                // The callback runs before Close, so this dialog is still open while it runs. If
                // the callback throws, the window is not closed.
                ConfrimationCallback.Invoke(); 
                this.Close();
            }
            else
                MessageBox.Show("Please confirm before continuing!", "Confirmation Required", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        private void cancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
