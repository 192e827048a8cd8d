/*
 * Classifies, migrates, recovers or upgrades the connected device for two product-info generations
 * (V3 and V4), watches whether the portal web service answers, and zeroes the live telemetry
 * values. Both classification methods follow the same path. They pause the device connection
 * thread, build a classification payload from ConnectedDeviceDetails and the product info, and
 * send it over serial. They accept a reply whose first byte is 249, record the result on the
 * portal, and then read setup data and product info back into shared state to refresh the window.
 * Every UI change goes through Dispatcher.Invoke, so these methods are meant to run on worker
 * threads.
 */
namespace DeviceManager.WPF
{
	using Newtonsoft.Json;
	using System;
	using System.Globalization;
	using System.IO;
	using System.Net;
	using System.Text;
	using System.Threading;
	using System.Windows;
	using System.Windows.Media;
	using TuningLibrary.BL.Entities.Command;
	using TuningLibrary.BL.Entities.Product;
	using TuningLibrary.BL.Entities.Security;
	using TuningLibrary.BL.Enum.Shared;
	using TuningLibrary.BL.Factories.Tuning;
	using DeviceManager.WPF.Methods;

	public partial class MainWindow : Window
	{
		/// <summary>
		/// Runs the whole classification sequence for V3 product info and reports the outcome in
		/// message boxes instead of returning it. isAssign takes precedence over isRecovery in
		/// every message, and when both are false the operation is treated as an upgrade. mode only
		/// picks the assign label: 0 shows "Classifying" and 1 shows "Migrating". Any other mode
		/// leaves the panel text as it was. logUserID is only forwarded to the portal.
		/// </summary>
		public void DoDeviceClassificationV3(int logUserID, int mode, bool isAssign, bool isRecovery)
		{
			try
			{
				// Raises the shared pause flag and waits 400 ms before any serial traffic. The
				// flag is cleared only at the very end of the method, after both the normal path
				// and the catch block.
				this.PauseDeviceConnectionThread = true;
				Thread.Sleep(400);
				// Dispatcher.Invoke is synchronous, so the label is updated before the payload is
				// built.
				this.Dispatcher.Invoke(new Action(delegate()
				{
					if (isAssign)
					{
						if (mode == 0)
						{
							this.loadingPleaseWaitPanelText.Text = "Classifying device...";
							return;
						}
						if (mode == 1)
						{
							this.loadingPleaseWaitPanelText.Text = "Migrating device...";
						}
					}
					else
					{
						if (isRecovery)
						{
							this.loadingPleaseWaitPanelText.Text = "Recovering device...";
							return;
						}
						this.loadingPleaseWaitPanelText.Text = "Upgrading device...";
					}
				}));
				// The payload comes from the current ConnectedDeviceDetails and ProductInfoV3, so
				// both must already be loaded. A null result stops the sequence before anything is
				// sent to the device.
				byte[] classificationData = TuningLibrary.BL.Methods.SharedDeviceMethods.BuildClassificationV3(this.ConnectedDeviceDetails, this.ProductInfoV3);
				if (classificationData == null)
				{
					this.Dispatcher.Invoke(new Action(delegate()
					{
						if (isAssign)
						{
							System.Windows.MessageBox.Show(Application.Current.MainWindow, "The device was not classified successfully. Please try again", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
							return;
						}
						if (isRecovery)
						{
							System.Windows.MessageBox.Show(Application.Current.MainWindow, "The device was not recovered successfully. Please try again", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
							return;
						}
						System.Windows.MessageBox.Show(Application.Current.MainWindow, "The device was not upgraded successfully. Please try again", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
					}));
				}
				else
				{
					Command newCommand = new Command(CommandType.DeviceClassification, classificationData);
					// The reply is the raw byte array returned by the device. The Bluetooth device
					// and delay settings are taken from the view model on each call.
					byte[] writeResult = this.connectionFactory.WriteToSerial(newCommand, this.ApplicationDataViewModel.BluetoothDevice, this.ApplicationDataViewModel.BluetoothDeviceDelay);
					// Accepts the write only if the reply is non-empty and its first byte is 249.
					// A null reply, an empty reply, or any other leading byte ends the sequence
					// with a failure message and no portal call.
					if (writeResult == null || writeResult.Length == 0 || writeResult[0] != 249)
					{
						this.Dispatcher.Invoke(new Action(delegate()
						{
							if (isAssign)
							{
								System.Windows.MessageBox.Show(Application.Current.MainWindow, "The device classification failed due to no classification initiation code returned. Please try again.", "Failure", MessageBoxButton.OK, MessageBoxImage.Exclamation);
								return;
							}
							if (isRecovery)
							{
								System.Windows.MessageBox.Show(Application.Current.MainWindow, "The device recovery failed due to no upgrade initiation code returned. Please try again.", "Failure", MessageBoxButton.OK, MessageBoxImage.Exclamation);
								return;
							}
							System.Windows.MessageBox.Show(Application.Current.MainWindow, "The device upgrade failed due to no upgrade initiation code returned. Please try again.", "Failure", MessageBoxButton.OK, MessageBoxImage.Exclamation);
						}));
					}
					else
					{
						this.Dispatcher.Invoke(new Action(delegate()
						{
							this.loadingPleaseWaitPanelText.Text = "Updating Database...";
						}));
						// A plain GET to the portal. Its query carries only the device ID and the
						// user ID, so assign, recovery and upgrade all make the same call in V3.
						// HttpWebRequest.GetResponse throws for error status codes, so those cases
						// reach the catch block rather than the else branch below.
						HttpWebRequest httpWebRequest = WebRequest.Create(this.PortalWCFUrl + "/classifyDevice?deviceID=" + this.ConnectedDeviceDetails.DeviceID.ToString() + "&logUserID=" + logUserID.ToString()) as HttpWebRequest;
						HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
						// Reaching the else branch means the device already accepted the command
						// but the portal status was not OK. That is why its messages say the
						// operation succeeded without being recorded.
						if (httpWebResponse.StatusCode == HttpStatusCode.OK)
						{
							using (StreamReader streamReader = new StreamReader(httpWebResponse.GetResponseStream(), Encoding.Default))
							{
								// The body must be a JSON boolean. false means the portal refused,
								// and the user gets the same error as a failed build even though
								// the device already took the command.
								if (JsonConvert.DeserializeObject<bool>(streamReader.ReadToEnd()))
								{
									// Resets the panel text and the status label and empties
									// this.commands, before the device is read back.
									this.Dispatcher.Invoke(new Action(delegate()
									{
										this.loadingPleaseWaitPanelText.Text = "Loading, Please wait...";
										this.statusLabel.Content = "Save was successful.";
										this.commands.Clear();
									}));
									// Waits two seconds, then reads the device's new setup table.
									// Both steps run on this worker thread, not on the UI thread.
									Thread.Sleep(2000);
									byte[] deviceNewSetupData = this.connectionFactory.ReadSetupDataTable();
									if (deviceNewSetupData != null && deviceNewSetupData.Length != 0)
									{
										this.SetupTableData = DeviceMethods.ReadSetupTableFromByte(deviceNewSetupData);
										// Replaces the shared SetupTableData and ProductInfoV3
										// with fresh reads. The true argument is what this V3 path
										// passes to ReadProductInfoData; the V4 path passes false.
										this.ProductInfoV3 = TuningLibrary.BL.Methods.SharedDeviceMethods.ReadProductInfoDataFromByteArrayV3(TuningLibrary.BL.Methods.SharedDeviceMethods.ReadProductInfoData(this.connectionFactory, true));
										this.Dispatcher.Invoke(new Action(delegate()
										{
											// Product details are processed before the
											// connected-device view is reloaded, and the success
											// message is shown only after both are done.
											this.ProcessProductDetailsV3(this.ProductInfoV3, "");
											this.LoadConnectedDeviceDetails(deviceNewSetupData);
											if (isAssign)
											{
												System.Windows.MessageBox.Show(Application.Current.MainWindow, "The device was classified successfully", "Success", MessageBoxButton.OK, MessageBoxImage.Asterisk);
												return;
											}
											if (isRecovery)
											{
												System.Windows.MessageBox.Show(Application.Current.MainWindow, "The device was recovered successfully", "Success", MessageBoxButton.OK, MessageBoxImage.Asterisk);
												return;
											}
											System.Windows.MessageBox.Show(Application.Current.MainWindow, "The device was upgraded successfully", "Success", MessageBoxButton.OK, MessageBoxImage.Asterisk);
										}));
									}
									else
									{
										// This runs when the setup table came back null or empty.
										// Product info is then re-read inside the dispatcher call,
										// on the UI thread, and the empty or null setup array is
										// still passed to LoadConnectedDeviceDetails before screen
										// access is recalculated.
										this.Dispatcher.Invoke(new Action(delegate()
										{
											System.Windows.MessageBox.Show(Application.Current.MainWindow, "The device setup data was not read after the operation. Please reconnect your device!", "Warning", MessageBoxButton.OK, MessageBoxImage.Exclamation);
											this.ProductInfoV3 = TuningLibrary.BL.Methods.SharedDeviceMethods.ReadProductInfoDataFromByteArrayV3(TuningLibrary.BL.Methods.SharedDeviceMethods.ReadProductInfoData(this.connectionFactory, true));
											this.ProcessProductDetailsV3(this.ProductInfoV3, "");
											this.LoadConnectedDeviceDetails(deviceNewSetupData);
											this.SetScreenAccess();
										}));
									}
								}
								else
								{
									this.Dispatcher.Invoke(new Action(delegate()
									{
										if (isAssign)
										{
											System.Windows.MessageBox.Show(Application.Current.MainWindow, "The device was not classified successfully. Please try again", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
											return;
										}
										if (isRecovery)
										{
											System.Windows.MessageBox.Show(Application.Current.MainWindow, "The device was not recovered successfully. Please try again", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
											return;
										}
										System.Windows.MessageBox.Show(Application.Current.MainWindow, "The device was not upgraded successfully. Please try again", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
									}));
								}
							}
						}
						else
						{
							this.Dispatcher.Invoke(new Action(delegate()
							{
								if (isAssign)
								{
									System.Windows.MessageBox.Show(Application.Current.MainWindow, "The device was classified successfully but not updated on the portal. Please contact manufacurer to confirm!", "Internet Access", MessageBoxButton.OK, MessageBoxImage.Exclamation);
									return;
								}
								if (isRecovery)
								{
									System.Windows.MessageBox.Show(Application.Current.MainWindow, "The device was recovered successfully but not updated on the portal. Please contact manufacurer to confirm!", "Internet Access", MessageBoxButton.OK, MessageBoxImage.Exclamation);
									return;
								}
								System.Windows.MessageBox.Show(Application.Current.MainWindow, "The device was upgraded successfully but not updated on the portal. Please contact manufacurer to confirm!", "Internet Access", MessageBoxButton.OK, MessageBoxImage.Exclamation);
							}));
						}
						// Runs only on the normal path. If an exception is thrown after
						// GetResponse, this Close is skipped.
						httpWebResponse.Close();
					}
				}
			}
			catch (Exception ex)
			{
				// Handles any exception from the payload build, the serial write, the portal
				// request, JSON parsing or the readback. It shows an error and logs the full
				// exception text under a message matched to the operation.
				this.Dispatcher.Invoke(new Action(delegate()
				{
					if (isAssign)
					{
						System.Windows.MessageBox.Show(Application.Current.MainWindow, "The device was not classified successfully. Please try again", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
						TuningFactory.LogError("An error occured starting the classification of the device. Error: " + ex.ToString());
						return;
					}
					if (isRecovery)
					{
						System.Windows.MessageBox.Show(Application.Current.MainWindow, "The device was not recovered successfully. Please try again", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
						TuningFactory.LogError("An error occured starting the recovering of the device. Error: " + ex.ToString());
						return;
					}
					System.Windows.MessageBox.Show(Application.Current.MainWindow, "The device was not upgraded successfully. Please try again", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
					TuningFactory.LogError("An error occured starting the upgrade of the device. Error: " + ex.ToString());
				}));
			}
			// Resumes the device connection thread whichever branch ran above.
			this.PauseDeviceConnectionThread = false;
		}

		/// <summary>
		/// The V4 counterpart of DoDeviceClassificationV3, with the same flags, messages and pause
		/// handling. It differs in three ways: it builds the payload from ProductInfoV4, sends the
		/// device serial number and an upgrade flag to a V4 portal endpoint, and expects a
		/// structured integer response instead of a bare boolean.
		/// </summary>
		public void DoDeviceClassificationV4(int logUserID, int mode, bool isAssign, bool isRecovery)
		{
			try
			{
				this.PauseDeviceConnectionThread = true;
				Thread.Sleep(400);
				this.Dispatcher.Invoke(new Action(delegate()
				{
					if (isAssign)
					{
						if (mode == 0)
						{
							this.loadingPleaseWaitPanelText.Text = "Classifying device...";
							return;
						}
						if (mode == 1)
						{
							this.loadingPleaseWaitPanelText.Text = "Migrating device...";
						}
					}
					else
					{
						if (isRecovery)
						{
							this.loadingPleaseWaitPanelText.Text = "Recovering device...";
							return;
						}
						this.loadingPleaseWaitPanelText.Text = "Upgrading device...";
					}
				}));
				// A null payload aborts the sequence before any serial write, exactly as in V3.
				byte[] classificationData = TuningLibrary.BL.Methods.SharedDeviceMethods.BuildClassificationV4(this.ConnectedDeviceDetails, this.ProductInfoV4);
				if (classificationData == null)
				{
					this.Dispatcher.Invoke(new Action(delegate()
					{
						if (isAssign)
						{
							System.Windows.MessageBox.Show(Application.Current.MainWindow, "The device was not classified successfully. Please try again", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
							return;
						}
						if (isRecovery)
						{
							System.Windows.MessageBox.Show(Application.Current.MainWindow, "The device was not recovered successfully. Please try again", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
							return;
						}
						System.Windows.MessageBox.Show(Application.Current.MainWindow, "The device was not upgraded successfully. Please try again", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
					}));
				}
				else
				{
					Command newCommand = new Command(CommandType.DeviceClassification, classificationData);
					byte[] writeResult = this.connectionFactory.WriteToSerial(newCommand, this.ApplicationDataViewModel.BluetoothDevice, this.ApplicationDataViewModel.BluetoothDeviceDelay);
					// Same acceptance rule as V3: the first reply byte must be 249.
					if (writeResult == null || writeResult.Length == 0 || writeResult[0] != 249)
					{
						this.Dispatcher.Invoke(new Action(delegate()
						{
							if (isAssign)
							{
								System.Windows.MessageBox.Show(Application.Current.MainWindow, "The device classification failed due to no classification initiation code returned. Please try again.", "Failure", MessageBoxButton.OK, MessageBoxImage.Exclamation);
								return;
							}
							if (isRecovery)
							{
								System.Windows.MessageBox.Show(Application.Current.MainWindow, "The device recovery failed due to no upgrade initiation code returned. Please try again.", "Failure", MessageBoxButton.OK, MessageBoxImage.Exclamation);
								return;
							}
							System.Windows.MessageBox.Show(Application.Current.MainWindow, "The device updrade failed due to no upgrade initiation code returned. Please try again.", "Failure", MessageBoxButton.OK, MessageBoxImage.Exclamation);
						}));
					}
					else
					{
						this.Dispatcher.Invoke(new Action(delegate()
						{
							this.loadingPleaseWaitPanelText.Text = "Updating Database...";
						}));
						// Builds the serial number from four components, most significant
						// (DeviceSerialNumber3) first. Each is zero-padded to three digits and
						// separated by spaces. For example, 12, 5, 200 and 7 give "012 005 200
						// 007". A component with more than three digits is kept whole rather than
						// cut.
						string deviceSerialNumber = this.ProductInfoV4.DeviceSerialNumber3.ToString().PadLeft(3, '0') + " " + this.ProductInfoV4.DeviceSerialNumber2.ToString().PadLeft(3, '0') + " " + this.ProductInfoV4.DeviceSerialNumber1.ToString().PadLeft(3, '0') + " " + this.ProductInfoV4.DeviceSerialNumber0.ToString().PadLeft(3, '0');
						string classifyUrl = "";
						// isUpgrade is always false for an assign. Otherwise it is !isRecovery
						// rendered by bool.ToString, so an upgrade sends "True" and a recovery
						// sends "False", both capitalized.
						if (isAssign)
						{
							classifyUrl = this.PortalWCFUrl + "/classifyDeviceV4?deviceID=" + this.ConnectedDeviceDetails.DeviceID.ToString() + "&deviceSerialNo=" + deviceSerialNumber + "&isUpgrade=false&logUserID=" + logUserID.ToString();
						}
						else
						{
							classifyUrl = this.PortalWCFUrl + "/classifyDeviceV4?deviceID=" + this.ConnectedDeviceDetails.DeviceID.ToString() + "&deviceSerialNo=" + deviceSerialNumber + "&isUpgrade=" + (!isRecovery).ToString() + "&logUserID=" + logUserID.ToString();
						}
						HttpWebRequest httpWebRequest = WebRequest.Create(classifyUrl) as HttpWebRequest;
						HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
						if (httpWebResponse.StatusCode == HttpStatusCode.OK)
						{
							using (StreamReader streamReader = new StreamReader(httpWebResponse.GetResponseStream(), Encoding.Default))
							{
								// The portal answer must deserialize to an IntResponse. Only
								// Success true together with Value 1 counts as recorded; any other
								// value takes the error branch. A JSON null body gives a null
								// object here, and reading its members throws into the catch
								// block.
								IntResponse intResponse = JsonConvert.DeserializeObject<IntResponse>(streamReader.ReadToEnd());
								if (intResponse.Success && intResponse.Value == 1)
								{
									this.Dispatcher.Invoke(new Action(delegate()
									{
										this.loadingPleaseWaitPanelText.Text = "Loading, Please wait...";
										this.statusLabel.Content = "Save was successful.";
										this.commands.Clear();
									}));
									// Same two-second pause and setup-table readback as the V3
									// path.
									Thread.Sleep(2000);
									byte[] deviceNewSetupData = this.connectionFactory.ReadSetupDataTable();
									if (deviceNewSetupData != null && deviceNewSetupData.Length != 0)
									{
										this.SetupTableData = DeviceMethods.ReadSetupTableFromByte(deviceNewSetupData);
										// Refreshes the shared ProductInfoV4. This path passes
										// false to ReadProductInfoData, where V3 passes true.
										this.ProductInfoV4 = TuningLibrary.BL.Methods.SharedDeviceMethods.ReadProductInfoDataFromByteArrayV4(TuningLibrary.BL.Methods.SharedDeviceMethods.ReadProductInfoData(this.connectionFactory, false));
										this.Dispatcher.Invoke(new Action(delegate()
										{
											this.ProcessProductDetailsV4(this.ProductInfoV4, "");
											this.LoadConnectedDeviceDetails(deviceNewSetupData);
											if (isAssign)
											{
												System.Windows.MessageBox.Show(Application.Current.MainWindow, "The device was classified successfully", "Success", MessageBoxButton.OK, MessageBoxImage.Asterisk);
												return;
											}
											if (isRecovery)
											{
												System.Windows.MessageBox.Show(Application.Current.MainWindow, "The device was recovered successfully", "Success", MessageBoxButton.OK, MessageBoxImage.Asterisk);
												return;
											}
											System.Windows.MessageBox.Show(Application.Current.MainWindow, "The device was upgraded successfully", "Success", MessageBoxButton.OK, MessageBoxImage.Asterisk);
										}));
									}
									else
									{
										// This runs when the readback failed. Product info is
										// re-read on the UI thread, and the null or empty setup
										// array is still passed on before screen access is
										// recalculated.
										this.Dispatcher.Invoke(new Action(delegate()
										{
											System.Windows.MessageBox.Show(Application.Current.MainWindow, "The device setup data was not read after the operation. Please reconnect your device!", "Warning", MessageBoxButton.OK, MessageBoxImage.Exclamation);
											this.ProductInfoV4 = TuningLibrary.BL.Methods.SharedDeviceMethods.ReadProductInfoDataFromByteArrayV4(TuningLibrary.BL.Methods.SharedDeviceMethods.ReadProductInfoData(this.connectionFactory, false));
											this.ProcessProductDetailsV4(this.ProductInfoV4, "");
											this.LoadConnectedDeviceDetails(deviceNewSetupData);
											this.SetScreenAccess();
										}));
									}
								}
								else
								{
									this.Dispatcher.Invoke(new Action(delegate()
									{
										if (isAssign)
										{
											System.Windows.MessageBox.Show(Application.Current.MainWindow, "The device was not classified successfully. Please try again", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
											return;
										}
										if (isRecovery)
										{
											System.Windows.MessageBox.Show(Application.Current.MainWindow, "The device was not recovered successfully. Please try again", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
											return;
										}
										System.Windows.MessageBox.Show(Application.Current.MainWindow, "The device was not upgraded successfully. Please try again", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
									}));
								}
							}
						}
						else
						{
							this.Dispatcher.Invoke(new Action(delegate()
							{
								if (isAssign)
								{
									System.Windows.MessageBox.Show(Application.Current.MainWindow, "The device was classified successfully but not updated on the portal. Please contact manufacurer to confirm!", "Internet Access", MessageBoxButton.OK, MessageBoxImage.Exclamation);
									return;
								}
								if (isRecovery)
								{
									System.Windows.MessageBox.Show(Application.Current.MainWindow, "The device was recovered successfully but not updated on the portal. Please contact manufacurer to confirm!", "Internet Access", MessageBoxButton.OK, MessageBoxImage.Exclamation);
									return;
								}
								System.Windows.MessageBox.Show(Application.Current.MainWindow, "The device was upgraded successfully but not updated on the portal. Please contact manufacurer to confirm!", "Internet Access", MessageBoxButton.OK, MessageBoxImage.Exclamation);
							}));
						}
						httpWebResponse.Close();
					}
				}
			}
			catch (Exception ex)
			{
				// Catches failures from every step in the try block, reports them with a message
				// chosen by the flags, and logs the exception.
				this.Dispatcher.Invoke(new Action(delegate()
				{
					if (isAssign)
					{
						System.Windows.MessageBox.Show(Application.Current.MainWindow, "The device was not classified successfully. Please try again", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
						TuningFactory.LogError("An error occured starting the classification of the device. Error: " + ex.ToString());
						return;
					}
					if (isRecovery)
					{
						System.Windows.MessageBox.Show(Application.Current.MainWindow, "The device was not recovered successfully. Please try again", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
						TuningFactory.LogError("An error occured starting the recovering of the device. Error: " + ex.ToString());
						return;
					}
					System.Windows.MessageBox.Show(Application.Current.MainWindow, "The device was not upgraded successfully. Please try again", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
					TuningFactory.LogError("An error occured starting the upgrade of the device. Error: " + ex.ToString());
				}));
			}
			// Clears the pause flag after either the normal path or the catch block.
			this.PauseDeviceConnectionThread = false;
		}

		/// <summary>
		/// Polls the portal's confirmInternet endpoint about once a second until ClosingApplication
		/// is set. Each result switches the portal label and the upload-firmware and assign-device
		/// buttons between online and offline. The method never returns on its own, so it must run
		/// on its own thread; on the UI thread the loop would never yield.
		/// </summary>
		public void CheckInternetConnection()
		{
			// Sets invariant culture on the polling thread, which affects only culture-sensitive
			// formatting done on that thread.
			Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
			while (true)
			{
				try
				{
					// The closing flag is checked only at the top of each pass. Shutdown can
					// therefore wait for up to one request timeout plus the one-second sleep.
					if (this.ClosingApplication)
					{
						break;
					}
					HttpWebRequest httpWebRequest = WebRequest.Create(this.PortalWCFUrl + "/confirmInternet") as HttpWebRequest;
					// A one-second timeout keeps each check short. A slow portal counts as
					// offline, because the timeout raises an exception that the catch block
					// handles.
					httpWebRequest.Timeout = 1000;
					HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
					// Only status OK counts as online; any other status that does not throw is
					// shown as offline.
					if (httpWebResponse.StatusCode == HttpStatusCode.OK)
					{
						this.Dispatcher.Invoke(new Action(delegate()
						{
							this.internetPresentLabel.Foreground = Brushes.Green;
							this.internetPresentLabel.Content = "Portal Online";
							this.uploadFirmwareButton.IsEnabled = true;
							this.assignDeviceButton.IsEnabled = true;
						}));
					}
					else
					{
						this.Dispatcher.Invoke(new Action(delegate()
						{
							this.internetPresentLabel.Foreground = Brushes.Red;
							this.internetPresentLabel.Content = "Portal Offline";
							this.uploadFirmwareButton.IsEnabled = false;
							this.assignDeviceButton.IsEnabled = false;
						}));
					}
					httpWebResponse.Close();
				}
				catch
				{
					// Any exception is treated as the portal being offline: DNS failure, timeout,
					// or an error status thrown by GetResponse. The exception itself is not logged
					// here.
					this.Dispatcher.Invoke(new Action(delegate()
					{
						this.internetPresentLabel.Foreground = Brushes.Red;
						this.internetPresentLabel.Content = "Portal Offline";
						this.uploadFirmwareButton.IsEnabled = false;
						this.assignDeviceButton.IsEnabled = false;
					}));
				}
				// Runs after every pass, whether or not the check failed, so one cycle takes about
				// one second plus the request time.
				Thread.Sleep(1000);
			}
		}

		/// <summary>
		/// Zeroes every real-time reading on the view model, with Battery set as a double. It then
		/// hides the tester tab and selects the information tab. The view-model assignments run on
		/// the calling thread, and only the tab changes are marshalled to the UI thread.
		/// </summary>
		public void ResetRealtimeValues()
		{
			try
			{
				this.ApplicationDataViewModel.RPM = 0;
				this.ApplicationDataViewModel.Speed = 0;
				this.ApplicationDataViewModel.Map = 0;
				this.ApplicationDataViewModel.ThrottleTPS = 0;
				this.ApplicationDataViewModel.Lambda = 0;
				this.ApplicationDataViewModel.WaterTemperature = 0;
				this.ApplicationDataViewModel.AirTemperature = 0;
				this.ApplicationDataViewModel.POT = 0;
				this.ApplicationDataViewModel.Battery = 0.0;
				this.ApplicationDataViewModel.Altitude = 0;
				this.ApplicationDataViewModel.FuelPressure = 0;
				this.ApplicationDataViewModel.DownSwitch = 0;
				this.ApplicationDataViewModel.UpSwitch = 0;
				this.ApplicationDataViewModel.PedalTPS = 0;
				this.ApplicationDataViewModel.ErrorCode = 0;
				// The tab changes run after all values are zeroed. If any assignment throws, the
				// tabs are left unchanged.
				this.Dispatcher.Invoke(new Action(delegate()
				{
					this.testerTabPage.Visibility = Visibility.Collapsed;
					this.informationTabPage.IsSelected = true;
				}));
			}
			catch (Exception ex)
			{
				// Failures are only logged, so callers are never told that the reset was partial.
				TuningFactory.LogError("An error occured resetting the real time values. Error: " + ex.ToString());
			}
		}
	}
}
