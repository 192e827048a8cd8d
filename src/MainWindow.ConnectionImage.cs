/*
 * Brings the main window's connection indicators (the animated picture, the connect button image,
 * and the status icon and label) in line with a mode string, and handles the connect button.
 * SetConnectionImage runs each control update through that control's Dispatcher.Invoke, so the
 * updates are applied on the UI thread. In the "pending" mode, the icons also depend on
 * isMapOpenedOffline and then on DeviceConnectionLive. The click handler disables the button,
 * saves LockCOMPort as "false", calls ReconnectDevice and then re-enables the button. Both methods
 * log exceptions through TuningFactory.LogError and do not rethrow them.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using TuningLibrary.BL.Methods;
using TuningLibrary.BL.Factories.Tuning;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Windows.Media.Animation;
using System.Runtime.Serialization.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace DeviceManager.WPF
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        #region Methods

        /// <summary>
        /// Matches mode without regard to case because of ToLower. A value other than the three
        /// cases changes nothing. A null mode throws inside the try, so the exception is logged,
        /// not raised. Dispatcher.Invoke is synchronous, so the caller waits until each update has
        /// run on the UI thread.
        /// </summary>
        public void SetConnectionImage(String mode)
        {
            try
            {
                switch (mode.ToLower())
                {
                    case "disconnected":
                        {
                            connectionPictureBox.Dispatcher.Invoke(new Action(() =>
                            {
                                BitmapImage image = new BitmapImage();
                                // UriSource must be set between BeginInit and EndInit, and the
                                // image only loads at EndInit.
                                image.BeginInit();
                                image.UriSource = new Uri("pack://application:,,,/DeviceManager.WPF;component/Resources/DisconnectedGif.gif");
                                image.EndInit();
                                // The WpfAnimatedGif attached property plays the GIF frames on the
                                // image control, which a plain Source assignment would not do.
                                WpfAnimatedGif.ImageBehavior.SetAnimatedSource(connectionPictureBox, image);
                                // The repeat behavior is first set to zero and then to Forever.
                                // The later call is the value that remains, so the GIF loops
                                // without end.
                                WpfAnimatedGif.ImageBehavior.SetRepeatBehavior(connectionPictureBox, new System.Windows.Media.Animation.RepeatBehavior(0));
                                WpfAnimatedGif.ImageBehavior.SetRepeatBehavior(connectionPictureBox, System.Windows.Media.Animation.RepeatBehavior.Forever);
                            }));

                            connectDeviceButtonImage.Dispatcher.Invoke(new Action(() =>
                            {
                                connectDeviceButtonImage.Source = new BitmapImage(new Uri("pack://application:,,,/DeviceManager.WPF;component/Resources/Disconnected32x32.png"));
                            }));

                            connectionStatusButtonImage.Dispatcher.Invoke(new Action(() =>
                            {
                                // Only this case and the offline branch of "pending" reset the
                                // label. The other paths leave its earlier text in place.
                                connectionStatusLabel.Content = "No device connected.";
                                connectionStatusButtonImage.Source = new BitmapImage(new Uri("pack://application:,,,/DeviceManager.WPF;component/Resources/Disconnected16x16.png"));
                            }));
                            break;

                        }
                    case "pending":
                        {
                            connectionPictureBox.Dispatcher.Invoke(new Action(() =>
                            {
                                BitmapImage image = new BitmapImage();
                                image.BeginInit();
                                image.UriSource = new Uri("pack://application:,,,/DeviceManager.WPF;component/Resources/PendingGif.gif");
                                image.EndInit();
                                WpfAnimatedGif.ImageBehavior.SetAnimatedSource(connectionPictureBox, image);
                                WpfAnimatedGif.ImageBehavior.SetRepeatBehavior(connectionPictureBox, new System.Windows.Media.Animation.RepeatBehavior(0));
                                WpfAnimatedGif.ImageBehavior.SetRepeatBehavior(connectionPictureBox, System.Windows.Media.Animation.RepeatBehavior.Forever);

                            }));

                            // An offline-opened map takes precedence over everything else in this
                            // case. The disconnected icons and label are shown even though the
                            // animation says pending. The return leaves the method, just as break
                            // would.
                            if (isMapOpenedOffline)
                            {
                                connectDeviceButtonImage.Dispatcher.Invoke(new Action(() =>
                                {
                                    connectDeviceButtonImage.Source = new BitmapImage(new Uri("pack://application:,,,/DeviceManager.WPF;component/Resources/Disconnected32x32.png"));
                                }));

                                connectionStatusButtonImage.Dispatcher.Invoke(new Action(() =>
                                {
                                    connectionStatusLabel.Content = "No device connected.";
                                    connectionStatusButtonImage.Source = new BitmapImage(new Uri("pack://application:,,,/DeviceManager.WPF;component/Resources/Disconnected16x16.png"));
                                }));
                                return;
                            }

                            // While a live connection is pending, the connect icons stay and only
                            // the animation changes to pending. The label is not touched.
                            if (DeviceConnectionLive)
                            {
                                connectDeviceButtonImage.Dispatcher.Invoke(new Action(() =>
                                {
                                    connectDeviceButtonImage.Source = new BitmapImage(new Uri("pack://application:,,,/DeviceManager.WPF;component/Resources/Connect32x32.png"));
                                }));

                                connectionStatusButtonImage.Dispatcher.Invoke(new Action(() =>
                                {
                                    connectionStatusButtonImage.Source = new BitmapImage(new Uri("pack://application:,,,/DeviceManager.WPF;component/Resources/Connect16x16.png"));
                                }));
                                return;
                            }

                            // Reached only when the map is not offline and no connection is live.
                            // The icons switch to disconnected, but the label keeps its current
                            // text.
                            connectDeviceButtonImage.Dispatcher.Invoke(new Action(() =>
                            {
                                connectDeviceButtonImage.Source = new BitmapImage(new Uri("pack://application:,,,/DeviceManager.WPF;component/Resources/Disconnected32x32.png"));
                            }));

                            connectionStatusButtonImage.Dispatcher.Invoke(new Action(() =>
                            {
                                connectionStatusButtonImage.Source = new BitmapImage(new Uri("pack://application:,,,/DeviceManager.WPF;component/Resources/Disconnected16x16.png"));
                            }));

                            break;
                        }
                    case "connected":
                        {
                            connectionPictureBox.Dispatcher.Invoke(new Action(() =>
                            {
                                BitmapImage image = new BitmapImage();
                                image.BeginInit();
                                image.UriSource = new Uri("pack://application:,,,/DeviceManager.WPF;component/Resources/ConnectedGif.gif");
                                image.EndInit();
                                WpfAnimatedGif.ImageBehavior.SetAnimatedSource(connectionPictureBox, image);
                                WpfAnimatedGif.ImageBehavior.SetRepeatBehavior(connectionPictureBox, new System.Windows.Media.Animation.RepeatBehavior(0));
                                WpfAnimatedGif.ImageBehavior.SetRepeatBehavior(connectionPictureBox, System.Windows.Media.Animation.RepeatBehavior.Forever);
                            }));

                            // The "connected" case sets the connect icons but never writes
                            // connectionStatusLabel. Whatever text is already there stays.
                            connectDeviceButtonImage.Dispatcher.Invoke(new Action(() =>
                            {
                                connectDeviceButtonImage.Source = new BitmapImage(new Uri("pack://application:,,,/DeviceManager.WPF;component/Resources/Connect32x32.png"));
                            }));

                            connectionStatusButtonImage.Dispatcher.Invoke(new Action(() =>
                            {
                                connectionStatusButtonImage.Source = new BitmapImage(new Uri("pack://application:,,,/DeviceManager.WPF;component/Resources/Connect16x16.png"));
                            }));
                            break;
                        }

                }

            }
            catch (Exception ex)
            {


                // ex.ToString() writes the exception type, message and stack trace into the log.
                TuningFactory.LogError("An error occured setting the connection status images. Error: " + ex.ToString());
            }
        }



        private void connectDeviceButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // BeginInvoke at ApplicationIdle priority only queues this update. Because the
                // handler runs on the UI thread, the new text appears after the handler,
                // ReconnectDevice included, has returned and the dispatcher has gone idle.
                statusLabel.Dispatcher.BeginInvoke(new Action(() =>
                {
                    statusLabel.Content = "No device connected";
                }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);

                // Disabling the button blocks repeated clicks while ReconnectDevice runs
                // synchronously inside this handler.
                connectDeviceButton.IsEnabled = false;
                // Stores the string "false" under LockCOMPort before the reconnect call starts.
                ConfigurationMethods.SaveSettings("LockCOMPort", "false");

                ReconnectDevice();

            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured during the connect device button click event. Error: " + ex.ToString());
            }

            // This line sits outside the try block, so it runs whether ReconnectDevice succeeds or
            // its exception was caught and logged. A failed reconnect therefore never leaves the
            // button disabled.
            connectDeviceButton.IsEnabled = true;
        }


        #endregion Methods
    }
}
