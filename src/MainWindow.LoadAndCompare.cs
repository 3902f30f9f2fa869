/*
 * Sets up the main window and handles the two ways a configuration reaches the screen or a report.
 * Window_Loaded picks the UI language, asks for GSM or GPRS mode, and reads saved settings from
 * the registry. It then reapplies any restore file, hides controls that do not apply to the chosen
 * mode, and wires the device connector and communication handler before starting the worker
 * threads. ConfigToScreen walks a ConfigBuilder's entries and routes each one by type and name to
 * a control. CompareConfig matches a local and a device configuration by entry name and lists the
 * differing ones, using ConfigNameToDisplayName for their labels. RemoterMessage and LogToFile
 * send status text to every state buffer and to the log file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Shapes;
using System.IO;
using System.Net.Sockets;
using System.Globalization;
using Microsoft.Win32;
using System.Threading;

namespace Remoter
{
	public partial class MainWindow : Window
	{

		#region " Event handlers "

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			// Language
			string[] languageIds;
			// Stays null unless the registry holds a string "LanguageId"; a value of another type
			// also yields null through the as cast.
			string languageId = null;

			// Read desired language from registry
			RegistryKey rkSettings = Registry.CurrentUser.OpenSubKey(SettingsPath);
			if (rkSettings != null)
			{
				try { languageId = rkSettings.GetValue("LanguageId") as string; }
				catch { }
				rkSettings.Close();
			}
			if (languageId == null)
			{	// Use the currenct UI language
				// Falls back to the thread culture's two-letter code in upper case, e.g. "de"
				// becomes "DE", so it can be compared with the ids from GetLanguageIds.
				languageId = Thread.CurrentThread.CurrentCulture.TwoLetterISOLanguageName.ToUpper();
			}


			// Collect all existing languages for language menu
			languageIds = LanguageManager.LanguageContext.GetLanguageIds();
			// Every available language gets a menu descriptor; setLanguage runs only for an exact,
			// case-sensitive match, so an unmatched id leaves the current language unchanged.
			foreach (string lng in languageIds)
			{
				languageDescriptors.Add(new LanguageManager.LanguageDescriptor(lng));
				if (languageId.Equals(lng)) setLanguage(lng);
			}

			bool quitEarly = false;
			// When the mode was not fixed by a parameter, the choice dialog decides it; cancelling
			// the dialog sets quitEarly, and the window is then closed at the end of this handler.
			if (!isGsmAidParam)
			{
				// Do the defining dialog.
				WindowChoice.ChoiceParam cp = new WindowChoice.ChoiceParam();
				WindowChoice wc = new WindowChoice(cp);
				if (wc.ShowDialog() == true)
				{
					isGsmAid = cp.DlgChoice == WindowChoice.DlgChoice.GSM;
					Visibility = Visibility.Visible;
				}
				else
				{
					quitEarly = true;
				}
			}

			// The event type table is built for the chosen mode even on the early-quit path.
			if (isGsmAid)
				EventTypeDescriptor.createGsmEvents();
			else
				EventTypeDescriptor.createGPRSEvents();
			
			if (!quitEarly)
			{
				// Rename title.
				System.Version version = Assembly.GetExecutingAssembly().GetName().Version;
				// Packs major and minor into a two-decimal number, e.g. version 2.5 gives 205 /
				// 100 = 2.05, and minor 12 gives 2.12; N2 in the title then shows "v2.05".
				Version = (Convert.ToDecimal(version.Major * 100 + version.Minor)) / 100;
				Title = string.Format(CultureInfo.InvariantCulture, "{0} {1} {2} v{3:N2}", ProductName, isGsmAid ? "GSM" : "GPRS", "Remoter", Version);
				
				// In auto-login mode the login button is hidden and the read and write settings
				// buttons are shown and enabled right away.
				if (isGprsAutoLogin)
				{
					btnGprsLogin.Visibility = System.Windows.Visibility.Collapsed;
					btnGprsReadSettings.Visibility = System.Windows.Visibility.Visible;
					btnGprsWriteSettings.Visibility = System.Windows.Visibility.Visible;

					btnGprsReadSettings.IsEnabled = true;
					btnGprsWriteSettings.IsEnabled = true;
				}

				btnStateMessagesClear_Click(null, null);

				// Update settings
				autoUpdateTime = DateTime.Now;

				// Auto update defaults to on when the settings key is missing or AutoUpdate is
				// absent.
				bool isAU = true;
				rkSettings = Registry.CurrentUser.OpenSubKey(SettingsPath);
				if (rkSettings != null)
				{
					bool isSilent = false;
					try
					{
						// The int casts throw if a value is missing or not a DWORD, and the empty
						// catch then skips every later read in this block, so the update date and
						// the four connection fields stay unset.
						if ((int)rkSettings.GetValue("AutoUpdate") != 0)
						{
							// The counter is started 30 below autoUpdatePeriod rather than at
							// zero.
							autoUpdateCounter = autoUpdatePeriod - 30;
							if ((int)rkSettings.GetValue("SilentUpdate") != 0)
							{
								isSilent = true;
							}
						}
						else
						{
							isAU = false;
						}

						// The next update date must be stored as "yyyy-MM-dd"; another format
						// throws and skips the connection fields that follow.
						autoUpdateTime = DateTime.ParseExact((string)rkSettings.GetValue("NextAutoUpdate"), "yyyy-MM-dd",
							CultureInfo.InvariantCulture);

						ngcCsdPhoneNumber.SetNewContentString((string)rkSettings.GetValue("CsdPhoneNumber"));
						ngcInternetIP.SetNewContentString((string)rkSettings.GetValue("ServerHost"));
						ngcInternetPort.SetNewContentString((string)rkSettings.GetValue("ServerPort"));
						ngcInternetSerial.SetNewContentString((string)rkSettings.GetValue("ModuleSerial"));
					}
					catch { }
					rkSettings.Close();
					cbxUpdateSilent.IsChecked = isSilent;
				}
				rbUpdateAuto.IsChecked = isAU;
				rbUpdateManual.IsChecked = !isAU;

				// restore settings
				tempFileNameForUpdate = System.IO.Path.GetTempPath() + "easyAID_Remoter_Restore.rcf";
				// A restore file left in the temp folder is loaded onto the screen and then
				// deleted, so it is applied only once; a null result means nothing is restored.
				ConfigBuilder cb = ConfigBuilder.Load(tempFileNameForUpdate);
				if (cb != null)
				{
					ConfigToScreen(cb);
					try { File.Delete(tempFileNameForUpdate); }
					catch { }
				}

				// Disconnect
				deviceConnector_Disconnected();
				// Passes false for both arguments so the controls start disabled until a device
				// connects.
				EnableControls(false, false);

				gbOutCallPhoneNums.SetValue(Grid.ColumnProperty, 0);
				gbOutCallPhoneNums.SetValue(Grid.ColumnSpanProperty, 2);

				// GSM mode hides parts of the layout by setting rows and columns to zero size, so
				// these indexes must match the grid definitions in the markup.
				if (isGsmAid)
				{
					gridConnection.RowDefinitions[4].Height = new GridLength(0);
					gridConnection.RowDefinitions[5].Height = new GridLength(0);

					gridModuleState.RowDefinitions[6].Height = new GridLength(0);
					
					gpRemMon.Visibility = Visibility.Collapsed;
					sliderCallDuration.Maximum = 30;
					spUserId.Visibility = Visibility.Collapsed;
					ngcRFID2.Visibility = Visibility.Collapsed;
					ngcRFID3.Visibility = Visibility.Collapsed;
					ngcRFID4.Visibility = Visibility.Collapsed;
					tbRFID1.Visibility = Visibility.Collapsed;
					tbRFID2.Visibility = Visibility.Collapsed;
					tbRFID3.Visibility = Visibility.Collapsed;
					tbRFID4.Visibility = Visibility.Collapsed;
					tiGprsSetup.Visibility = Visibility.Collapsed;
					gbFmFreq.Visibility = Visibility.Collapsed;

					gbStateReports.SetValue(Grid.ColumnSpanProperty, 2);
					gbReminderTiming.SetValue(Grid.ColumnSpanProperty, 2);
					
					gridMaxCallDur.Visibility = Visibility.Collapsed;
					
					EventTypeDescriptor.FixForGsmAid();

					gridEvent.ColumnDefinitions[2].Width = new GridLength(0);
					gridEvent.ColumnDefinitions[3].Width = new GridLength(0);
					gridEvent.ColumnDefinitions[4].Width = new GridLength(0);

					gridEvent.ColumnDefinitions[6].Width = new GridLength(0);
					gridEvent.ColumnDefinitions[7].Width = new GridLength(0);
					gridEvent.ColumnDefinitions[8].Width = new GridLength(0);

					// These flags are read by CreateDefaultAlarmEventDescriptor, so they must be
					// set before any event matrix is turned into descriptors.
					isVisiblePartCode = false;
					isVisibleCid = false;
					isVisibleZone = false;
					isVisiblePhones = true; ;
					isVisibleMonStation = false;
					isVisibleGprs = false;
					isVisibleAudioIndex = false;
					isVisibleSms = true;
					isVisibleRelays = false;

					eventList_isCid = false;
					eventList_isGprs = false;
				}
				else
				{
					// GPRS mode hides a different set of event grid columns and turns off the
					// phone and SMS columns of the event list.
					gridEvent.ColumnDefinitions[5].Width = new GridLength(0);
					gridEvent.ColumnDefinitions[6].Width = new GridLength(0);

					gridEvent.ColumnDefinitions[9].Width = new GridLength(0);
					gridEvent.ColumnDefinitions[10].Width = new GridLength(0);

					eventList_isPhone = false;
					eventList_isSms = false;
					eventList_isMonStation = true;
				}

				// Copies the mode-dependent column flags to the event list in one place, after
				// both branches have set them.
				eventList.IsCid = eventList_isCid;
				eventList.IsPhone = eventList_isPhone;
				eventList.IsSms = eventList_isSms;
				eventList.IsGprs = eventList_isGprs;
				eventList.IsMonStation = eventList_isMonStation;
				
				btnZonePatterns_Click(null, null);
				// Device connector
				deviceConnector = new FtdiDeviceConnector(Dispatcher, 14400, "USB TELL DEVICE", false);
				// Handlers are attached before the worker threads start, so connect and disconnect
				// events raised from that point on are handled.
				deviceConnector.Connected += new DeviceConnector.ConnectedEvent(deviceConnector_Connected);
				deviceConnector.Disconnected += new DeviceConnector.DisconnectedEvent(deviceConnector_Disconnected);

				comHandler = new CommunicationHandler(deviceConnector, Dispatcher);
				comHandler.CommandFinishedEvent += new CommunicationHandler.CommandFinishedEventHandler(comHandler_CommandFinishedEvent);
				comHandler.CommunicationLogEvent += new CommunicationHandler.CommunicationLogEventHandler(comHandler_CommunicationLogEvent);

				comThread = new Thread(ComProcess);
				comThread.Start();

				cmdThread = new Thread(CmdProcess);
				cmdThread.Start();

				// The update thread runs only in GPRS mode.
				if (!isGsmAid)
				{
					updateThread = new Thread(UpdateProcess);
					updateThread.Start();
				}
			}
			else
			{
				Close();
			}
		}
		/// <summary>
		/// Routes communication log text into the same path as the window's own status messages.
		/// </summary>
		void comHandler_CommunicationLogEvent(string log)
		{
			RemoterMessage(log);
		}
		private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// Without a handler (e.g. after cancelling the mode dialog) there is no exit command
			// to send and no connector to close.
			if (comHandler != null)
			{
				// The exit command is forced for the communication handler before the connector is
				// closed.
				comHandler.ForceCommand(CommunicationHandler.ComCommand.COM_CMD_EXIT, true);

				if (deviceConnector != null)
					deviceConnector.Close();
			}

			isExit = true;
		}

		#endregion

		#region " Private procedures "

		/// <summary>
		/// Builds one prefixed line, optionally stamped with the current time, writes it to the log
		/// file and appends it to every state buffer. Only the buffer whose index matches
		/// GetStateBufferIndex is mirrored into the text box.
		/// </summary>
		private void RemoterMessage(string text)
		{
			string localMsg = string.Format("{0}{1}", "********** Remoter: ", text);

			if (isLogTime)
				localMsg = DateTime.Now.ToString("[yyyy-MM-dd HH:mm:ss] ") + localMsg;

			LogToFile(localMsg);

			for (int stateBufferIndex = 0; stateBufferIndex < stateBuffers.Length; stateBufferIndex++)
			{
				stateBuffers[stateBufferIndex] += localMsg;

				int stateIndex = GetStateBufferIndex();
				if (stateIndex == stateBufferIndex)
					tbxStateMessages.AppendText(localMsg);

				// Trimming keeps the newest text: once a buffer passes 51200 characters, it is cut
				// down to its last 40960, e.g. a length of 51300 removes the first 10340
				// characters.
				if (stateBuffers[stateBufferIndex].Length > 51200)
				{
					int toRemoveLength = stateBuffers[stateBufferIndex].Length - 40960;
					stateBuffers[stateBufferIndex] = stateBuffers[stateBufferIndex].Substring(toRemoveLength);

					if (stateIndex == stateBufferIndex)
					{
						// Removes the first toRemoveLength characters of the text box, the same
						// count as was cut from the start of the buffer, so the box keeps mirroring it.
						tbxStateMessages.Select(0, toRemoveLength);
						tbxStateMessages.SelectedText = string.Empty;
					}
				}
				// Auto-scrolls only while the user has no text selected, so a selection is not
				// lost.
				if (tbxStateMessages.SelectionLength == 0)
					tbxStateMessages.ScrollToEnd();
			}
		}
		/// <summary>
		/// Builds a descriptor from the current column visibility flags; the final argument is true
		/// only for an event matrix whose EventId is 900.
		/// </summary>
		private AlarmEventControlDescriptor CreateDefaultAlarmEventDescriptor(EventMatrix em)
		{
			if (em.EventId == 900)
				return new AlarmEventControlDescriptor(em, isVisiblePartCode, isVisibleCid, isVisibleZone, isVisiblePhones, isVisibleMonStation, isVisibleGprs, isVisibleAudioIndex, isVisibleSms, isVisibleRelays, true);
			else
				return new AlarmEventControlDescriptor(em, isVisiblePartCode, isVisibleCid, isVisibleZone, isVisiblePhones, isVisibleMonStation, isVisibleGprs, isVisibleAudioIndex, isVisibleSms, isVisibleRelays, false);
		}
		/// <summary>
		/// Rebuilds the event descriptor list and updates controls from the entries it recognises;
		/// entries with unknown names are ignored. Controls with no matching entry keep their
		/// earlier values.
		/// </summary>
		private void ConfigToScreen(ConfigBuilder cb)
		{
			alarmEventControlDescriptors.Clear();
				
			foreach (ConfigBase cs in cb.ConfigList)
			{
				if (cs is ConfigArray)
				{
					ConfigArray ca = cs as ConfigArray;
					if (ca.Name.Equals("PW"))
						continue;
					if (ca.Name.Equals("EventMatrixDesc"))
						continue;
					else if (ca.Name.StartsWith("EVM"))
					{
						// Each EVM array appends its matrices, and all descriptors are then
						// renumbered from 1, so several EVM arrays build one list in config order.
						EventMatrixBuilder emb = EventMatrixBuilder.FromConfigArray(ca);
						if (emb != null)
						{
							foreach (EventMatrix em in emb.EventMatrices)
							{
								em.IsShowDefault = false;
								alarmEventControlDescriptors.Add(CreateDefaultAlarmEventDescriptor(em));
							}
							for (int i = 0; i < alarmEventControlDescriptors.Count; i++)
							{
								alarmEventControlDescriptors[i].Order = i+1;
							}

							if (alarmEventControlDescriptors.Count > 0)
							{
								gridEvent.Visibility = Visibility.Visible;
								tbAddComment.Visibility = Visibility.Collapsed; ;
							}
							else
							{
								gridEvent.Visibility = Visibility.Hidden;
								tbAddComment.Visibility = Visibility.Visible;
							}
						}
					}

					else if (ca.Name.StartsWith("SMS"))
					{
						// An SMS entry only affects a descriptor that already exists, so it must
						// come after the EVM arrays in the list. An empty payload leaves the text
						// as it was.
						if (ca.ConfigValue.Length != 0)
						{
							// The digits after "SMS" give the zero-based descriptor index, e.g.
							// "SMS3" targets index 3.
							int order = Convert.ToInt32(ca.Name.Substring(3));
							string strSmsUCS = string.Empty;
							for (int k = 0; k < ca.ConfigValue.Length / 2; k++)
							{
								// Each pair of bytes is read high byte first as one UTF-16
								// character, e.g. 0x00 0x48 gives 'H'; an odd trailing byte is
								// dropped.
								strSmsUCS += ((char)(ca.ConfigValue[k * 2] << 8 | ca.ConfigValue[k * 2 + 1])).ToString();
							}

							List<AlarmEventControlDescriptor> aecds = CollectAllAECDs();
							if (order < aecds.Count)
								aecds[order].EventDescriptor.SmsText = strSmsUCS;
						}
					}
					else if (ca.Name.Length == 4 && ca.Name.StartsWith("TIn") && Char.IsNumber(ca.Name[3]))
					{
						// The control name is "ngc" plus the entry name, e.g. "TIn2" looks up
						// ngcTIn2; the length and digit checks accept only a single-digit suffix.
						NumericGridControl ngc = (NumericGridControl)FindName("ngc" + ca.Name);
						ngc.SetNewContentArray(ca.ConfigValue);
					}
					else if (ca.Name.Length == 5 && ca.Name.StartsWith("TOut") && Char.IsNumber(ca.Name[4]))
					{
						NumericGridControl ngc = (NumericGridControl)FindName("ngc" + ca.Name);
						ngc.SetNewContentArray(ca.ConfigValue);
					}
					else if (ca.Name.Length == 5 && ca.Name.StartsWith("RFID") && Char.IsNumber(ca.Name[4]))
					{
						NumericGridControl ngc = (NumericGridControl)FindName("ngc" + ca.Name);
						ngc.SetNewContentArray(ca.ConfigValue);
					}
					else if (ca.Name.Length == 2 && ca.Name[0] == 'K' && Char.IsNumber(ca.Name[1]))
					{
						NumericGridControl ngc = (NumericGridControl)FindName("ngc" + ca.Name);
						ngc.SetNewContentArray(ca.ConfigValue);
					}
					else if (ca.Name.Length == 2 && ca.Name[0] == 'S' && Char.IsNumber(ca.Name[1]))
					{
						NumericGridControl ngc = (NumericGridControl)FindName("ngc" + ca.Name);
						ngc.SetNewContentArray(ca.ConfigValue);
					}
					else if (ca.Name.Equals("Sim2SmsFw"))
					{
						NumericGridControl ngc = (NumericGridControl)FindName("ngcSim2SmsFw");
						ngc.SetNewContentArray(ca.ConfigValue);
					}
					else if (ca.Name.Equals("ACCT"))
					{
						NumericGridControl ngc = (NumericGridControl)FindName("ngcUserId");
						ngc.SetNewContentArray(ca.ConfigValue);
					}
				}
				else if (cs is ConfigU8)
				{
					ConfigU8 cu8 = cs as ConfigU8;
					if (cu8.Name.Equals("AnyCallerHandling"))
						continue;
					else if (cu8.Name.Equals("CallTimeLimitIn"))
						continue;
					else if (cu8.Name.Equals("CallTimeLimitOut"))
						continue;
					else if (cu8.Name.Equals("SmsLimit"))
					{
						// A stored 0 selects the slider maximum, and any other value is shifted
						// down by one, e.g. 5 sets the slider to 4.
						sliderSmsLimit.Value = cu8.ConfigValue == 0 ? sliderSmsLimit.Maximum : cu8.ConfigValue - 1;
					}
					else if (cu8.Name.Equals("TestRep"))
					{
						nudTestPeriod.Value = cu8.ConfigValue;
					}
					else if (cu8.Name.Equals("EitherK"))
					{
						// Only bit 0 of EitherK is used.
						cbxEitherK.IsChecked = (cu8.ConfigValue & 1) != 0;
					}
					else if (cu8.Name.Equals("InCallRingDur"))
					{
						// A value outside the slider's range falls back to the slider minimum
						// instead of being clamped to the nearest end.
						sliderIncomingCallRingerDuration.Value = (cu8.ConfigValue >= sliderIncomingCallRingerDuration.Minimum && cu8.ConfigValue <= sliderIncomingCallRingerDuration.Maximum) ?
							cu8.ConfigValue : sliderIncomingCallRingerDuration.Minimum;
					}
					else if (cu8.Name.Equals("InCallRingVol"))
					{
						sliderIncomingCallRingerVolume.Value = (cu8.ConfigValue >= sliderIncomingCallRingerVolume.Minimum && cu8.ConfigValue <= sliderIncomingCallRingerVolume.Maximum) ?
							cu8.ConfigValue : sliderIncomingCallRingerVolume.Minimum;
					}
					else if (cu8.Name.Equals("CallDur"))
					{
						sliderCallDuration.Value = (cu8.ConfigValue >= sliderCallDuration.Minimum && cu8.ConfigValue <= sliderCallDuration.Maximum) ?
							cu8.ConfigValue : sliderCallDuration.Minimum;
					}
					else if (cu8.Name.Equals("NumRfPushes"))
					{
						sliderNumRfButtonPush.Value = (cu8.ConfigValue >= sliderNumRfButtonPush.Minimum && cu8.ConfigValue <= sliderNumRfButtonPush.Maximum) ?
							cu8.ConfigValue : sliderNumRfButtonPush.Minimum;
					}
					else if (cu8.Name.Equals("ArmletLostTO"))
					{
						sliderNumArmletLostTimeout.Value = (cu8.ConfigValue >= sliderNumArmletLostTimeout.Minimum && cu8.ConfigValue <= sliderNumArmletLostTimeout.Maximum) ?
							cu8.ConfigValue : sliderNumArmletLostTimeout.Minimum;
					}
					else if (cu8.Name.Equals("RemRep"))
					{
						nudRemRep.Value = cu8.ConfigValue;
					}
					else if (cu8.Name.Equals("RemRepGap"))
					{
						nudRemRepGap.Value = cu8.ConfigValue;
					}
					else if (cu8.Name.Equals("RemFlags"))
					{
						// Bits 0 to 3 switch the four reminder check boxes, e.g. 5 checks the
						// first and third.
						int flag = cu8.ConfigValue;
						cbxRemEnable1.IsChecked = (flag & 1) != 0;
						cbxRemEnable2.IsChecked = (flag & 2) != 0;
						cbxRemEnable3.IsChecked = (flag & 4) != 0;
						cbxRemEnable4.IsChecked = (flag & 8) != 0;
					}
					else if (cu8.Name.Equals("OnlineSig"))
					{
						cbxOnlineSig.IsChecked = cu8.ConfigValue != 0;
					}
					else if (cu8.Name.Equals("LowBattEvent"))
					{
						cbxLowBattEvent.IsChecked = cu8.ConfigValue != 0;
					}
				}
				else if (cs is ConfigU16)
				{
					ConfigU16 cu16 = cs as ConfigU16;
					if (cu16.Name.Equals("TmpMin"))
					{
						// Tenths are stored as integers, e.g. 235 becomes 23.5.
						nudTempMin.Value = (Convert.ToDecimal(cu16.ConfigValue)) / 10;
					}
					else if (cu16.Name.Equals("TmpMax"))
					{
						nudTempMax.Value = (Convert.ToDecimal(cu16.ConfigValue)) / 10;
					}
					else if (cu16.Name.Equals("TestRepTime"))
					{
						ushort time = cu16.ConfigValue;
						// The value is split into hour and minute by dividing by 60, e.g. 605
						// gives hour 10 and minute 5.
						tpTestRepTime.Hour = time / 60;
						tpTestRepTime.Minute = time - tpTestRepTime.Hour * 60;
					}
					else if (cu16.Name.Length == 8 && cu16.Name.StartsWith("RemTime") && Char.IsNumber(cu16.Name[7]))
					{
						// The picker name is "tp" plus the entry name, e.g. "RemTime1" looks up
						// tpRemTime1.
						TimePicker tp = (TimePicker)FindName("tp" + cu16.Name);
						ushort time = cu16.ConfigValue;
						tp.Hour = time / 60;
						tp.Minute = time - tp.Hour * 60;
					}
					else if (cu16.Name.Length == 7 && cu16.Name.StartsWith("FmFreq") && Char.IsNumber(cu16.Name[6]))
					{
						NumericUpDown nud = (NumericUpDown)FindName("nud" + cu16.Name);
						nud.Value = (Convert.ToDecimal(cu16.ConfigValue)) / 10;
					}
					else if (cu16.Name.Equals("BtnPressTime"))
					{
						nudButtonPushTime.Value = (Convert.ToDecimal(cu16.ConfigValue)) / 10;
					}
				}
			}
		}
		/// <summary>
		/// A fixed set of names is translated through "exp" keys. Any other name is looked up under
		/// "cmp" plus the name, and a "&lt;???&gt;" or empty result falls back to the raw name. The
		/// result is indented with "    - " to form a line of the difference list.
		/// </summary>
		private string ConfigNameToDisplayName(string cfgName)
		{
			string displayName = string.Empty;
			Hashtable hsh = new Hashtable();
			hsh.Add("EVM", LanguageManager.Translate.GetValue("expEVM", "Text"));
			hsh.Add("K1", LanguageManager.Translate.GetValue("expK1", "Text"));
			hsh.Add("K2", LanguageManager.Translate.GetValue("expK2", "Text"));
			hsh.Add("EitherK", LanguageManager.Translate.GetValue("expEitherK", "Text"));
			hsh.Add("AnyCallerHandling", LanguageManager.Translate.GetValue("expAnyCallerHandling", "Text"));
			hsh.Add("CallTimeLimitIn", LanguageManager.Translate.GetValue("expCallTimeLimitIn", "Text"));
			hsh.Add("CallTimeLimitOut", LanguageManager.Translate.GetValue("expCallTimeLimitOut", "Text"));
			hsh.Add("SmsLimit", LanguageManager.Translate.GetValue("expSmsLimit", "Text"));
			hsh.Add("S1", LanguageManager.Translate.GetValue("expS1", "Text"));
			hsh.Add("S2", LanguageManager.Translate.GetValue("expS2", "Text"));
			hsh.Add("ACCT", LanguageManager.Translate.GetValue("expACCT", "Text"));
			hsh.Add("TestRep", LanguageManager.Translate.GetValue("expTestRep", "Text"));

			if (hsh.ContainsKey(cfgName))
				displayName = hsh[cfgName] as string;

			if (displayName.Length == 0)
			{
				string str = LanguageManager.Translate.GetValue("cmp" + cfgName, "Text");
				if ("<???>".Equals(str)) str = null;
				displayName = string.IsNullOrEmpty(str) ? cfgName : str;
			}
			displayName = string.Format("    - {0}", displayName);

			return displayName;
		}
		/// <summary>
		/// Sorts both configurations by entry name, compares all event matrices as a single item
		/// and every other entry byte by byte, and shows the names that differ in a message box.
		/// </summary>
		private void CompareConfig(ConfigBuilder cbLocal, ConfigBuilder cbDevice)
		{
			Dictionary<string, ConfigBase> locals = new Dictionary<string, ConfigBase>();
			Dictionary<string, ConfigBase> devices = new Dictionary<string, ConfigBase>();
			List<EventMatrix> localsEvm = new List<EventMatrix>();
			List<EventMatrix> devicesEvm = new List<EventMatrix>();

			string strDiffs = string.Empty;
			bool isDiff;

			// PW and EventMatrixDesc are left out of the comparison, and SMS texts are attached to
			// the event matrices so that they are compared as part of them.
			foreach (ConfigBase cb in cbLocal.ConfigList)
			{
				if (cb.Name.StartsWith("EVM"))
				{
					EventMatrixBuilder emb = EventMatrixBuilder.FromConfigArray(cb as ConfigArray);
					if (emb != null)
						localsEvm.AddRange(emb.EventMatrices);
				}
				else if (cb.Name.StartsWith("SMS"))
				{
					ConfigArray ca = cb as ConfigArray;
					if (ca.ConfigValue.Length != 0)
					{
						int order = Convert.ToInt32(ca.Name.Substring(3));
						string strSmsUCS = string.Empty;
						for (int k = 0; k < ca.ConfigValue.Length / 2; k++)
						{
							strSmsUCS += ((char)(ca.ConfigValue[k * 2] << 8 | ca.ConfigValue[k * 2 + 1])).ToString();
						}

						// As on screen, an SMS entry only reaches a matrix read before it, so its
						// index must be below the count gathered so far.
						if (order < localsEvm.Count)
							localsEvm[order].SmsText = strSmsUCS;
					}
				}
				else if (cb.Name.Equals("EventMatrixDesc") || cb.Name.Equals("PW"))
					continue;
				else
					locals.Add(cb.Name, cb);
			}

			foreach (ConfigBase cb in cbDevice.ConfigList)
			{
				
				if (cb.Name.StartsWith("EVM"))
				{
					// EVM
					EventMatrixBuilder emb = EventMatrixBuilder.FromConfigArray(cb as ConfigArray);
					if (emb != null)
						devicesEvm.AddRange(emb.EventMatrices);
				}
				else if (cb.Name.StartsWith("SMS"))
				{
					ConfigArray ca = cb as ConfigArray;
					if (ca.ConfigValue.Length != 0)
					{
						int order = Convert.ToInt32(ca.Name.Substring(3));
						string strSmsUCS = string.Empty;
						for (int k = 0; k < ca.ConfigValue.Length / 2; k++)
						{
							strSmsUCS += ((char)(ca.ConfigValue[k * 2] << 8 | ca.ConfigValue[k * 2 + 1])).ToString();
						}

						if (order < devicesEvm.Count)
							devicesEvm[order].SmsText = strSmsUCS;
					}
				}
				else if (cb.Name.Equals("EventMatrixDesc") || cb.Name.Equals("PW"))
					continue;
				else
				{
					// A name found only on the device is added to locals with a null value, so the
					// loop below reports it as different.
					if (!locals.ContainsKey(cb.Name))
						locals.Add(cb.Name, null);

					devices.Add(cb.Name, cb);
				}
			}

			strDiffs = string.Empty;
			isDiff = false;
			// A different matrix count, or the first pair whose Equals returns false, produces a
			// single "EVM" line.
			if (localsEvm.Count == devicesEvm.Count)
			{
				for (int i = 0; i < localsEvm.Count; i++)
				{
					if (!localsEvm[i].Equals(devicesEvm[i]))
					{
						isDiff = true;
						break;
					}
				}
			}
			else
			{
				isDiff = true;
			}
			if (isDiff) strDiffs += string.Format("{0}\r\n", ConfigNameToDisplayName("EVM"));

			foreach (string id in locals.Keys)
			{

				isDiff = false;
				// An entry present on one side only counts as a difference; entries on both sides
				// differ if their serialised bytes differ in length or in any byte.
				if (locals[id] != null && devices.ContainsKey(id) && devices[id] != null)
				{
					byte[] localConfigValue = locals[id].ToArray();
					byte[] deviceConfigValue = devices[id].ToArray();

					if (localConfigValue.Length == deviceConfigValue.Length)
					{
						for (int i = 0; i < localConfigValue.Length; i++)
						{
							if (localConfigValue[i] != deviceConfigValue[i])
							{
								isDiff = true;
								break;
							}
						}
					}
					else
					{
						isDiff = true;
					}

				}
				else
				{
					isDiff = true;
				}
				if (isDiff)
					strDiffs += string.Format("{0}\r\n", ConfigNameToDisplayName(id));
			}

			// With no differing names, only the "no differences" message is shown; otherwise the
			// list follows a translated heading.
			if (strDiffs.Length == 0)
				strDiffs = LanguageManager.Translate.GetValue("msgNoDiffs", "Message");
			else
				strDiffs = string.Format("{0}:\r\n{1}", LanguageManager.Translate.GetValue("msgDiffs", "Message"), strDiffs);

			MessageBox.Show(strDiffs, "Remoter");
		}
		/// <summary>
		/// Opens the log file in append mode for every call and closes it again; no line break is
		/// added. An empty or null logFileName disables logging, and write errors only go to the
		/// debug output.
		/// </summary>
		private void LogToFile(string text)
		{
			if (!String.IsNullOrEmpty(logFileName))
			{
				try
				{
					using (FileStream fs = new FileStream(logFileName, FileMode.Append))
					{
						using (TextWriter tw = new StreamWriter(fs))
						{
							tw.Write(text);
							tw.Close();
						}
					}
				}
				catch (Exception ex)
				{
					Debug.WriteLine("Exception when writing log to a file: " + ex.Message);
				}
			}
		}
		#endregion
	}
}
