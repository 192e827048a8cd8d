/*
 * Saves the window's size, position and maximised state as string settings, loads a language
 * resource dictionary from the stored "Language" setting, and handles an F9 shortcut that picks or
 * repeats a firmware file for upload to the connected device. It also checks a web folder listing
 * for a newer release zip, downloads it and copies the current configuration to the config file
 * name of the new executable before ending the process. Settings are read and written only through
 * ConfigurationMethods, and caught failures go to TuningFactory.LogError rather than being
 * rethrown. LastOpenedFirmware links the two F9 branches: Shift+F9 sets it and plain F9 reuses it.
 */
namespace DeviceManager.WPF {
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.IO;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using System.Windows.Threading;
    using TuningLibrary.BL.Factories;
    using TuningLibrary.BL.Factories.Tuning;
    using TuningLibrary.BL.Entities.HardwareReleaseType;
    using System.Windows.Input;
    using TuningLibrary.BL.Methods;
    using WpfAnimatedGif;
    using System.Drawing;
    using System.Windows.Interop;
    using System.Drawing.Imaging;
    using TuningLibrary.BL.SharedControls.Download;
    using TuningLibrary.BL.Entities.Product;
    using Newtonsoft.Json;
    using System.Runtime.Serialization.Json;


    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window {
        /// <summary>
        /// Writes four geometry keys and then the maximised flag, one SaveSettings call each, so a
        /// failure part way leaves the earlier keys updated and the later ones unchanged.
        /// </summary>
        public void SaveWindowsSettings() {
            try {
                // Width, Height, Left and Top are doubles and Convert.ToInt32 rounds to the
                // nearest even integer, so 799.5 and 800.5 are both stored as "800"; a NaN value
                // throws OverflowException, which the catch below logs.
                ConfigurationMethods.SaveSettings("WindowWidth", Convert.ToInt32(this.Width).ToString());
                ConfigurationMethods.SaveSettings("WindowHeight", Convert.ToInt32(this.Height).ToString());
                ConfigurationMethods.SaveSettings("WindowLocationX", Convert.ToInt32(this.Left).ToString());
                ConfigurationMethods.SaveSettings("WindowLocationY", Convert.ToInt32(this.Top).ToString());
                

                // Only Maximized is recorded as "True"; Normal and Minimized both store "False".
                if (this.WindowState == WindowState.Maximized) {
                    ConfigurationMethods.SaveSettings("WindowMaximised", "True");
                }
                else {
                    ConfigurationMethods.SaveSettings("WindowMaximised", "False");
                }


            }
            catch (Exception error) {
                TuningFactory.LogError("An error occured saving the windows settings. Error: " + error.ToString());
            }
        }

        /// <summary>
        /// Environment.Exit ends the whole process with code 0 as soon as this window closes, so
        /// any other open windows or running threads end with it.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e) {
            try {
                Environment.Exit(0);
            }
            catch (Exception error) {
                TuningFactory.LogError("An error occired during the window closed event. Error: " + error.ToString());
            }
        }

        #region Multi Language

        /// <summary>
        /// Stores the configured language on ApplicationDataViewModel before merging its dictionary
        /// into this window's resources; if reading the setting or loading the dictionary throws,
        /// the English dictionary is merged instead.
        /// </summary>
        public void SetLanguageDictionary() {
            try {
                ApplicationDataViewModel.Language = ConfigurationMethods.RetrieveSettings("Language", TypeCode.String);
                Resources.MergedDictionaries.Add(GetLanguageDictionary(ApplicationDataViewModel.Language));
            }
            catch (Exception error) {
                TuningFactory.LogError("An error occured setting the application language. Default language will be used. Error: " + error.Message + ". Inner: " + error.InnerException + ". Total: " + error.ToString());
                ResourceDictionary languageDictionary = new ResourceDictionary();
                languageDictionary.Source = new Uri(@"..\content\Languages\ApplicationLanguage.English.xaml", UriKind.Relative);
                this.Resources.MergedDictionaries.Add(languageDictionary);
            }


        }

        /// <summary>
        /// The name is matched case-insensitively through ToLower, so "Russian" and "RUSSIAN" both
        /// select the Russian file, while any other value, including an empty string, selects
        /// English. A null name makes ToLower throw, and the catch then returns the English
        /// dictionary.
        /// </summary>
        public static ResourceDictionary GetLanguageDictionary(string lang) {
            try {
                ResourceDictionary languageDictionary = new ResourceDictionary();

                switch (lang.ToLower()) {

                    case "english": languageDictionary.Source = new Uri(@"..\Content\Languages\ApplicationLanguage.English.xaml", UriKind.Relative);
                        break;
                    case "russian": languageDictionary.Source = new Uri(@"..\Content\Languages\ApplicationLanguage.Russian.xaml", UriKind.Relative);
                        break;
                    default: languageDictionary.Source = new Uri(@"..\Content\Languages\ApplicationLanguage.English.xaml", UriKind.Relative);
                        break;

                }
                return languageDictionary;
            }
            catch (Exception error) {
                TuningFactory.LogError("An error occured setting the settings window language. Default language will be used. Error: " + error.Message + ". Inner: " + error.InnerException + ". Total: " + error.ToString());
                return (new ResourceDictionary() { Source = new Uri(@"..\Content\Languages\ApplicationLanguage.English.xaml", UriKind.Relative) });
            }
        }

        #endregion

        #region Keyboard Events
        
        /// <summary>
        /// PreviewKeyDown tunnels from the window down before child controls see the key, so the
        /// shortcut works whichever control has focus. When Alt is held, WPF reports Key.System and
        /// puts the real key in SystemKey, which is why the pressed key is taken from there in that
        /// case.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e) {
            try {
                
                //First determine the current pressed key and modifiers
                Key keyPress = (e.Key == Key.System ? e.SystemKey : e.Key);

                // This branch needs the modifiers to be exactly Shift, so Ctrl+Shift+F9 skips it
                // and falls to the repeat branch below. Because this branch is tested first,
                // Shift+F9 always opens the file dialog even when a previous file is remembered.
                if (DeviceConnectionLive && uploadFirmwareButton.Visibility == Visibility.Visible && deviceControllerPanel.Visibility == Visibility.Visible && keyPress == Key.F9 && Keyboard.Modifiers == ModifierKeys.Shift) {
                    //Here we manually start the selection and upload of the fimware file.

                    //Show OPEN FILE dialog
                    string supportedFimwareFilter = "";

                    // Stays 0 when neither product info object is set, which gives the generic
                    // filter below; the V3 value wins when both are present.
                    int hardwareReleaseID = 0;
                    if (ProductInfoV3 != null) {
                        hardwareReleaseID = ProductInfoV3.CalculatedHardwareReleaseID;
                    }
                    else if (ProductInfoV4 != null) {
                        hardwareReleaseID = ProductInfoV4.CalculatedHardwareReleaseID;
                    }

                    #region Supported Firmware Filter


                    // Chooses a file extension per hardware release ID; IDs with no case, such as
                    // 0, 1, 12, 23, 27 to 29, 31 to 39 and anything above 40, fall to the default
                    // "*.firm".
                    switch (hardwareReleaseID) {
                        case 2:
                            supportedFimwareFilter = "*.TNfirm";
                            break;
                        case 3:
                            supportedFimwareFilter = "*.VEfirm";
                            break;
                        case 4:
                            supportedFimwareFilter = "*.MMfirm";
                            break;
                        case 5:
                            supportedFimwareFilter = "*.PLfirm";
                            break;
                        case 6:
                            supportedFimwareFilter = "*.MTfirm";
                            break;
                        case 7:
                            supportedFimwareFilter = "*.EZfirm";
                            break;
                        case 8:
                            supportedFimwareFilter = "*.PXfirm";
                            break;
                        case 9:
                            supportedFimwareFilter = "*.SAfirm";
                            break;
                        case 10:
                            supportedFimwareFilter = "*.PBfirm";
                            break;
                        case 11:
                            supportedFimwareFilter = "*.ORfirm";
                            break;
                        case 13:
                            supportedFimwareFilter = "*.OTfirm";
                            break;
                        case 14:
                            supportedFimwareFilter = "*.NEfirm";
                            break;
                        case 15:
                            supportedFimwareFilter = "*.VDfirm";
                            break;
                        case 16:
                            supportedFimwareFilter = "*.ESfirm";
                            break;
                        case 17:
                            supportedFimwareFilter = "*.MDfirm";
                            break;
                        case 18:
                            supportedFimwareFilter = "*.PMfirm";
                            break;
                        case 19:
                            supportedFimwareFilter = "*.ERFirm";
                            break;
                        case 20:
                            supportedFimwareFilter = "*.TCfirm";
                            break;
                        case 21:
                            supportedFimwareFilter = "*.NTfirm";
                            break;
                        case 22:
                            supportedFimwareFilter = "*.NBfirm";
                            break;
                        case 24:
                            supportedFimwareFilter = "*.VGfirm";
                            break;
                        case 25:
                            supportedFimwareFilter = "*.OGfirm";
                            break;
                        case 26:
                            supportedFimwareFilter = "*.MGfirm";
                            break;
                        case 30:
                            supportedFimwareFilter = "*.SCfirm";
                            break;
                        case 40:
                            supportedFimwareFilter = "*.BCfirm";
                            break;
                        default:
                            supportedFimwareFilter = "*.firm";
                            break;
                    }

                    #endregion

                    Microsoft.Win32.OpenFileDialog filedlg = new Microsoft.Win32.OpenFileDialog();
                    filedlg.Title = "Select a file";
                    // The filter is a single "label|pattern" pair; for ID 3 it becomes "Firmware
                    // files (*.VEfirm)|*.VEfirm", so the dialog lists only that extension.
                    filedlg.Filter = "Firmware files (" + supportedFimwareFilter + ")|" + supportedFimwareFilter;
                    filedlg.RestoreDirectory = true;

                    // The stored folder is used as the starting directory only when it is
                    // non-blank and still exists; otherwise the dialog opens in its own default
                    // location.
                    string configFimwarePath = ConfigurationMethods.RetrieveSettings("FirmwarePath", TypeCode.String);

                    if (configFimwarePath != null && configFimwarePath.Trim() != "" && System.IO.Directory.Exists(configFimwarePath)) {
                        filedlg.InitialDirectory = configFimwarePath;
                    }

                    // ShowDialog returns a nullable bool that is true only when a file was
                    // accepted; cancelling either the dialog or the confirmation leaves
                    // LastOpenedFirmware and the stored folder unchanged.
                    if (filedlg.ShowDialog() == true) {
                        if (System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow, "You are about to write the file (" + filedlg.FileName + ") to the connected device." + Environment.NewLine + Environment.NewLine + "PLEASE DO NOT TURN THE POWER OFF UNTIL THE BOOTLOADER IS FINISHED! CLOSE ALL ALVIVO AND ECU/TCU PROGRAMS THAT MAY INTERFERE WITH THE COMPORT. THEY MAY CORRUPT THE DOWNLOAD ROTINE." + Environment.NewLine + Environment.NewLine + " Are you sure you want to continue?", "Confirmation", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) == MessageBoxResult.Yes) {
                            // The path is remembered before the upload starts so plain F9 can send
                            // the same file again, and its folder is saved so the next dialog
                            // opens there.
                            LastOpenedFirmware = filedlg.FileName;

                            ConfigurationMethods.SaveSettings("FirmwarePath", Path.GetDirectoryName(filedlg.FileName));

                            manualStartDeviceFirmwareUpload(LastOpenedFirmware, false);

                        }

                    }

                }else if (DeviceConnectionLive && uploadFirmwareButton.Visibility == Visibility.Visible && LastOpenedFirmware != null && LastOpenedFirmware.Trim() != "" && deviceControllerPanel.Visibility == Visibility.Visible && keyPress == Key.F9) {
                    //Here we manually start the upload of the last previously selected file

                    if (File.Exists(LastOpenedFirmware)) {
                        // Plain F9 resends the remembered file without any confirmation prompt,
                        // but only after checking that the file still exists on disk.
                        manualStartDeviceFirmwareUpload(LastOpenedFirmware, false);
                    }
                    else {
                        // LastOpenedFirmware is not cleared here, so each later F9 shows this
                        // message again until a new file is chosen with Shift+F9.
                        System.Windows.MessageBox.Show("The previous selected file does not exists anymore. Please reselect a file and try again!", "No file", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                    }


                }

            }
            catch (Exception error) {
                // e.Handled is never set, so F9 keeps routing to the focused control whether or
                // not an upload was started.
                TuningFactory.LogError("An error occured on form key press down. Error: " + error.ToString());
            }
        }

        #endregion

        #region Update



        /// <summary>
        /// The button passes true so the user gets a message for every outcome; StartCheckForUpdate
        /// passes false so only an available update produces a prompt.
        /// </summary>
        private void CheckUpdate_Click(object sender, RoutedEventArgs e) {
            CheckForUpdate(true);
        }

        public void StartCheckForUpdate() {
            CheckForUpdate(false);
        }

		/// <summary>
		/// Walks the root listing, then the tuner's folder listing, then the zip entries, narrowing
		/// at each step; a failure at any stage ends in the same "no updates" warning when
		/// showMessages is true. The download prompt runs through Dispatcher.Invoke, which blocks
		/// the caller until the prompt, the download and the config copy have finished.
		/// </summary>
		public void CheckForUpdate(bool showMessages) {
			try {
				string downloadMatch;
				string compareMatch;

				string rootDirURL = "http://downloads.example/brand/";

				// The root listing must contain the tuner's folder entry exactly as TunerName
				// followed by "/", otherwise no tuner folder is read.
				List<string> dirList = SharedDeviceMethods.ListDirectoryFolders(rootDirURL);

				if (dirList != null && dirList.Count > 0) {

					if (dirList.Contains(ApplicationBranding.TunerName + "/")) {


						// Only entries containing ".zip" are kept; the null-conditional call
						// leaves downloadList null when the listing returns null, and the check
						// below treats that like an empty list.
						List<string> downloadList = SharedDeviceMethods.ListDirectoryFolders(rootDirURL + ApplicationBranding.TunerName + @"/");

						//find the last file to download as it may contain debug and other info files.
						downloadList = downloadList?.FindAll(x => x.Contains(".zip"));

						if (downloadList != null && downloadList.Count > 0) {

							// LastOrDefault takes the last zip, in listing order, whose name
							// contains the current prefix; with TunerName "X" and ReleaseVersion
							// "2" the prefix is "X Device Manager V2", so zips for other release
							// versions are ignored.
							downloadMatch = downloadList.LastOrDefault(s => s.Contains(ApplicationBranding.TunerName + " Device Manager V" + ReleaseVersion));

							if (downloadMatch != null && downloadMatch.Trim() != "") {

								// Derives the build number from the file name: "X Device Manager
								// V2.1534.zip" loses ".zip", then the prefix, leaving ".1534", and
								// removing the dots gives "1534".
								compareMatch = downloadMatch.Replace(".zip", "").Replace(ApplicationBranding.TunerName + " Device Manager V" + ReleaseVersion, "").Replace(".", "");



								// A non-numeric suffix makes Convert.ToInt32 throw
								// FormatException, which the outer catch logs; a build number
								// equal to or below ChangeSetNo is reported as up to date.
								if (downloadMatch != null && downloadMatch.Trim() != "" && Convert.ToInt32(compareMatch) > ChangeSetNo) {
									this.Dispatcher.Invoke(new Action(() => {
										if (System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow, "There is a newer version available from the web (" + downloadMatch + "). Do you want to download it from the web?", "Download Confrimation", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) == MessageBoxResult.Yes) {
											// The download address is the root URL, the tuner
											// folder and the matched zip name joined as they
											// stand.
											string updateDownloadURL = rootDirURL + ApplicationBranding.TunerName + @"/" + downloadMatch;
											SolidColorBrush progressbarColor = new SolidColorBrush();
											progressbarColor.Color = System.Windows.Media.Colors.Green;
											DownloadDialog downloadDialog = new DownloadDialog(updateDownloadURL, downloadMatch, null, downloadMatch, progressbarColor);

											if (downloadDialog.ShowDialog() == true) {

												//First create the config file for the new app to prevent users from reconfiguring the app
												string updateConFile = AppDomain.CurrentDomain.BaseDirectory + @"\" + AppDomain.CurrentDomain.FriendlyName + ".config";
												// The new config name is the executable name built
												// from the same prefix plus the build number
												// followed by ".exe.config", for example "X Device
												// Manager V2.1534.exe.config", so a .NET executable
												// of that name in this base directory reads the
												// copied settings.
												string newConFile = AppDomain.CurrentDomain.BaseDirectory + @"\" + ApplicationBranding.TunerName + " Device Manager V" + ReleaseVersion + "." + compareMatch + ".exe.config";

												// File.Copy without the overwrite flag throws
												// IOException when the target exists, so any earlier
												// copy is deleted first.
												if (File.Exists(newConFile)) {
													File.Delete(newConFile);
												}

												File.Copy(updateConFile, newConFile);

												System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow, "Thank you for downloading the latest version. Your configuration has been saved to the latest version." + Environment.NewLine + Environment.NewLine + " Please open the latest version at: " + AppDomain.CurrentDomain.BaseDirectory + @"\" + ApplicationBranding.TunerName + " Device Manager V" + ReleaseVersion + "." + compareMatch + ".exe)." + Environment.NewLine + Environment.NewLine + "Take Note: If you are using shortcuts, they will have to be recreated from the latest executable!" + Environment.NewLine + Environment.NewLine + "This version will now close.", "Completed", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);

												// Ends the process with code 1 straight after the
												// message, without the normal window close sequence.
												Environment.Exit(1);

											}
										}

									}));
								}
								else {
									// no update is available
									if (showMessages) {
										System.Windows.MessageBox.Show("Your software is up to date!", "Information", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
									}
								}
							}
							else {
								// Reached when the tuner folder has zips but none contains the
								// prefix for the current release version.
								if (showMessages) {
									System.Windows.MessageBox.Show("No updates available! Please ensure you have an active internet connection or try again later!", "Information", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
								}
							}
						}
						else {
							if (showMessages) {
								System.Windows.MessageBox.Show("No updates available! Please ensure you have an active internet connection or try again later!", "Information", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
							}
						}
					}
					else {
						if (showMessages) {
							System.Windows.MessageBox.Show("No updates available! Please ensure you have an active internet connection or try again later!", "Information", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
						}
					}
				}
				else {
					if (showMessages) {
						System.Windows.MessageBox.Show("No updates available! Please ensure you have an active internet connection or try again later!", "Information", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
					}
				}
			}
			catch (Exception error) {
				// The error is always logged, but the message box appears only for a check the
				// user started.
				TuningFactory.LogError("An error occured durung the checking for updates process. Error: " + error.ToString());
				if (showMessages) {
					System.Windows.MessageBox.Show("An error occured durung the checking for updates process. Please try again!", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
				}
			}
		}

        #endregion

    }

}
