/*
 * Collects a batch number, asks for confirmation, then passes the number to the caller's serialise
 * callback. startButton_Click validates the number, stores it as LastUsedBatchNumber and opens a
 * modal Confirmation window whose confirm action is continueCallback. continueCallback hides this
 * window and invokes serialiseDeviceCallback with the parsed number. Key filtering limits the text
 * box to digits and editing keys, and every close runs the close callback from the Closing event.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TuningLibrary.BL.Entities.Product;
using TuningLibrary.BL.Factories.Tuning;
using TuningLibrary.BL.Methods;

namespace DeviceManager.WPF.Controls.Serailise
{
    /// <summary>
    /// Interaction logic for Serialise.xaml
    /// </summary>
    public partial class Serialise : Window
    {
        private Action CloseDeviceSerialisationCallback;
        private Action<int> SerialiseDeviceCallback;
        /// <summary>
        /// Supplies the four serial number parts shown in the confirmation message.
        /// </summary>
        private ProductV4 ProductInfo;

        public Serialise(Action<int> serialiseDeviceCallback, Action closeDeviceSerialisationCallback, ProductV4 productInfo)
        {
            this.InitializeComponent();
            this.SerialiseDeviceCallback = serialiseDeviceCallback;
            this.CloseDeviceSerialisationCallback = closeDeviceSerialisationCallback;
            this.ProductInfo = productInfo;

            this.batchNumberTextBox.Text = "";
            this.batchNumberTextBox.Focus();
        }

        private void startButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // TryParse rejects empty, non-numeric or out-of-range text such as "3000000000",
                // and zero is rejected separately; "007" parses to 7 and passes.
                if (!int.TryParse(this.batchNumberTextBox.Text, out int batchNumber) || batchNumber == 0)
                    MessageBox.Show("The batch number entered is not valid!", "Invalid Serial Number", MessageBoxButton.OK, MessageBoxImage.Warning);
                else
                {
                    string confimationTitle = "Confrimation";
                    // Parts are shown highest first, each padded to three digits, e.g. parts 3, 2,
                    // 1, 0 holding 1, 23, 4 and 56 give "001 023 004 056".
                    string confimationMessage = "You are about to serialise the device.(Serial Number: " + ProductInfo.DeviceSerialNumber3.ToString().PadLeft(3, '0') + " " +
                        this.ProductInfo.DeviceSerialNumber2.ToString().PadLeft(3, '0') + " " + this.ProductInfo.DeviceSerialNumber1.ToString().PadLeft(3, '0') + " " +
                        this.ProductInfo.DeviceSerialNumber0.ToString().PadLeft(3, '0') + "). By doing this you confirm that the device is tested (Device Test One) and that all functionality is working. Are you sure you want to continue?";

                    // The trimmed text is saved before the dialog opens, so it is kept even when
                    // the confirmation is cancelled.
                    ConfigurationMethods.SaveSettings("LastUsedBatchNumber", this.batchNumberTextBox.Text.Trim());
                    // ShowDialog blocks until the confirmation closes; continueCallback runs from
                    // its confirm button while the dialog is still open.
                    Confirmation.Confirmation confirmationPopup = new Confirmation.Confirmation(confimationTitle, confimationMessage, continueCallback) { Owner = this };
                    confirmationPopup.ShowDialog();
                }
            }
            catch (Exception ex)
            {
                // Makes this window visible again before logging, in case it was hidden before the
                // error.
                this.Show();
                TuningFactory.LogError("An error occured on the start device serailising button. Error: " + ex.ToString());              
            }
        }

        /// <summary>
        /// Public because it is passed to Confirmation as its Action. The text was already
        /// validated by startButton_Click, so Convert.ToInt32 gets a non-zero integer. If the
        /// callback throws, the error is logged and shown while this window stays hidden.
        /// </summary>
        public void continueCallback()
        {
            try
            {
                this.Hide();
                SerialiseDeviceCallback.Invoke(Convert.ToInt32(this.batchNumberTextBox.Text));
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured on the callback method of the device serialising button. Error: " + ex.ToString());
                MessageBox.Show("An error occured starting the serialisation process. Please try again", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void cancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Setting Handled to true drops the key, so only digit keys on either row, arrows,
        /// Backspace and Delete reach the text box; letters, Tab and Enter are dropped.
        /// </summary>
        private void batchNumberTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Back:
                case Key.Left:
                case Key.Up:
                case Key.Right:
                case Key.Down:
                case Key.Delete:
                case Key.D0:
                case Key.D1:
                case Key.D2:
                case Key.D3:
                case Key.D4:
                case Key.D5:
                case Key.D6:
                case Key.D7:
                case Key.D8:
                case Key.D9:
                case Key.NumPad0:
                case Key.NumPad1:
                case Key.NumPad2:
                case Key.NumPad3:
                case Key.NumPad4:
                case Key.NumPad5:
                case Key.NumPad6:
                case Key.NumPad7:
                case Key.NumPad8:
                case Key.NumPad9:
                    {
                        e.Handled = false;
                        break;
                    }

                default:
                    {
                        e.Handled = true;
                        break;
                    }
            }
        }

        /// <summary>
        /// Hide in continueCallback does not raise Closing, so this callback runs only on a real
        /// close.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            this.CloseDeviceSerialisationCallback.Invoke();
        }
    }
}
