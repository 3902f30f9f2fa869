/*
 * Handles the main window's user actions for a device reached over USB, over a modem or through an
 * internet relay. Most device actions follow one pattern: check deviceConnector.IsConnected, put
 * what the command needs on comHandler (file name, file data, relay index, phone number), reset a
 * progress bar, then call comHandler.ForceCommand. The handlers here don't read the device's reply
 * themselves. The connection handlers swap the shared deviceConnector: they close the old one,
 * then build and wire a new one and hand it to comHandler. Uploads share fileUploadList and
 * fileUploadIndex, and each UploadNextFile call sends one file; local settings go to the current
 * user's registry through SaveSettings, while configs and GPRS settings move through ConfigBuilder
 * and GprsConfigFile.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using FTD2XX_NET;
using Microsoft.Win32;
using System.Data;
using System.Collections.ObjectModel;
using System.Windows.Controls.Primitives;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using LanguageManager;

namespace Remoter
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        #region Console

        /// <summary>
        /// Return sends the line to the device and clears the box, but only while connected. Up
        /// puts the last line sent back into the box for editing, whether connected or not.
        /// </summary>
        private void tbxConsoleInput_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                if (deviceConnector.IsConnected)
                {
                    // The text goes out as ASCII with CR LF appended, so characters outside ASCII
                    // are sent as '?'. ConsoleInData keeps this line after the box is cleared, and
                    // the Up key reads it back from there.
                    comHandler.ConsoleInData = Encoding.ASCII.GetBytes(tbxConsoleInput.Text + "\r\n");
                    tbxConsoleInput.Text = string.Empty;
                    comHandler.ForceCommand(CommunicationHandler.ComCommand.COM_CMD_CONSOLE, true);
                }
            }
            else if (e.Key == Key.Up)
            {
                // Example: after sending "AT" the stored bytes are A, T, CR, LF. The CR LF is cut,
                // so the box shows "AT" with the caret at 2, ready to append.
                string s = Encoding.ASCII.GetString(comHandler.ConsoleInData);
                if (s.EndsWith("\r\n"))
                {
                    s = s.Substring(0, s.Length - 2);
                }
                tbxConsoleInput.Text = s;
                tbxConsoleInput.CaretIndex = s.Length;
            }
            
        }

        #endregion

        #region File Operations

        /// <summary>
        /// Empties the local list before asking the device for its file list, so entries from an
        /// earlier listing don't mix with the new answer.
        /// </summary>
        private void ButtonGetList_Click(object sender, RoutedEventArgs e)
        {
            if (deviceConnector.IsConnected)
            {
                fileListDescriptors.Clear();
                comHandler.ForceCommand(CommunicationHandler.ComCommand.COM_CMD_GET_FILELIST, true);
            }
        }
        
        

        /// <summary>
        /// Downloads the selected file. The list view's selected index is used directly as an index
        /// into fileListDescriptors, so both must list the same files in the same order.
        /// </summary>
        private void ButtonFileSave_Click(object sender, RoutedEventArgs e)
        {
            if (deviceConnector.IsConnected)
            {
                if (lvFileList.SelectedIndex != -1)
                {
                    pbCom.Value = 0;
                    // The progress bar runs from 0 to the file size that the descriptor reports.
                    pbCom.Maximum = fileListDescriptors[lvFileList.SelectedIndex].Size;

                    // True marks this download as one to save to disk. The GPRS settings read sets
                    // it false instead.
                    isSaveDownloadedFile = true;
                    comHandler.FileOpFilename = fileListDescriptors[lvFileList.SelectedIndex].Filename;
                    comHandler.ForceCommand(CommunicationHandler.ComCommand.COM_CMD_GET_FILE, true);
                }
            }
        }

        /// <summary>
        /// Save and delete need a selected row, so both buttons follow whether anything is
        /// selected.
        /// </summary>
        private void lvFileList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            bool isEnabled = lvFileList.SelectedIndex != -1;
            btnFileSave.IsEnabled = isEnabled;
            btnFileDelete.IsEnabled = isEnabled;
        }

        /// <summary>
        /// Sends one file per call, the one at fileUploadIndex, and then moves the index on, so
        /// repeated calls walk the array from first to last. A null list (the firmware and GPRS
        /// writes set it) or an index past the end makes the call do nothing.
        /// </summary>
        private void UploadNextFile()
        {
            if (fileUploadList != null)
            {
                if (fileUploadIndex < fileUploadList.Length)
                {
                    byte[] fileData;
                    using (Stream inputStream = new FileStream(fileUploadList[fileUploadIndex], FileMode.Open))
                    {
                        using (BinaryReader reader = new BinaryReader(inputStream))
                        {
                            // The whole file is read into memory and sent as one FileBuilder. The
                            // progress bar's range is the file length in bytes.
                            fileData = new byte[reader.BaseStream.Length];
                            reader.Read(fileData, 0, fileData.Length);

                            pbCom.Value = 0;
                            pbCom.Maximum = fileData.Length;

                            // Only the bare file name goes to the device, never the local folder
                            // path.
                            comHandler.FileOpFilename = System.IO.Path.GetFileName(fileUploadList[fileUploadIndex]);
                            comHandler.FileBuilder = FileBuilder.FromArray(fileData);
                            comHandler.ForceCommand(CommunicationHandler.ComCommand.COM_CMD_BULK_FILE, true);
                        }
                    }

                    // The index advances after the command is started, so the next call picks the
                    // following file.
                    fileUploadIndex++;
                }
            }
        }

        /// <summary>
        /// Uploads one file chosen by the user. When a device file is selected, its name is offered
        /// as the starting file name.
        /// </summary>
        private void btnFileUpload_Click(object sender, RoutedEventArgs e)
        {
            if (deviceConnector.IsConnected)
            {
                string fileNameInit = lvFileList.SelectedIndex != -1 ? fileListDescriptors[lvFileList.SelectedIndex].Filename : string.Empty;
                OpenFileDialog ofd = new OpenFileDialog();
                ofd.FileName = fileNameInit;
                if (ofd.ShowDialog(this).Value == true)
                {
                    // A one-element list runs single uploads through the same path as folder
                    // uploads.
                    fileUploadList = new string[] { ofd.FileName };
                    fileUploadIndex = 0;
                    UploadNextFile();
                }
            }
        }

        private void btnFileUploadFolder_Click(object sender, RoutedEventArgs e)
        {
            if (deviceConnector.IsConnected)
            {
                // The user picks the folder, starting at the usual one. Directory.GetFiles without a
                // pattern lists every file in the top folder only, not in subfolders. The files go
                // up in the order of that array, starting at index 0.
                System.Windows.Forms.FolderBrowserDialog fbd = new System.Windows.Forms.FolderBrowserDialog();
                fbd.SelectedPath = "C:\\easyAID_Files";
                if (fbd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    fileUploadList = Directory.GetFiles(fbd.SelectedPath);
                    fileUploadIndex = 0;
                    UploadNextFile();
                }
            }
        }

        private void btnFileDelete_Click(object sender, RoutedEventArgs e)
        {

        }

        #endregion

        #region Additional Commands

        /// <summary>
        /// Each of these three buttons sends one command with no parameters, and only while
        /// connected.
        /// </summary>
        private void btnStopAlarm_Click(object sender, RoutedEventArgs e)
        {
            if (deviceConnector.IsConnected)
            {
                comHandler.ForceCommand(CommunicationHandler.ComCommand.COM_CMD_STOP_ALARMS, true);
            }
        }

        private void btnEraseEventList_Click(object sender, RoutedEventArgs e)
        {
            if (deviceConnector.IsConnected)
            {
                comHandler.ForceCommand(CommunicationHandler.ComCommand.COM_CMD_ERASE_EVENT_LIST, true);
            }

        }

        private void btnSync_Click(object sender, RoutedEventArgs e)
        {
            if (deviceConnector.IsConnected)
            {
                comHandler.ForceCommand(CommunicationHandler.ComCommand.COM_CMD_SYNC_DATETIME, true);
            }
        }

        #endregion

        #region Messaging

        /// <summary>
        /// One bit per console type: bit N is ConsolePayload.ConsoleType N.
        /// </summary>
        private enum StateBufferIndex
        {
            General = 1 << (int)ConsolePayload.ConsoleType.GENERAL,
            Gsm = 1 << (int)ConsolePayload.ConsoleType.GSM_MODULE,
            Dtmf = 1 << (int)ConsolePayload.ConsoleType.DTMF,
            Event = 1 << (int)ConsolePayload.ConsoleType.EVENT
        }
      
        /// <summary>
        /// Combines the four message check boxes into one number with one bit per checked type, so
        /// each combination of boxes names its own buffer. With none checked the result is 0.
        /// stateBuffers needs an entry for every value up to all four bits set.
        /// </summary>
        private int GetStateBufferIndex()
        {
            int index = 0;
            if (cbxGenMsg.IsChecked.Value)
            {
                index |= (int)StateBufferIndex.General;
            }
            if (cbxGsmMsg.IsChecked.Value)
            {
                index |= (int)StateBufferIndex.Gsm;
            }
            if (cbxDtmfMsg.IsChecked.Value)
            {
                index |= (int)StateBufferIndex.Dtmf;
            }
            if (cbxEventMsg.IsChecked.Value)
            {
                index |= (int)StateBufferIndex.Event;
            }

            return index;
        }

        /// <summary>
        /// Shows the stored messages for the current mix of check boxes and scrolls to the end so
        /// the newest lines are visible.
        /// </summary>
        private void cbxMsg_Click(object sender, RoutedEventArgs e)
        {
            int index = GetStateBufferIndex();
            tbxStateMessages.Text = stateBuffers[index];
            tbxStateMessages.ScrollToEnd();
        }
        #endregion

        #region Event List
        /// <summary>
        /// Opens the event list modally with the shared comHandler and the five eventList_ flags as
        /// they stand. The main window waits until it closes.
        /// </summary>
        private void btnEventList_Click(object sender, RoutedEventArgs e)
        {
            WindowEventList w = new WindowEventList(this, comHandler, eventList_isCid, eventList_isPhone, eventList_isSms, eventList_isGprs, eventList_isMonStation);
            w.ShowDialog();
        }
        #endregion
        #region Save/Load Config
       
        /// <summary>
        /// Builds the config from the screen before the dialog opens, but stamps the program
        /// version only once a file name is chosen. Save returns false on failure, which shows a
        /// translated error.
        /// </summary>
        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            ConfigBuilder cb = BuildConfig(true);
            SaveFileDialog sfd = new SaveFileDialog();
            sfd.Filter = "Remoter config files (*.rcf)|*.rcf|All files (*.*)|*.*";
            sfd.AddExtension = true;
            if (sfd.ShowDialog(this).Value == true)
            {
                cb.Version = Version;
                if (!cb.Save(sfd.FileName))
                {
                    MessageBox.Show(LanguageManager.Translate.GetValue("msgConfigSaveError", "Message"), "Remoter");
                }
            }
        }

        /// <summary>
        /// Load returns null for a file it can't read. Only a loaded config is copied to the
        /// screen, so a failed load leaves the screen as it was.
        /// </summary>
        private void btnLoad_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.Filter = "Remoter config files (*.rcf)|*.rcf|All files (*.*)|*.*";
            if (ofd.ShowDialog(this).Value == true)
            {
                ConfigBuilder cb = ConfigBuilder.Load(ofd.FileName);
                if (cb != null)
                {
                    ConfigToScreen(cb);
                }
                else
                {
                    MessageBox.Show(LanguageManager.Translate.GetValue("msgConfigLoadError", "Message"), "Remoter");
                }
            }
        }

        /// <summary>
        /// Compares the screen config with the device. Progress counts numConfigs steps, and
        /// controls are turned off before the command starts.
        /// </summary>
        private void btnCompare_Click(object sender, RoutedEventArgs e)
        {
            if (deviceConnector.IsConnected)
            {
                pbCom.Value = 0;
                pbCom.Maximum = numConfigs;
                EnableControls(false, null);
                comHandler.ForceCommand(CommunicationHandler.ComCommand.COM_CMD_COMPARE_CONFIG, true);
            }
        }

        #endregion

        #region Screen To Config
        /// <summary>
        /// Rebuilds the label of the SMS limit slider. The top slider position means no limit; any
        /// other position shows one more than the slider value, so 0 reads as 1 SMS and 4 as 5 SMS.
        /// sender and e are never read, which lets setLanguage call this with nulls to refresh the
        /// text in a new language.
        /// </summary>
        private void sliderSmsLimit_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The label may not exist yet if the slider raises this while the window is still
            // being built.
            if (tbxSmsLimit != null)
            {
                tbxSmsLimit.Text = sliderSmsLimit.Value == sliderSmsLimit.Maximum ? 
                                LanguageManager.Translate.GetValue("sliderNoLimit", "Text") :
                                string.Format("{0} {1}", 
                                              ((int)sliderSmsLimit.Value)+1,
                                              LanguageManager.Translate.GetValue("sliderSms", "Text"));
            }
        }

        /// <summary>
        /// The password dialog works with comHandler. The change-password command is sent only when
        /// the dialog closes with OK, not when it is cancelled or closed.
        /// </summary>
        private void btnPassword_Click(object sender, RoutedEventArgs e)
        {
            WindowPasswordChange w = new WindowPasswordChange(this, comHandler);
            w.ShowDialog();
            if (w.DialogResult.HasValue && w.DialogResult.Value == true)
            {
                comHandler.ForceCommand(CommunicationHandler.ComCommand.COM_CMD_CHANGE_PASSWORD, true);
            }
        }
        #endregion

        #region Interface Events
        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {

        }

        #endregion

        #region Export

        /// <summary>
        /// Same flow as saving a config, except the result is written as text through Export.
        /// </summary>
        private void btnExport_Click(object sender, RoutedEventArgs e)
        {
            ConfigBuilder cb = BuildConfig(true);
            SaveFileDialog sfd = new SaveFileDialog();
            sfd.Filter = "txt files (*.txt)|*.txt|All files (*.*)|*.*";
            sfd.AddExtension = true;
            if (sfd.ShowDialog(this).Value == true)
            {
                cb.Version = Version;
                if (!cb.Export(sfd.FileName))
                {
                    MessageBox.Show(Translate.GetValue("msgConfigExportError", "Message"), "Remoter");
                }
            }
        }
        #endregion

        #region Select Input Name
        /// <summary>
        /// Works out an input number from the label next to the combo box, found by name in the
        /// same StackPanel. Both branches drop the first three characters and the last one, then
        /// parse what remains. For labels starting with IN the result is that number minus one; for
        /// other labels it is that number plus three. Convert.ToInt32 throws if what remains is not
        /// a whole number.
        /// </summary>
        private void cbIn_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboBox cbIn = sender as ComboBox;
            StackPanel p = cbIn.Parent as StackPanel;
            TextBlock tbIn = p.FindName("tbIn") as TextBlock;
            int index;
            if (tbIn.Text.StartsWith("IN"))
            {
                string tb = tbIn.Text.Substring(3, tbIn.Text.Length - 4);
                index = Convert.ToInt32(tb) - 1;
            }
            else
            {
                string tb = tbIn.Text.Substring(3, tbIn.Text.Length - 4);
                index = Convert.ToInt32(tb) + 3;
            }
        }
        #endregion

        #region Connection
        /// <summary>
        /// Switches to a direct USB connection. It clears every modem and internet flag, shows only
        /// the USB error icon, and replaces deviceConnector with a new FtdiDeviceConnector.
        /// </summary>
        private void rbConnUsb_Checked(object sender, RoutedEventArgs e)
        {
            isModemWaitingForConnecting = false;
            isModemReadyForCsdConnect = false;
            isModemConnection = false;
            isInternetConnection = false;
            // The null checks let this handler run while the window is still being built, when the
            // icons may not exist yet. While comHandler is still null, no connector is created.
            if (imgOkUsb != null)
            {
                imgOkUsb.Visibility = Visibility.Hidden;
            }
            if (imgErrorUsb != null)
            {
                imgErrorUsb.Visibility = Visibility.Visible;
            }
            if (imgOkModem != null)
            {
                imgOkModem.Visibility = Visibility.Hidden;
            }
            if (imgErrorModem != null)
            {
                imgErrorModem.Visibility = Visibility.Hidden;
            }
            if (imgOkInternet != null)
            {
                imgOkInternet.Visibility = Visibility.Hidden;
            }
            if (imgErrorInternet != null)
            {
                imgErrorInternet.Visibility = Visibility.Hidden;
            }
            if (comHandler != null)
            {
                tbModemConn.Visibility = Visibility.Hidden;
                tbModemDisConn.Visibility = Visibility.Hidden;
                tbModemConnUnsuccessful.Visibility = Visibility.Hidden;
                gbModemConnection.IsEnabled = false;
                gbInternetConnection.IsEnabled = false;
                // Resets the UI to the disconnected state before the old connector is closed.
                deviceConnector_Disconnected();
                EnableControls(false, false);

                // The old connector is closed and dropped before the new one is made, so the two
                // are not open together here.
                if (deviceConnector != null)
                {
                    deviceConnector.Close();
                    deviceConnector = null;
                }
                // Connected and Disconnected are wired to the window's handlers. After that,
                // comHandler is pointed at the connector and told the link is USB.
                deviceConnector = new FtdiDeviceConnector(this.Dispatcher, 14400, "USB TELL DEVICE", false);
                deviceConnector.Connected += new DeviceConnector.ConnectedEvent(deviceConnector_Connected);
                deviceConnector.Disconnected += new DeviceConnector.DisconnectedEvent(deviceConnector_Disconnected);

                comHandler.DeviceConnector = deviceConnector;
                comHandler.ConnectionType = CommunicationHandler.ConnectionTypes.USB;
            }
        }

        /// <summary>
        /// Switches to a modem link. It builds the same connector type as USB, but with a different
        /// number and true as the last argument, and marks the window as waiting for the modem.
        /// Dialing happens later, from btnModemConn_Click.
        /// </summary>
        private void rbConnModem_Checked(object sender, RoutedEventArgs e)
        {
            isModemConnection = true;
            isModemReadyForCsdConnect = false;
            isInternetConnection = false;
            imgOkUsb.Visibility = Visibility.Hidden;
            imgErrorUsb.Visibility = Visibility.Hidden;
            imgOkModem.Visibility = Visibility.Hidden;
            imgErrorModem.Visibility = Visibility.Visible;
            imgOkInternet.Visibility = Visibility.Hidden;
            imgErrorInternet.Visibility = Visibility.Hidden;
            gbModemConnection.IsEnabled = true;
            // Connect is allowed only once a phone number has been entered, ignoring spaces at
            // either end.
            btnModemConn.IsEnabled = ngcCsdPhoneNumber.ContentString.Trim().Length > 0;
            btnModemDisConn.IsEnabled = false;
            gbInternetConnection.IsEnabled = false;
            deviceConnector_Disconnected();
            EnableControls(false, false);
            if (deviceConnector != null)
            {
                deviceConnector.Close();
                deviceConnector = null;
            }
            deviceConnector = new FtdiDeviceConnector(this.Dispatcher, 9600, "USB TELL DEVICE", true);
            deviceConnector.Connected += new DeviceConnector.ConnectedEvent(deviceConnector_Connected);
            deviceConnector.Disconnected += new DeviceConnector.DisconnectedEvent(deviceConnector_Disconnected);

            comHandler.DeviceConnector = deviceConnector;
            comHandler.ConnectionType = CommunicationHandler.ConnectionTypes.MODEM;
            // Set last, once the new connector is in place.
            isModemWaitingForConnecting = true;
        }

        /// <summary>
        /// Dials the module by CSD. It acts only when isModemReadyForCsdConnect is true, a flag
        /// that the handlers here only ever clear. Settings are saved first, so the typed number is
        /// kept even if dialing fails.
        /// </summary>
        private void btnModemConn_Click(object sender, RoutedEventArgs e)
        {
            SaveSettings(false);
            tbModemConnUnsuccessful.Visibility = Visibility.Hidden;
            if (isModemReadyForCsdConnect)
            {
                isModemWaitingForConnecting = false;
                // The buttons and the other connection types are locked while dialing, so the
                // connector can't be swapped during the call.
                btnModemConn.IsEnabled = false;
                btnModemDisConn.IsEnabled = false;
                rbConnUsb.IsEnabled = false;
                rbConnInternet.IsEnabled = false;
                EnableControls(false, false);
                comHandler.CsdPhoneNumber = ngcCsdPhoneNumber.ContentString.Trim();
                System.Threading.Thread.Sleep(100);
                // When ForceCommand returns false the locks are undone; on true they are still in
                // place when this returns.
                if (!comHandler.ForceCommand(CommunicationHandler.ComCommand.COM_CMD_CSD_CONNECT, true))
                {
                    btnModemConn.IsEnabled = ngcCsdPhoneNumber.ContentString.Trim().Length > 0;
                    rbConnUsb.IsEnabled = true;
                    rbConnInternet.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// Returns the modem to waiting for the next call: the flags go back to their waiting
        /// values and the modem error icon shows. The hang-up command is sent only if a connector
        /// exists, and the connector itself stays open.
        /// </summary>
        private void btnModemDisConn_Click(object sender, RoutedEventArgs e)
        {
            isModemWaitingForConnecting = true;
            isModemReadyForCsdConnect = false;
            isModemConnected = false;
            btnModemDisConn.IsEnabled = false;
            imgOkUsb.Visibility = Visibility.Hidden;
            imgErrorUsb.Visibility = Visibility.Hidden;
            imgOkModem.Visibility = Visibility.Hidden;
            imgErrorModem.Visibility = Visibility.Visible;
            imgOkInternet.Visibility = Visibility.Hidden;
            imgErrorInternet.Visibility = Visibility.Hidden;
            if (deviceConnector != null)
            {
                comHandler.ForceCommand(CommunicationHandler.ComCommand.COM_CMD_CSD_DISCONNECT, true);
            }
        }

        /// <summary>
        /// Switches to the internet relay. Any connector is closed and not replaced here; a new one
        /// is built only when Connect is pressed.
        /// </summary>
        private void rbConnInternet_Checked(object sender, RoutedEventArgs e)
        {
            isInternetConnection = true;
            tbModemConn.Visibility = Visibility.Hidden;
            tbModemDisConn.Visibility = Visibility.Hidden;
            tbModemConnUnsuccessful.Visibility = Visibility.Hidden;
            imgOkUsb.Visibility = Visibility.Hidden;
            imgErrorUsb.Visibility = Visibility.Hidden;
            imgOkModem.Visibility = Visibility.Hidden;
            imgErrorModem.Visibility = Visibility.Hidden;
            imgOkInternet.Visibility = Visibility.Hidden;
            imgErrorInternet.Visibility = Visibility.Visible;
            isModemConnection = false;
            isModemReadyForCsdConnect = false;
            isModemWaitingForConnecting = false;
            gbModemConnection.IsEnabled = false;
            gbInternetConnection.IsEnabled = true;
            deviceConnector_Disconnected();
            EnableControls(false, false);
            if (deviceConnector != null)
            {
                deviceConnector.Close();
                deviceConnector = null;
            }
            comHandler.ConnectionType = CommunicationHandler.ConnectionTypes.INTERNET;
        }

        /// <summary>
        /// Connects through the relay server to the module with the given serial; a host, port or
        /// serial that cannot be used is reported as a failed connection.
        /// </summary>
        private void btnInternetConn_Click(object sender, RoutedEventArgs e)
        {
            // Settings are saved before the fields are parsed, so host, port and serial are kept
            // even when they turn out to be unusable.
            SaveSettings(false);
            btnInternetConn.IsEnabled = false;
            rbConnUsb.IsEnabled = false;
            rbConnModem.IsEnabled = false;
            // Any earlier connector is closed first, because a new one replaces it below.
            if (deviceConnector != null)
            {
                deviceConnector.Close();
                deviceConnector = null;
            }
            try
            {
                IPAddress[] addresses = Array.FindAll(Dns.GetHostAddresses(ngcInternetIP.ContentString.Trim()), a => a.AddressFamily == AddressFamily.InterNetwork);
                IPEndPoint endPoint = new IPEndPoint(addresses[0], Convert.ToInt32(ngcInternetPort.ContentString.Trim()));
                deviceConnector = new TexDeviceConnector(this.Dispatcher, endPoint, Convert.ToInt32(ngcInternetSerial.ContentString.Trim()));
            }
            catch (Exception)
            {
                // A failure goes through the same handler that Connected uses, with false, and the
                // return skips wiring the events.
                deviceConnector_Connected(false, null);
                return;
            }
            // The events and comHandler are hooked up only after the connector was built.
            // ServerConnected is wired only for this relay connection.
            deviceConnector.Connected += new DeviceConnector.ConnectedEvent(deviceConnector_Connected);
            deviceConnector.ServerConnected += new DeviceConnector.ServerConnectedEvent(deviceConnector_ServerConnected);
            deviceConnector.Disconnected += new DeviceConnector.DisconnectedEvent(deviceConnector_Disconnected);
            comHandler.DeviceConnector = deviceConnector;
        }

        /// <summary>
        /// Closes the connector but keeps the reference. The next connect or connection-type change
        /// replaces it.
        /// </summary>
        private void btnInternetDisConn_Click(object sender, RoutedEventArgs e)
        {
            btnInternetDisConn.IsEnabled = false;
            if (deviceConnector != null)
            {
                deviceConnector.Close();
            }
        }
        #endregion

        #region Service
        /// <summary>
        /// RelayIndex is set first so the command sent next uses it. The four relay buttons map to
        /// indexes 0 to 3.
        /// </summary>
        private void InvertRelay(int index)
        {
            comHandler.RelayIndex = index;
            comHandler.ForceCommand(CommunicationHandler.ComCommand.COM_CMD_INVERT_RELAY, true);  
        }

        private void btnR1_Click(object sender, RoutedEventArgs e)
        {
            InvertRelay(0);
        }
        private void btnR2_Click(object sender, RoutedEventArgs e)
        {
            InvertRelay(1);
        }
        private void btnR3_Click(object sender, RoutedEventArgs e)
        {
            InvertRelay(2);
        }
        private void btnR4_Click(object sender, RoutedEventArgs e)
        {
            InvertRelay(3);
        }
        #endregion

        #region Firmware
        /// <summary>
        /// Sends the firmware file named in the text box through the same bulk command as ordinary
        /// uploads. If the file can't be opened or read, an error shows and fileData stays null, so
        /// nothing is sent.
        /// </summary>
        private void btnFirmware_Click(object sender, RoutedEventArgs e)
        {
            if (deviceConnector.IsConnected)
            {
                byte[] fileData = null;
                try
                {
                    using (Stream inputStream = new FileStream(tbFwFilename.Text, FileMode.Open))
                    {
                        using (BinaryReader reader = new BinaryReader(inputStream))
                        {
                            byte[] buffer = new byte[reader.BaseStream.Length];
                            reader.Read(buffer, 0, buffer.Length);
                            fileData = buffer;
                        }
                    }
                }
                catch (Exception)
                {
                    MessageBox.Show(LanguageManager.Translate.GetValue("msgFileOpenError", "Message"), "Remoter");
                }

                if (fileData != null)
                {
                    pbCom.Value = 0;
                    pbCom.Maximum = fileData.Length;
                    // Controls are disabled, and fileUploadList is cleared so no queued folder
                    // upload continues after the firmware.
                    EnableControls(null, false);
                    fileUploadList = null;
                    comHandler.FileOpFilename = System.IO.Path.GetFileName(tbFwFilename.Text);
                    comHandler.FileBuilder = FileBuilder.FromArray(fileData);
                    comHandler.ForceCommand(CommunicationHandler.ComCommand.COM_CMD_BULK_FILE, true);
                }

            }
        }

        /// <summary>
        /// The firmware button becomes usable only after a .tci file has been picked here.
        /// </summary>
        private void btnFirmwareBrowse_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.Filter = "firmware files (*.tci)|*.tci";
            ofd.AddExtension = true;
            if (ofd.ShowDialog(this).Value == true)
            {
                tbFwFilename.Text = ofd.FileName;
                btnFirmware.IsEnabled = true;
            }
        }

        #endregion

        #region Zones

        /// <summary>
        /// Fills the alarm event table with two default rows per zone. An empty table is filled
        /// straight away; a table with rows is replaced only if the user answers Yes, and No leaves
        /// it untouched. numZone must be at least 1, as the caller checks, so Items[0] exists for
        /// the final scroll.
        /// </summary>
        private void AddZones(int numZone)
        {
            gridEvent.Visibility = Visibility.Visible;
            tbAddComment.Visibility = Visibility.Collapsed;
            
            bool create = alarmEventControlDescriptors.Count == 0;
            if (!create)
            {
                if (MessageBox.Show(string.Format(LanguageManager.Translate.GetValue("msgCreateZones", "Message"), numZone),
                    string.Format(LanguageManager.Translate.GetValue("msgCreateZonesTitle", "Message"), numZone),
                    MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    create = true;
                }
            }

            if (create)
            {
                alarmEventControlDescriptors.Clear();
                // Each row gets the loop index as its id, asterisk filler texts, zeros and four
                // empty relay entries. Example: 3 zones make 6 rows with ids 0 to 5.
                for (int i = 0; i < numZone * 2; i++)
                {
                    alarmEventControlDescriptors.Add(CreateDefaultAlarmEventDescriptor(new EventMatrix(i,
                        Encoding.ASCII.GetBytes("****"),
                        Encoding.ASCII.GetBytes("**"),
                        Encoding.ASCII.GetBytes("***"),
                        0,
                        new EventMatrix.RelayInformation[] { new EventMatrix.RelayInformation(), new EventMatrix.RelayInformation(), new EventMatrix.RelayInformation(), new EventMatrix.RelayInformation() },
                        0,
                        0)));
                }
                // Order numbers start at 1 and follow row position, so those 6 rows get 1 to 6.
                for (int i = 0; i < alarmEventControlDescriptors.Count; i++)
                {
                    alarmEventControlDescriptors[i].Order = i + 1;
                }
                lvAlarmEventControl.ScrollIntoView(lvAlarmEventControl.Items[0]);
            }
        }

        /// <summary>
        /// Creates the rows for the number of zones typed beside the button; fewer than one zone
        /// creates nothing.
        /// </summary>
        private void btnAddZones_Click(object sender, RoutedEventArgs e)
        {
            int numZone = Convert.ToInt32(nudNumZones.Value);
            if (numZone >= 1)
                AddZones(numZone);
        }

        /// <summary>
        /// Fills the alarm event table with one row per event type marked IsShowInComboBox, taking
        /// the id and CID bytes from its descriptor. The question asked before replacing rows
        /// quotes numItems, the count of all event types, which can be larger than the number of
        /// rows made.
        /// </summary>
        private void btnZonePatterns_Click(object sender, RoutedEventArgs e)
        {
            gridEvent.Visibility = Visibility.Visible;
            tbAddComment.Visibility = Visibility.Collapsed;

            bool create = alarmEventControlDescriptors.Count == 0;
            int numItems = EventTypeDescriptor.GetNumEventTypes(true);

            if (!create)
            {
                if (MessageBox.Show(string.Format(LanguageManager.Translate.GetValue("msgCreateZones", "Message"), numItems),
                    string.Format(LanguageManager.Translate.GetValue("msgCreateZonesTitle", "Message"), numItems),
                    MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    create = true;
                }
            }

            if (create)
            {
                alarmEventControlDescriptors.Clear();
                for (int i = 0; i < numItems; i++)
                {
                    EventTypeDescriptor etd = EventTypeDescriptor.FindByIndex(i, true);
                    if (etd.IsShowInComboBox)
                    {
                        alarmEventControlDescriptors.Add(CreateDefaultAlarmEventDescriptor(new EventMatrix(etd.EventId,
                            etd.Cid,
                            Encoding.ASCII.GetBytes("**"),
                            Encoding.ASCII.GetBytes("***"),
                            0,
                            new EventMatrix.RelayInformation[] { new EventMatrix.RelayInformation(), new EventMatrix.RelayInformation(), new EventMatrix.RelayInformation(), new EventMatrix.RelayInformation() },
                            0,
                            0)));
                    }
                }
                // Renumbering after the loop keeps Order consecutive even where skipped types
                // leave gaps in the index.
                for (int i = 0; i < alarmEventControlDescriptors.Count; i++)
                {
                    alarmEventControlDescriptors[i].Order = i + 1;
                }
            }
        }
        #endregion

        #region Update
        /// <summary>
        /// Writes the update choices and connection fields to the current user's registry under
        /// SettingsPath. It tries to open the key for writing first and to create it second, and
        /// swallows errors from both; if both fail, nothing is saved and no message is shown.
        /// LanguageId is written only when isLanguageId is true, so other callers leave the stored
        /// language as it is.
        /// </summary>
        private void SaveSettings(bool isLanguageId)
        {
            // Prepare Registry
            RegistryKey rk = null;
            try
            {
                rk = Registry.CurrentUser.OpenSubKey(SettingsPath, true);
            }
            catch
            {
            }
            if (rk == null)
            {
                try
                {
                    rk = Registry.CurrentUser.CreateSubKey(SettingsPath);
                }
                catch
                {
                }
            }

            if (rk != null)
            {
                // Check boxes are saved as DWORD 1 or 0, with an unset state counting as 0.
                rk.SetValue("AutoUpdate", rbUpdateAuto.IsChecked.HasValue ? (rbUpdateAuto.IsChecked.Value ? 1 : 0) : 0, RegistryValueKind.DWord);
                rk.SetValue("SilentUpdate", cbxUpdateSilent.IsChecked.HasValue ? (cbxUpdateSilent.IsChecked.Value ? 1 : 0) : 0, RegistryValueKind.DWord);
                // The date uses the invariant culture and yyyy-MM-dd, so it reads back the same
                // whatever the regional settings.
                rk.SetValue("NextAutoUpdate", autoUpdateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), RegistryValueKind.String);
                if (isLanguageId)
                {
                    rk.SetValue("LanguageId", LanguageContext.LanguageId, RegistryValueKind.String);
                }
                // The connection fields are saved exactly as typed, without trimming, although the
                // connect handlers trim them before use.
                rk.SetValue("CsdPhoneNumber", ngcCsdPhoneNumber.ContentString, RegistryValueKind.String);
                rk.SetValue("ServerHost", ngcInternetIP.ContentString, RegistryValueKind.String);
                rk.SetValue("ServerPort", ngcInternetPort.ContentString, RegistryValueKind.String);
                rk.SetValue("ModuleSerial", ngcInternetSerial.ContentString, RegistryValueKind.String);

                rk.Close();
            }
        }

        /// <summary>
        /// IsLoaded stops this from saving while the window's initial state is still being applied.
        /// Choosing automatic updates clears the manual option, enables the silent option and
        /// disables Update now.
        /// </summary>
        private void rbUpdateAuto_Checked(object sender, RoutedEventArgs e)
        {
            if (IsLoaded == true)
            {
                rbUpdateManual.IsChecked = false;
                cbxUpdateSilent.IsEnabled = true;
                btnUpdateNow.IsEnabled = false;
                SaveSettings(false);
                // Sets the counter to 30 below autoUpdatePeriod; for example, a period of 3600
                // gives 3570.
                autoUpdateCounter = autoUpdatePeriod - 30;
            }
        }

        /// <summary>
        /// The mirror of rbUpdateAuto_Checked. Each clears the other itself, so the pair stays
        /// exclusive whether or not the two share a group.
        /// </summary>
        private void rbUpdateManual_Checked(object sender, RoutedEventArgs e)
        {
            if (IsLoaded == true)
            {
                rbUpdateAuto.IsChecked = false;
                cbxUpdateSilent.IsEnabled = false;
                btnUpdateNow.IsEnabled = true;
                SaveSettings(false);
            }

        }

        private void cbUpdateSilent_Checked(object sender, RoutedEventArgs e)
        {
            if (IsLoaded == true)
            {
                SaveSettings(false);
            }
        }

        /// <summary>
        /// Checks for an update and starts it. The update group is disabled while this runs and
        /// re-enabled at the end. A null descriptor list or an updater that fails to start shows
        /// the update error, and no new files shows a message saying so.
        /// </summary>
        private void btnUpdateNow_Click(object sender, RoutedEventArgs e)
        {
            gbUpdate.IsEnabled = false;

            UpdateManager.Updater updater = new UpdateManager.Updater(isTestUpdate);

            bool isError = false;
            bool isDownloadAndUpdate = false;
            UpdateManager.Updater.FileDescriptors allFiles = updater.GetFileDescriptors(productId);
            if (allFiles != null)
            {
                allFiles = updater.FindNewFiles(allFiles);
                if (allFiles.Count > 0)
                {
                    // The release notes use the current language when the server has text for it,
                    // otherwise EN, and are empty if EN is missing too.
                    string messageLanguageId = "EN";
                    if (allFiles.Messages.ContainsKey(LanguageContext.LanguageId))
                    {
                        messageLanguageId = LanguageContext.LanguageId;
                    }
                    string message = (allFiles.Messages.ContainsKey(messageLanguageId)) ?
                        allFiles.Messages[messageLanguageId] : string.Empty;
                    if (MessageBox.Show(string.Format("{0}\n\n{1}", LanguageManager.Translate.GetValue("msgAvailableUpdate", "Message"), message), 
                        "Remoter", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                    {
                        if (updater.StartProductUpdater(productId, LanguageContext.LanguageId, isSilentRemoterUpdate))
                        {
                            isDownloadAndUpdate = true;
                        }
                        else
                        {
                            isError = true;
                        }
                    }
                }
                else
                {
                    MessageBox.Show(LanguageManager.Translate.GetValue("msgNoAvailableUpdate", "Message"), "Remoter", MessageBoxButton.OK);
                }
            }
            else
            {
                isError = true;
            }

            if (isError)
            {
                MessageBox.Show(LanguageManager.Translate.GetValue("msgUpdateError", "Message"), "Remoter", MessageBoxButton.OK);
            }
            else if (isDownloadAndUpdate)
            {
                // Before the window closes for the update, the screen config is saved with the
                // version to tempFileNameForUpdate.
                ConfigBuilder cb = BuildConfig(true);
                cb.Version = Version;
                cb.Save(tempFileNameForUpdate);
                Close();
            }

            gbUpdate.IsEnabled = true;
        }
        #endregion
        #region Language

        public ObservableCollection<LanguageDescriptor> LanguageDescriptors
        {
            get { return languageDescriptors; }
            set { languageDescriptors = value; }
        }

        /// <summary>
        /// Each language button's DataContext is its LanguageDescriptor. After switching, the
        /// choice is saved with the language id, and every row with a control reloads its items so
        /// their texts follow the new language.
        /// </summary>
        private void btnLanguage_Click(object sender, RoutedEventArgs e)
        {
            LanguageDescriptor ld = (sender as Button).DataContext as LanguageDescriptor;
            setLanguage(ld.LanguageId);
            SaveSettings(true);
            for (int i = 0; i < alarmEventControlDescriptors.Count; i++)
            {
                if (alarmEventControlDescriptors[i].EventDescriptor.Aec != null)
                {
                    alarmEventControlDescriptors[i].EventDescriptor.Aec.ReloadItems();
                }
            }
        }

        /// <summary>
        /// Sets the language, then reruns each slider's text handler with null arguments so their
        /// labels are rebuilt in it; those handlers must not read sender or e.
        /// </summary>
        private void setLanguage(String languageId)
        {
            LanguageContext.LanguageId = languageId;
            sliderSmsLimit_ValueChanged(null, null);
            sliderIncomingCallRingerDuration_ValueChanged(null, null);
            sliderIncomingCallRingerVolume_ValueChanged(null, null);
            sliderCallDuration_ValueChanged(null, null);
            sliderNumRfButtonPush_ValueChanged(null, null);
            sliderNumArmletLostTimeout_ValueChanged(null, null);
        }

        #endregion

        #region GPRS Settings
        /// <summary>
        /// Reads the GPRS settings out of a loaded config's list and shows them. A null result from
        /// FromConfigs shows the load error.
        /// </summary>
        private void GprsConfigToScreen(ConfigBuilder cb)
        {
            DisplayGprsSettings(GprsConfigFile.FromConfigs(cb.ConfigList));
        }

        /// <summary>
        /// Passes the raw bytes to GprsConfigFile.Parse. A null result is what DisplayGprsSettings
        /// reports as a load error.
        /// </summary>
        private Dictionary<string, object> ParseGprsSettings(byte[] data)
        {
            return GprsConfigFile.Parse(data);
        }

        /// <summary>
        /// Shows the name/value pairs on the GPRS tab for editing; null (a file that could not be
        /// read) shows the load error and leaves the list as it is.
        /// </summary>
        private void DisplayGprsSettings(Dictionary<string, object> settings)
        {
            if (settings == null)
            {
                MessageBox.Show(LanguageManager.Translate.GetValue("msgConfigLoadError", "Message"), "Remoter");
                return;
            }
            // The same collection is cleared and refilled rather than replaced, so anything
            // holding GprsSettings keeps seeing the current entries.
            gprsSettings.Clear();
            foreach (KeyValuePair<string, object> setting in settings)
            {
                gprsSettings.Add(new GprsConfigFile.Entry(setting.Key, setting.Value));
            }
        }

        public ObservableCollection<GprsConfigFile.Entry> GprsSettings
        {
            get { return gprsSettings; }
        }

        /// <summary>
        /// Asks for the GPRS password. ShowDialog returns a nullable bool, and only an explicit
        /// true disables controls and sends the password check.
        /// </summary>
        private void btnGprsLogin_Click(object sender, RoutedEventArgs e)
        {
            if (deviceConnector.IsConnected)
            {
                WindowGprsPassword w = new WindowGprsPassword(this, comHandler);
                if (w.ShowDialog() == true)
                {
                    EnableControls(null, false);
                    comHandler.ForceCommand(CommunicationHandler.ComCommand.COM_CMD_CHECK_GPRS_PW, true);
                }
            }
        }

        /// <summary>
        /// The downloaded gprs.cfg is not saved to a file: the GET_FILE result shows it on the tab.
        /// </summary>
        private void btnGprsReadSettings_Click(object sender, RoutedEventArgs e)
        {
            if (deviceConnector.IsConnected)
            {
                pbComGprs.Value = 0;
                // gprs.cfg is one settings payload, under 255 bytes.
                pbComGprs.Maximum = 255;
                isSaveDownloadedFile = false;
                EnableControls(null, false);
                comHandler.FileOpFilename = gprsConfigName;
                comHandler.ForceCommand(CommunicationHandler.ComCommand.COM_CMD_GET_FILE, true);
            }
        }

        /// <summary>
        /// Turns the edited entries back into file bytes and writes them to the device under
        /// gprsConfigName with COM_CMD_FILE, not the bulk command used for other uploads. A null
        /// result from ToFile shows the save error and sends nothing.
        /// </summary>
        private void btnGprsWriteSettings_Click(object sender, RoutedEventArgs e)
        {
            if (deviceConnector.IsConnected)
            {
                byte[] fileData = GprsConfigFile.ToFile(gprsSettings);
                if (fileData == null)
                {
                    MessageBox.Show(LanguageManager.Translate.GetValue("msgConfigSaveError", "Message"), "Remoter");
                    return;
                }
                pbComGprs.Value = 0;
                pbComGprs.Maximum = fileData.Length;
                EnableControls(null, false);
                // No queued file upload follows this one.
                fileUploadList = null;
                comHandler.FileOpFilename = gprsConfigName;
                comHandler.FileBuilder = FileBuilder.FromArray(fileData);
                comHandler.ForceCommand(CommunicationHandler.ComCommand.COM_CMD_FILE, true);
            }
        }

        /// <summary>
        /// GPRS files (.gcf) are read with ConfigBuilder.Load, like full configs. A null result
        /// shows the load error and leaves the tab unchanged.
        /// </summary>
        private void btnGprsLoad_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.Filter = "GPRS config files (*.gcf)|*.gcf|All files (*.*)|*.*";
            if (ofd.ShowDialog(this).Value == true)
            {
                ConfigBuilder cb = ConfigBuilder.Load(ofd.FileName);
                if (cb != null)
                {
                    GprsConfigToScreen(cb);
                }
                else
                {
                    MessageBox.Show(LanguageManager.Translate.GetValue("msgConfigLoadError", "Message"), "Remoter");
                }
            }
        }
        #endregion
    }
}
