/*
 * Handles the device link for the main window. Two endless loops, ComProcess and CmdProcess, queue
 * commands on the shared comHandler and sleep between passes. Each finished command comes back
 * through comHandler_CommandFinishedEvent, which updates controls, progress bars and the shared
 * flags. ComProcess retries the handshake (HELO, or AT_CHECK while a modem waits) until
 * isHandShaked is set, while CmdProcess only polls console, status and event list after that. The
 * connector callbacks set isConnected and isServerConnected, and SetDisconnectedStatus resets the
 * indicators, so the flags the handlers write decide what the loops send next.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using static Remoter.CommunicationHandler;
using static Remoter.DeviceConnector;
using LanguageManager;
using Microsoft.Win32;

namespace Remoter
{
	/// <summary>
	/// Logika interakcji dla klasy MainWindow.xaml
	/// </summary>
	public partial class MainWindow : Window
	{
		/// <summary>
		/// Handles every finished command; packetId is not read here. The modem and CSD blocks run
		/// first, whatever the status. Then cmdStatus picks one of four branches: wrong password,
		/// lost session, connection error, or anything else, where per-command handling runs. One
		/// command can reach several blocks; for example COM_CMD_FILE is handled in the error
		/// branch and in several blocks of the last branch.
		/// </summary>
		private void comHandler_CommandFinishedEvent(ComCommand cmd, CommandStatus cmdStatus, byte packetId)
		{
			if (cmd == ComCommand.COM_CMD_AT_CHECK)
			{
				// AT_CHECK results only matter while the modem waits to connect. ComProcess also
				// raises a CONNECTION_ERROR for AT_CHECK when the link is down, and that lands in
				// the else branch here.
				if (isModemWaitingForConnecting)
				{
					if (cmdStatus == CommandStatus.OK)
					{
						tbModemDisConn.Visibility = Visibility.Hidden;
						tbModemConn.Visibility = Visibility.Visible;
						isModemReadyForCsdConnect = true;
						// Connecting is only offered with a non-blank phone number; a number made
						// only of spaces trims to length 0 and leaves the button disabled.
						btnModemConn.IsEnabled = ngcCsdPhoneNumber.ContentString.Trim().Length > 0;
					}
					else
					{
						tbModemConn.Visibility = Visibility.Hidden;
						tbModemDisConn.Visibility = Visibility.Visible;
						isModemReadyForCsdConnect = false;
						btnModemConn.IsEnabled = false;

					}
					tbModemConnUnsuccessful.Visibility = Visibility.Hidden;
				}
			}

			if (cmd == ComCommand.COM_CMD_CSD_CONNECT)
			{
				if (cmdStatus == CommandStatus.OK)
				{
					isModemConnected = true;
					btnModemConn.IsEnabled = false;
					btnModemDisConn.IsEnabled = true;
					tbModemConnUnsuccessful.Visibility = Visibility.Hidden;
				}
				else
				{
					// After a failed CSD connect the other link types become selectable again and
					// the failure notice is shown.
					btnModemConn.IsEnabled = ngcCsdPhoneNumber.ContentString.Trim().Length > 0;
					btnModemDisConn.IsEnabled = false;
					rbConnUsb.IsEnabled = true;
					rbConnInternet.IsEnabled = true;
					tbModemConnUnsuccessful.Visibility = Visibility.Visible;
				}
			}


			if (cmd == ComCommand.COM_CMD_CSD_DISCONNECT)
			{
				// The button states are restored whatever status the disconnect returned.
				btnModemConn.IsEnabled = ngcCsdPhoneNumber.ContentString.Trim().Length > 0;
				rbConnUsb.IsEnabled = true;
				rbConnInternet.IsEnabled = true;
			}
			// Only one of the following branches runs, chosen by cmdStatus. WRONG_PW is only acted
			// on for the GPRS password check.
			if (cmdStatus == CommandStatus.WRONG_PW)
			{
				if (cmd == ComCommand.COM_CMD_CHECK_GPRS_PW)
				{
					MessageBox.Show(Translate.GetValue("msgGprsAuthError","Message"), "Remoter");
					EnableControls(null, true);
				}
			}
			else if (cmdStatus == CommandStatus.INVALID_SESSION_ID || cmdStatus == CommandStatus.MISSING_AUTHENTATION)
			{
				// The message is logged only if a session was up, so repeated failures log once.
				// Clearing isHandShaked makes ComProcess leave its long wait within a second and
				// send HELO again.
				if (isHandShaked)
					RemoterMessage("Reconnection...\r\n");
				isHandShaked = false;
			}
			else if (cmdStatus == CommandStatus.CONNECTION_ERROR || cmdStatus == CommandStatus.DEVICE_CONNECTION_ERROR)
			{
				// Controls are disabled first; the upload and GPRS-check blocks below call
				// EnableControls again with other arguments.
				EnableControls(false, false);

				if (isHandShaked)
					RemoterMessage("Connection lost\r\n");

				isHandShaked = false;
				if (cmd == ComCommand.COM_CMD_FILE)
				{
					MessageBox.Show(Translate.GetValue("msgUploadError","Message"), "Remoter");
					EnableControls(true, true);
				}

				if (cmd == ComCommand.COM_CMD_PASSWORD_HASH)
				{
					if (badPasswordCounter == 3)
					{
						this.Close();
					}
					else
					{
						WindowPassword pwWindow = new WindowPassword(this, comHandler);
						pwWindow.ShowDialog();
						if (!pwWindow.DialogResult.HasValue || pwWindow.DialogResult == false)
						{
							this.Close();
						}
						badPasswordCounter++;
					}


				}
				if (cmd == ComCommand.COM_CMD_CHECK_GPRS_PW)
				{
					MessageBox.Show(Translate.GetValue("msgGprsAuthError", "Message"), "Remoter");
					EnableControls(null, true);
				}
				// Only the device-side error asks the connector to reconnect; a plain
				// CONNECTION_ERROR does not.
				if (cmdStatus == CommandStatus.DEVICE_CONNECTION_ERROR)
				{
					if (deviceConnector != null)
						deviceConnector.Reconnect();
				}
			}
			else
			{
				// Any completion outside the error branches closes an open module config dialog by
				// setting DialogResult to false and drops the reference. The CONFIG block below
				// may create a new dialog.
				if (windowModuleConfig != null)
				{
					if (windowModuleConfig.IsVisible)
						windowModuleConfig.DialogResult = false;
					windowModuleConfig = null;

				}
				if (cmd == ComCommand.COM_CMD_FILE)
				{
					// Reports upload results that are neither OK nor OK_PARTIALLY; the later
					// COM_CMD_FILE blocks only track progress and continue the upload.
					if (cmdStatus != CommandStatus.OK && cmdStatus != CommandStatus.OK_PARTIALLY)
					{
						MessageBox.Show(Translate.GetValue("msgUploadError", "Message"), "Remoter");
						EnableControls(true, true);
					}
				}
				if (cmd == ComCommand.COM_CMD_CHANGE_PASSWORD)
				{
					if (cmdStatus == CommandStatus.OK)
					{
						MessageBox.Show(Translate.GetValue("msgPwChangeSuccess", "Message"), "Remoter");
					}
					else
					{
						MessageBox.Show(Translate.GetValue("msgPwChangeError", "Message"), "Remoter");
					}
				}

				// A successful password hash completes the handshake. The images are switched only
				// on the first success after a loss, marking the active link type.
				if (cmd == ComCommand.COM_CMD_PASSWORD_HASH && cmdStatus == CommandStatus.OK)
				{
					EnableControls(true, true);
					if (!isHandShaked)
					{
						RemoterMessage("Connection OK\r\n");
						imgErrorUsb.Visibility = Visibility.Hidden;
						imgErrorModem.Visibility = Visibility.Hidden;
						imgErrorInternet.Visibility = Visibility.Hidden;
						if (isInternetConnection)
						{
							imgOkUsb.Visibility = Visibility.Hidden;
							imgOkModem.Visibility = Visibility.Hidden;
							imgOkInternet.Visibility = Visibility.Visible;
						}
						else if (isModemConnection)
						{
							imgOkUsb.Visibility = Visibility.Hidden;
							imgOkModem.Visibility = Visibility.Visible;
							imgOkInternet.Visibility = Visibility.Hidden;
						}
						else
						{
							imgOkUsb.Visibility = Visibility.Visible;
							imgOkModem.Visibility = Visibility.Hidden;
							imgOkInternet.Visibility = Visibility.Hidden;
						}
						badPasswordCounter = 0;
					}
					// Combines the two numbers as a whole part plus hundredths before comparing
					// with this.Version; for example 2 and 5 give 2.05.
					decimal requiredVersion = Convert.ToDecimal(comHandler.RequiredRemoterVersionForFw[0]) + Convert.ToDecimal(comHandler.RequiredRemoterVersionForFw[1]) / 100;
					// isNeedUpdate makes the update prompt appear once. The window closes whether
					// the user accepts or declines. When no update is needed, the handshake is
					// marked done, so CmdProcess starts polling and ComProcess waits a minute
					// between passes.
					if (isNeedUpdate == false)
					{

						if (requiredVersion > this.Version)
						{
							isNeedUpdate = true;
							if (MessageBox.Show(Translate.GetValue("msgNeedUpdate","Message"), "Remoter", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
							{
								UpdateManager.Updater upd = new UpdateManager.Updater(isTestUpdate);
								UpdateManager.Updater.FileDescriptors fds = upd.GetFileDescriptors(productId);
								bool isAvailableNewUpdates = false;
								// Any exception while searching for new files is caught and
								// treated as no update, which leads to the error message.
								try
								{
									if (fds != null)
									{
										fds = upd.FindNewFiles(fds);
										isAvailableNewUpdates = fds.Count > 0;
									}
								}
								catch { }
								if (isAvailableNewUpdates)
									upd.StartProductUpdater(productId, LanguageContext.LanguageId);
								else
									MessageBox.Show(Translate.GetValue("msgUpdateError", "Message"), "Remoter", MessageBoxButton.OK);
							}
							this.Close();
						}
						else
						{
							isHandShaked = true;
						}
					}

				}

				// For the config commands, controls are re-enabled only when the transfer is not
				// partial. OK and OK_PARTIALLY move pbCom to the current config list length.
				if (cmd == ComCommand.COM_CMD_GET_CONFIG || cmd == ComCommand.COM_CMD_CONFIG || cmd == ComCommand.COM_CMD_COMPARE_CONFIG)
				{
					if (cmdStatus != CommandStatus.OK_PARTIALLY)
					{
						EnableControls(true, true);
					}
					if (cmdStatus == CommandStatus.OK || cmdStatus == CommandStatus.OK_PARTIALLY)
					{
						pbCom.Value = comHandler.ConfigBuilder.ConfigList.Length;
					}
					else if (cmdStatus == CommandStatus.NO_CONFIG)
					{
						MessageBox.Show(Translate.GetValue("msgNoConfig", "Message"), "Remoter", MessageBoxButton.OK);
					}
				}

				if (cmd == ComCommand.COM_CMD_CONFIG)
				{
					// BeginInvoke queues the dialog on the dispatcher, so ShowDialog runs after
					// this handler returns instead of blocking inside it.
					if (cmdStatus != CommandStatus.OK_PARTIALLY)
					{
						windowModuleConfig = new WindowModuleConfig(this);
						windowModuleConfig.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal,
									new System.Windows.Threading.DispatcherOperationCallback(x =>
									{
										windowModuleConfig.ShowDialog();
										return null;
									}), new object[] { });

					}
				}



				if ((cmd == ComCommand.COM_CMD_GET_CONFIG || cmd == ComCommand.COM_CMD_COMPARE_CONFIG) && cmdStatus == CommandStatus.OK)
				{
					if (cmd == ComCommand.COM_CMD_GET_CONFIG)
						ConfigToScreen(comHandler.ConfigBuilder);
					else
					{
						// Builds a config from the screen and compares it with the config just
						// read from the device.
						CompareConfig(BuildConfig(false), comHandler.ConfigBuilder);


					}
				}

				if (cmd == ComCommand.COM_CMD_GET_EVENTLIST)
				{
					if (cmdStatus == CommandStatus.OK)
					{
						// Mirrors the device items into eventListDescriptors in reverse order,
						// reusing existing slots: item i goes to position Count-(i+1), with Order
						// = N-i. For 3 items into an empty list, each Insert(0) gives [d2, d1, d0]
						// with orders 1, 2, 3. With 5 entries already present, d0..d2 overwrite
						// positions 4, 3 and 2, and the loop below removes the two leading
						// entries.
						for (int i = 0; i < comHandler.EventListBuilder.EventListItems.Count; i++)
						{
							EventListItem item = comHandler.EventListBuilder.EventListItems[i];
							EventListDescriptor descriptor = new EventListDescriptor(item);
							descriptor.Order = comHandler.EventListBuilder.EventListItems.Count - i;
							if (i < eventListDescriptors.Count)
								eventListDescriptors[eventListDescriptors.Count - (i + 1)] = descriptor;
							else
								eventListDescriptors.Insert(0, descriptor);
						}

						if (eventListDescriptors.Count > comHandler.EventListBuilder.EventListItems.Count)
						{
							int count = eventListDescriptors.Count - comHandler.EventListBuilder.EventListItems.Count;
							for (int i = 0; i < count; i++)
							{
								eventListDescriptors.RemoveAt(0);
							}
						}


					}
				}

				if (cmd == ComCommand.COM_CMD_GET_CONSOLE)
				{

					if (cmdStatus == CommandStatus.OK)
					{
						foreach (ConsolePayload.ConsoleData cd in comHandler.ConsoleOutDatas)
						{
							// Decodes each console chunk as ASCII. With isLogTime, the current
							// time is inserted after every ")] " marker, and the text is logged to
							// file before it is buffered.
							string text = Encoding.ASCII.GetString(cd.TextArray);
							if (isLogTime)
								text = text.Replace(")] ", DateTime.Now.ToString(")] [yyyy-MM-dd HH:mm:ss] "));
							LogToFile(text);
							// Buffer i receives the text when bit ConsoleType is set in i. For
							// example, ConsoleType 2 gives mask 4, so in an 8-entry array buffers
							// 4 to 7 receive it. Only the buffer from GetStateBufferIndex is
							// mirrored in the text box.
							int mask = 1 << (int)cd.ConsoleType;
							int currentBufferIndex = GetStateBufferIndex();
							for (int i = 0; i < stateBuffers.Length; i++)
							{
								if ((i & mask) != 0)
								{
									stateBuffers[i] += text;
									if (currentBufferIndex == i)
									{
										this.tbxStateMessages.AppendText(text);
									}
									// Trims in steps rather than on every append: past 51200 chars
									// only the last 40960 are kept. A 52000-char buffer gets
									// startIndex 11040.
									if (stateBuffers[i].Length > 51200)
									{
										int startIndex = (stateBuffers[i].Length - 40960);
										stateBuffers[i] = stateBuffers[i].Substring(startIndex);
										if (currentBufferIndex == i)
										{
											// The shown text box mirrors the current buffer, so
											// the same number of leading characters is removed
											// from it to keep both identical; the selection is
											// emptied, not cut, so the clipboard stays as it is.
											this.tbxStateMessages.Select(0, startIndex);
											this.tbxStateMessages.SelectedText = string.Empty;
										}

									}
									// Scrolls to the end only when nothing is selected, so the
									// user's selection is left in place.
									if (currentBufferIndex == i)
										if (this.tbxStateMessages.SelectionLength == 0)
											this.tbxStateMessages.ScrollToEnd();
								}
							}
						}
					}
				}

				if (cmd == ComCommand.COM_CMD_GET_FILELIST)
				{
					if (cmdStatus == CommandStatus.OK || cmdStatus == CommandStatus.OK_PARTIALLY)
					{
						// Progress follows FileBuilder.FileArray.Count; the list items are
						// appended to fileListDescriptors only on the final OK.
						pbCom.Value = comHandler.FileBuilder.FileArray.Count;
						if (cmdStatus == CommandStatus.OK)
						{
							for (int i = 0; i < comHandler.FileListBuilder.FileListItems.Count; i++)
							{
								fileListDescriptors.Add(comHandler.FileListBuilder.FileListItems[i]);
							}
							EnableControls(null, true);


						}
					}
				}
				if (cmd == ComCommand.COM_CMD_FILE)
				{
					// A completed upload moves straight on to the next file through
					// UploadNextFile.
					if (cmdStatus == CommandStatus.OK)
					{
						EnableControls(null, true);
						UploadNextFile();

					}
					else if (cmdStatus != CommandStatus.OK_PARTIALLY)
					{
						// gprsConfigName decides which progress bar a file transfer drives, the
						// GPRS one or pbCom; the same test recurs in the download and upload
						// blocks.
						if (comHandler.FileOpFilename.Equals(gprsConfigName))
						{
							pbComGprs.Value = pbComGprs.Maximum;
						}
						else
						{
							pbCom.Value = pbCom.Maximum;
						}
					}
				}
				if (cmd == ComCommand.COM_CMD_GET_FILE)
				{
					if (cmdStatus == CommandStatus.OK || cmdStatus == CommandStatus.OK_PARTIALLY)
					{
						if (comHandler.FileOpFilename.Equals(gprsConfigName))
						{
							pbComGprs.Value = comHandler.FileBuilder.FileArray.Count;
						}
						else
						{
							pbCom.Value = comHandler.FileBuilder.FileArray.Count;
						}
						if (cmdStatus == CommandStatus.OK)
						{
							// isSaveDownloadedFile chooses between saving the bytes under the name
							// of the item selected in lvFileList and parsing them as GPRS
							// settings. A cancelled save dialog returns false, and nothing is
							// written.
							if (isSaveDownloadedFile)
							{

								SaveFileDialog dg = new SaveFileDialog();
								dg.FileName = fileListDescriptors[lvFileList.SelectedIndex].Filename;
								if (dg.ShowDialog(this).Value)
									using (Stream stream = new FileStream(dg.FileName, FileMode.Create))
									{
										using (BinaryWriter writer = new BinaryWriter(stream))
										{
											writer.Write(comHandler.FileBuilder.FileArray.ToArray());
										}
									}
							}
							else
							{
								if (comHandler.FileOpFilename.Equals(gprsConfigName))
								{
									pbComGprs.Maximum = 1;
									pbComGprs.Value = 1;
								}
								else
								{
									pbCom.Maximum = 1;
									pbCom.Value = 1;
								}
								DisplayGprsSettings(ParseGprsSettings(comHandler.FileBuilder.FileArray.ToArray()));
							}
							EnableControls(null, true);

						}
					}
				}

				if (cmd == ComCommand.COM_CMD_FILE)
				{
					// Upload progress is taken from the handler's SendFilePos.
					if (cmdStatus == CommandStatus.OK || cmdStatus == CommandStatus.OK_PARTIALLY)
					{
						if (comHandler.FileOpFilename.Equals(gprsConfigName))
						{
							pbComGprs.Value = comHandler.SendFilePos;
						}
						else
						{
							pbCom.Value = comHandler.SendFilePos;
						}
						if (cmdStatus == CommandStatus.OK)
						{
							EnableControls(null, true);
						}

					}
				}


				if (cmd == ComCommand.COM_CMD_GET_STATUS)
				{
					if (cmdStatus == CommandStatus.OK)
					{
						StatusPayload sp = comHandler.StatusPayload;
						// Packs the first two version numbers as major*100+minor, so 2.06 becomes
						// 206 for the feature checks below. The text shows all three numbers; for
						// example 2, 6, 13 display as "v2.06.0013".
						deviceFwVersion = sp.FirmwareVersion[0] * 100 + sp.FirmwareVersion[1];
						tbProComStateFwVersionValue.Text = string.Format("v{0}.{1:00}.{2:0000} {3}", sp.FirmwareVersion[0],
										sp.FirmwareVersion[1], sp.FirmwareVersion[2], sp.FirmwareVersionString);
						tbProComStateFwDateValue.Text = sp.FirmwareDate.HasValue ? sp.FirmwareDate.Value.ToString("yyyy-MM-dd") : string.Empty;
						tbProComStateClockDateValue.Text = sp.Date_Time.ToString("yyyy-MM-dd");
						tbProComStateClockTimeValue.Text = sp.Date_Time.ToString("HH:mm:ss");
						tbProComStateSupplyVoltageValue.Text = string.Format("{0:0.00} V", sp.V_Dc);
						tbProComStateTemperatureValue.Text = string.Format("{0:0.0} °C", sp.Temperature);

						tbProComStateBatteryVoltageValue.Text = string.Format("{0:0.00} V", sp.V_Akku);

						tbProComStateChargeValue.Text = sp.IsCharging == true ?
							Translate.GetValue("stateChargingOn", "Text") : Translate.GetValue("stateChargingOff", "Text");
						// The GPRS state is shown only when the handler reports GPRS support;
						// otherwise a dash is shown.
						if (comHandler.IsGprsSupport)
							tbProComStateGprsValue.Text = sp.IsGprsActive == true ?
								Translate.GetValue("stateGprsActive", "Text") : Translate.GetValue("stateGprsInactive", "Text");
						else
							tbProComStateGprsValue.Text = "-";

						tbGSMModuleStateStateValue.Text = sp.GsmState == StatusPayload.GsmStates.WAITING_FOR_REGISTRATION ?
							Translate.GetValue("stateGsmRegistering", "Text") : sp.GsmState == StatusPayload.GsmStates.ACTIVE ?
							Translate.GetValue("stateGsmActive", "Text") : Translate.GetValue("stateGsmInactive", "Text");
						tbGSMModuleStateSignalStrengthValue.Text = sp.SignalStrength.ToString();
						pbGSMModuleStateSignalStrength.Value = sp.SignalStrength;
						tbGSMModuleStateSIM1ProviderValue.Text = sp.Sim1_ProviderName;
						#region Radio Info
						tbIQRFInternalVerVal.Text = sp.IqRF_Internal_Version.ToString();
						// For each remote radio unit, a zero version, a zero battery value or a
						// timestamp in 1970 is shown as a dash. Timestamps use the culture of the
						// current language id.
						if (sp.IqRF1_Remote_Version == 0)
							tbIQRF1VerVal.Text = "-";
						else
							tbIQRF1VerVal.Text = sp.IqRF1_Remote_Version.ToString();
						if (sp.IqRF1_Remote_Battery == 0)
							tbIQRF1BattVal.Text = "-";
						else
							tbIQRF1BattVal.Text = sp.IqRF1_Remote_Battery.ToString("F") + " V";

						if (sp.IqRF1_Remote_TimeStamp.Year == 1970)
							tbIQRF1TimestampVal.Text = "-";
						else
							tbIQRF1TimestampVal.Text = sp.IqRF1_Remote_TimeStamp.ToString(CultureInfo.CreateSpecificCulture(LanguageContext.LanguageId.ToLower()));

						if (sp.IqRF2_Remote_Version == 0)
							tbIQRF2VerVal.Text = "-";
						else
							tbIQRF2VerVal.Text = sp.IqRF2_Remote_Version.ToString();
						if (sp.IqRF2_Remote_Battery == 0)
							tbIQRF2BattVal.Text = "-";
						else
							tbIQRF2BattVal.Text = sp.IqRF2_Remote_Battery.ToString("F") + " V";

						if (sp.IqRF2_Remote_TimeStamp.Year == 1970)
							tbIQRF2TimestampVal.Text = "-";
						else
							tbIQRF2TimestampVal.Text = sp.IqRF2_Remote_TimeStamp.ToString(CultureInfo.CreateSpecificCulture(LanguageContext.LanguageId.ToLower()));

						#endregion
						// With isVersionCheck, the firmware variant must match isGsmAid. A GPRS
						// build is rejected when isGsmAid is set, a GSM build when it is not, and
						// a mismatch closes the window.
						if (isVersionCheck)
						{
							if ((isGsmAid && sp.FirmwareVersionString.Contains("GPRS")) ||
									(!isGsmAid && sp.FirmwareVersionString.Contains("GSM")))
							{
								MessageBox.Show(Translate.GetValue("msgInvalidVersion", "Message"), "Remoter");
								this.Close();
							}
						}

						// The newer settings are enabled only from firmware 2.04 (204) on; from
						// 2.06 the status also reports whether a SIM PIN is needed.
						if (deviceFwVersion >= 204)
						{
							cbxLowBattEvent.IsEnabled = true;
							gridRFTRDet.IsEnabled = true;
							gridCallRingerVolume.IsEnabled = true;
							gridOutRingDur.IsEnabled = true;
							gridArmletLostTimeout.IsEnabled = true;
							if (deviceFwVersion >= 206)
							{
								// request for SIM codes
								if (!comHandler.IsWaitingForSimCheck && sp.IsSimPinReq)
								{
									// IsWaitingForSimCheck keeps the PIN dialog from reappearing
									// on later status polls while SIMPIN is pending. Cancelling
									// the dialog closes the window.
									WindowSimPassword pwWindow = new WindowSimPassword(this, this.comHandler);
									pwWindow.ShowDialog();
									if (pwWindow.DialogResult == true)
									{
										comHandler.IsWaitingForSimCheck = true;
										comHandler.ForceCommand(ComCommand.COM_CMD_SIMPIN, true);
									}
									else
									{
										this.Close();
									}

								}

							}

						}
						else
						{
							cbxLowBattEvent.IsEnabled = false;
							gridRFTRDet.IsEnabled = false;
							gridCallRingerVolume.IsEnabled = false;
							gridOutRingDur.IsEnabled = false;
							gridArmletLostTimeout.IsEnabled = false;
						}

					}
				}

				if (cmd == ComCommand.COM_CMD_CHECK_GPRS_PW)
				{
					if (cmdStatus == CommandStatus.OK)
					{
						btnGprsLogin.Visibility = System.Windows.Visibility.Collapsed;
						btnGprsReadSettings.Visibility = System.Windows.Visibility.Visible;
						btnGprsWriteSettings.Visibility = System.Windows.Visibility.Visible;
						btnGprsReadSettings.IsEnabled = true;
						btnGprsWriteSettings.IsEnabled = true;
					}
					else
					{
						MessageBox.Show(Translate.GetValue("msgGprsAuthError", "Message"), "Remoter");

					}
					EnableControls(null, true);
				}
			}

		}

		/// <summary>
		/// Blanks the fields filled by GET_STATUS; the radio info fields are left unchanged.
		/// </summary>
		private void ClearStatus()
		{
			tbProComStateFwVersionValue.Text = string.Empty;
			tbProComStateFwDateValue.Text = string.Empty;
			tbProComStateClockDateValue.Text = string.Empty;
			tbProComStateClockTimeValue.Text = string.Empty;
			tbProComStateSupplyVoltageValue.Text = string.Empty;
			tbProComStateTemperatureValue.Text = string.Empty;
			tbProComStateChargeValue.Text = string.Empty;
			tbProComStateGprsValue.Text = string.Empty;
			tbGSMModuleStateStateValue.Text = string.Empty;
			tbGSMModuleStateSignalStrengthValue.Text = string.Empty;
			pbGSMModuleStateSignalStrength.Value = 0;
			tbGSMModuleStateSIM1ProviderValue.Text = string.Empty;


		}
		/// <summary>
		/// Clears all three connection flags and shows the error image of the active link type.
		/// Only the internet case re-enables its connect buttons and the other link choices.
		/// </summary>
		private void SetDisconnectedStatus()
		{
			isConnected = false;
			isModemConnected = false;
			isServerConnected = false;
			imgOkUsb.Visibility = Visibility.Hidden;
			imgOkModem.Visibility = Visibility.Hidden;
			imgOkInternet.Visibility = Visibility.Hidden;
			if (isInternetConnection)
			{
				imgErrorUsb.Visibility = Visibility.Hidden;
				imgErrorModem.Visibility = Visibility.Hidden;
				imgErrorInternet.Visibility = Visibility.Visible;
				btnInternetConn.IsEnabled = true;
				btnInternetDisConn.IsEnabled = false;
				rbConnUsb.IsEnabled = true;
				rbConnModem.IsEnabled = true;
			}
			else if (isModemConnection)
			{
				imgErrorUsb.Visibility = Visibility.Hidden;
				imgErrorModem.Visibility = Visibility.Visible;
				imgErrorInternet.Visibility = Visibility.Hidden;
			}
			else
			{
				imgErrorUsb.Visibility = Visibility.Visible;
				imgErrorModem.Visibility = Visibility.Hidden;
				imgErrorInternet.Visibility = Visibility.Hidden;
			}
			ClearStatus();
		}




		/// <summary>
		/// On success this only marks the link open and resets the handshake, which makes
		/// ComProcess start sending HELO. For internet links the server flag arrives separately
		/// through deviceConnector_ServerConnected.
		/// </summary>
		private void deviceConnector_Connected(bool isSuccess, string comPortName)
		{
			if (isSuccess)
			{
				RemoterMessage(string.Format("Connecting on {0}...\r\n", comPortName));
				isHandShaked = false;
				isConnected = true;
				if (isInternetConnection)
				{
					btnInternetConn.IsEnabled = false;
					btnInternetDisConn.IsEnabled = true;
				}

			}
			else
			{
				RemoterMessage("Connection error!\r\n");
				SetDisconnectedStatus();

			}
		}
		private void deviceConnector_ServerConnected()
		{
			isServerConnected = true;
		}

		private void deviceConnector_Disconnected()
		{
			// Reports and resets only when a connection was marked open, so a later disconnect
			// callback is not reported twice.
			if (isConnected)
			{
				RemoterMessage("Disconnected\r\n");
				SetDisconnectedStatus();
			}
		}








		/// <summary>
		/// Runs until isExit is set. While connected and not handshaken, it tries every second:
		/// modem links send HELO once the CSD call is up or queue AT_CHECK while waiting, and
		/// internet links send HELO only after the server connects. Once handshaken, it waits up to
		/// 60 s.
		/// </summary>
		private void ComProcess()
		{
			while (isExit == false)
			{
				int sleepTime = 1000;
				if (isConnected)
				{

					if (isHandShaked == true)
					{
						sleepTime = 60000; // 1 minute 

					}
					else
					{
						if (isModemConnection)
						{
							if (isModemConnected)
								comHandler.ForceCommand(ComCommand.COM_CMD_HELO);
							else
							{
								if (isModemWaitingForConnecting)
									comHandler.AddCommand(ComCommand.COM_CMD_AT_CHECK);
							}
						}
						else
						{
							if (isInternetConnection == false || (isInternetConnection == true && isServerConnected == true))
								comHandler.ForceCommand(ComCommand.COM_CMD_HELO);
						}
					}
				}
				else
				{
					// While disconnected with a modem waiting to connect, a CONNECTION_ERROR for
					// AT_CHECK is raised synchronously on the dispatcher every second, keeping the
					// modem indicators at disconnected.
					if (isModemWaitingForConnecting)
					{
						// send event for failed csd connection
						this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal,
							new System.Windows.Threading.DispatcherOperationCallback(delegate(object arg)
							{
								comHandler_CommandFinishedEvent(ComCommand.COM_CMD_AT_CHECK, CommandStatus.CONNECTION_ERROR, 0);
								return null;
							}), new object[] { });

					}


				}

				if (isConnected)
				{
					// Sleeps in slices of at most 1000 ms, so the loop notices isExit, a lost
					// connection or a lost handshake within a second; a 60000 ms wait becomes up
					// to 60 slices.
					while (isConnected == true && sleepTime > 0 && isExit == false)
					{
						int sleep = Math.Min(sleepTime, 1000);
						Thread.Sleep(sleep);
						sleepTime = sleepTime - sleep;
						if (isHandShaked == false)
							break;
					}
				}
				else
					Thread.Sleep(sleepTime);
			}
		}



		/// <summary>
		/// Once a second after the handshake, queues periodic reads, each gated by its own flag:
		/// console and status only on non-internet links, and the event list on any link.
		/// </summary>
		private void CmdProcess()
		{
			while (isExit == false)
			{
				Thread.Sleep(1000);
				if (isHandShaked == true)
				{
					if (isInternetConnection == false)
					{
						if (isLogEnable)
							comHandler.AddCommand(ComCommand.COM_CMD_GET_CONSOLE);
						if (isStatusEnable)
							comHandler.AddCommand(ComCommand.COM_CMD_GET_STATUS);
					}
					if (isEventListEnable)
						comHandler.AddCommand(ComCommand.COM_CMD_GET_EVENTLIST);
				}
			}
		}
	}
}
