/*
 * Polls for product updates in the background and builds the device configuration from the
 * window's controls. UpdateProcess wakes every second and, once the scheduled time has passed,
 * queues an update check on the UI thread. If the user accepts an update, or it runs silently, the
 * current configuration from BuildConfig(true) is saved and the window closes. The read and write
 * buttons disable the main controls through EnableControls and then force a command on comHandler;
 * the write path first hands it a BuildConfig(false) result. BuildConfig turns the alarm event
 * descriptors and control values into ConfigBuilder entries and a readable Summary, which
 * EventToString helps fill.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using FTD2XX_NET;
using LanguageManager;
using Microsoft.Win32;
using System.Windows.Interop;
using System.Deployment;
using System.Deployment.Application;
using System.Data;

namespace Remoter
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {

        /// <summary>
        /// Runs on a worker thread until isExit is set. Each pass sleeps one second and, once
        /// autoUpdateTime has passed, queues the check with BeginInvoke because it reads and
        /// changes WPF controls. BeginInvoke does not wait, so one check is queued on every later
        /// tick. autoUpdateCounter divides these ticks: the server is queried only when it reaches
        /// autoUpdatePeriod, and is otherwise incremented. With autoUpdatePeriod 3 and the counter
        /// starting at 0, ticks move it 0→1→2→3, and the fourth tick queries and resets it.
        /// </summary>
        private void UpdateProcess()
        {
            while (!isExit)
            {
                Thread.Sleep(1000);
                if (autoUpdateTime <= DateTime.Now)
                {
                    this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new System.Windows.Threading.DispatcherOperationCallback(delegate
                    {
                        // While gbUpdate is disabled (during the prompt below), queued ticks skip
                        // the whole check, so the prompt is not stacked.
                        if (gbUpdate.IsEnabled)
                        {
                            if (rbUpdateAuto.IsChecked.HasValue && rbUpdateAuto.IsChecked.Value)
                            {
                                if (autoUpdateCounter >= autoUpdatePeriod)
                                {
                                    autoUpdateCounter = 0;
                                    // A new Updater is created for each query. A null descriptor
                                    // set means no update, and fds is then not touched again.
                                    var updater = new UpdateManager.Updater(isTestUpdate);
                                    UpdateManager.Updater.FileDescriptors fds = updater.GetFileDescriptors(productId);
                                    bool updateAvailable = false;
                                    try
                                    {
                                        if (fds != null)
                                        {
                                            // The filtered set replaces fds, and an update counts
                                            // as available only when it is non-empty. Any
                                            // exception from FindNewFiles or the count is
                                            // swallowed and leaves updateAvailable false.
                                            fds = updater.FindNewFiles(fds);
                                            updateAvailable = fds.Count > 0;
                                        }
                                    }
                                    catch
                                    {
                                    }
                                    if (updateAvailable)
                                    {
                                        // In silent mode there is no prompt, and a failure to
                                        // start the updater shows no message.
                                        bool isSilent = cbxUpdateSilent.IsChecked.HasValue && cbxUpdateSilent.IsChecked.Value;
                                        bool doContinue = true;
                                        if (!isSilent)
                                        {
                                            gbUpdate.IsEnabled = false;
                                            string languageId = "EN";
                                            // Uses the message for the current language when fds
                                            // has one, and otherwise the "EN" entry.
                                            if (fds.Messages.ContainsKey(LanguageContext.LanguageId)) languageId = LanguageContext.LanguageId;
                                            if (MessageBox.Show(string.Format("{0}\n\n{1}", Translate.GetValue("msgAvailableUpdate", "Message"), fds.Messages[languageId]), "Remoter", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
                                            {
                                                doContinue = false;
                                                // Declining pushes the next check back by one day
                                                // and records it with SaveSettings(false). No later
                                                // tick passes the time test until then.
                                                autoUpdateTime = DateTime.Now.AddDays(1);
                                                SaveSettings(false);
                                            }
                                        }
                                        if (doContinue)
                                        {
                                            // isAll is true, so the firmware-gated entries are
                                            // included whatever deviceFwVersion is. The running
                                            // Version is stamped on the builder before it is
                                            // saved.
                                            ConfigBuilder cb = BuildConfig(true);
                                            cb.Version = Version;
                                            if (updater.StartProductUpdater(productId, LanguageContext.LanguageId, isSilentRemoterUpdate))
                                            {
                                                // The configuration file is written only after the
                                                // external updater has started, and then the window
                                                // closes. If starting fails, nothing is saved and
                                                // the window stays open.
                                                cb.Save(tempFileNameForUpdate);
                                                this.Close();
                                            }
                                            else
                                            {
                                                if (!isSilent) MessageBox.Show(Translate.GetValue("msgUpdateError", "Message"), "Remoter", MessageBoxButton.OK);
                                            }
                                        }
                                        // Re-enables the update group after any outcome of an
                                        // available update, including a declined prompt.
                                        gbUpdate.IsEnabled = true;
                                    }
                                }
                                else
                                {
                                    // The guard stops the counter from overflowing if no query
                                    // happens for a very long time.
                                    if (autoUpdateCounter < int.MaxValue) autoUpdateCounter++;
                                }
                            }
                        }
                        // DispatcherOperationCallback must return an object; the value is not
                        // used.
                        return null;
                    }), null);
                }
            }
        }

        /// <summary>
        /// Empties every state buffer, then calls cbxMsg_Click with null sender and arguments so
        /// the shown messages are refreshed from the now-empty buffers.
        /// </summary>
        private void btnStateMessagesClear_Click(object sender, RoutedEventArgs e)
        {
            for (int i = 0; i < stateBuffers.Length; i++)
            {
                stateBuffers[i] = string.Empty;
            }
            cbxMsg_Click(null, null);
        }

        /// <summary>
        /// Writes only stateBuffers[15] to the chosen file. Any exception while opening or writing
        /// shows a translated error instead of propagating.
        /// </summary>
        private void btnStateMessagesSave_Click(object sender, RoutedEventArgs e)
        {
            var sfd = new Microsoft.Win32.SaveFileDialog();
            sfd.Filter = "txt files (*.txt)|*.txt|All files (*.*)|*.*";
            sfd.AddExtension = true;
            if (sfd.ShowDialog(this).Value)
            {
                try
                {
                    using (var sw = new StreamWriter(sfd.FileName))
                    {
                        sw.Write(stateBuffers[15]);
                        sw.Close();
                    }
                }
                catch (Exception)
                {
                    MessageBox.Show(Translate.GetValue("msgLogSaveError", "Message"), "Remoter");
                }
            }
        }

        /// <summary>
        /// The setter only swaps the backing reference and raises no change notification here.
        /// BuildConfig and CollectAllAECDs read the backing field, so replacing the collection
        /// changes what is written.
        /// </summary>
        public ObservableCollection<AlarmEventControlDescriptor> AlarmEventControlDescriptors
        {
            get
            {
                return alarmEventControlDescriptors;
            }
            set
            {
                alarmEventControlDescriptors = value;
            }
        }

        public ObservableCollection<EventListDescriptor> EventListDescriptors
        {
            get
            {
                return eventListDescriptors;
            }
            set
            {
                eventListDescriptors = value;
            }
        }

        public ObservableCollection<FileListDescriptor> FileListDescriptors
        {
            get
            {
                return fileListDescriptors;
            }
            set
            {
                fileListDescriptors = value;
            }
        }

        /// <summary>
        /// A null argument leaves its group of buttons unchanged. Nothing happens while
        /// btnReadModule is null. The main group is set first because the file group reads
        /// btnReadModule.IsEnabled: a call with (false, true) still leaves every file button
        /// disabled. Save and Delete also need a selected list item, and Firmware needs a non-empty
        /// file name.
        /// </summary>
        private void EnableControls(bool? isEnableControls, bool? isFileDownOrUploadEnable)
        {
            if (btnReadModule != null)
            {
                if (isEnableControls.HasValue)
                {
                    bool f = isEnableControls.Value;
                    btnReadModule.IsEnabled = f;
                    btnWriteModule.IsEnabled = f;
                    btnCompare.IsEnabled = f;
                    btnPassword.IsEnabled = f;
                    btnSync.IsEnabled = f;
                    btnEventList.IsEnabled = f;
                    btnStopAlarm.IsEnabled = f;
                    btnEraseEventList.IsEnabled = f;
                }

                if (isFileDownOrUploadEnable.HasValue)
                {
                    bool f = isFileDownOrUploadEnable.Value && btnReadModule.IsEnabled;
                    btnGetList.IsEnabled = f;
                    btnFileSave.IsEnabled = f && lvFileList.SelectedIndex != -1;
                    btnFileUpload.IsEnabled = f;
                    btnFileUploadFolder.IsEnabled = f;
                    btnFileDelete.IsEnabled = f && lvFileList.SelectedIndex != -1;
                    btnFirmware.IsEnabled = tbFwFilename.Text.Length > 0? f : false;

                    // The conditional operator binds looser than ||. Login therefore takes f when
                    // comHandler reports GPRS support or isGprsAutoLogin is set, and is false
                    // otherwise. The GPRS read and write buttons also require login to be enabled.
                    btnGprsLogin.IsEnabled = (comHandler != null && comHandler.IsGprsSupport) || isGprsAutoLogin? f : false;
                    btnGprsReadSettings.IsEnabled = f && btnGprsLogin.IsEnabled;
                    btnGprsWriteSettings.IsEnabled = f && btnGprsLogin.IsEnabled;
                }
            }
        }

        /// <summary>
        /// Acts only when connected. The progress bar is sized to numConfigs steps, and only the
        /// main group is disabled because null leaves the file buttons alone. The GET_CONFIG
        /// command is then forced.
        /// </summary>
        private void btnReadModule_Click(object sender, RoutedEventArgs e)
        {
            if (deviceConnector.IsConnected)
            {
                pbCom.Value = 0;
                pbCom.Maximum = numConfigs;
                EnableControls(false, null);
                comHandler.ForceCommand(CommunicationHandler.ComCommand.COM_CMD_GET_CONFIG, true);
            }
        }

        /// <summary>
        /// Tests a single bit of flags. For example, with flags 0x84, index 7 gives 0x84 &amp; 0x80
        /// = 0x80 (true), index 2 gives 0x04 (true), and index 4 gives 0 (false).
        /// </summary>
        private bool isFlagsSet(int flags, int index)
        {
            return (flags & (1 << index)) != 0;
        }

        /// <summary>
        /// flags selects which parts of the event are printed. Bit 7 is the event type name, 6 the
        /// CID, 5 the partition and zone, 4 the phones T1-T4, 3 the audio, 2 K1/K2, 1 the SMS
        /// targets and text, and 0 the relays R1-R4. Parts are joined with ", ".
        /// </summary>
        private string EventToString(int flags, AlarmEventControlDescriptor aecd)
        {
            var sb = new StringBuilder();
            ResourceDictionary rd = new AlarmEventControl().Resources;
            // isAnyWritten puts ", " between parts and never before the first one. With only bits
            // 7 and 2 set, the result has the form "Name, K1:-, K2:<on text>".
            bool isAnyWritten = false;
            if (isFlagsSet(flags, 7))
            {
                EventTypeDescriptor etd = EventTypeDescriptor.FindByEventId(aecd.EventDescriptor.EventId);
                // If the event id matches no known type, the name is skipped and the separator
                // state stays as it was.
                if (etd != null)
                {
                    if (isAnyWritten) sb.Append(", ");
                    isAnyWritten = true;
                    sb.Append(etd.Name);
                }
            }
            if (isFlagsSet(flags, 6))
            {
                if (isAnyWritten) sb.Append(", ");
                isAnyWritten = true;
                // The CID bytes are decoded as ASCII text.
                sb.AppendFormat("CID:{0}", Encoding.ASCII.GetString(aecd.EventDescriptor.Cid));
            }
            if (isFlagsSet(flags, 5))
            {
                if (isAnyWritten) sb.Append(", ");
                isAnyWritten = true;
                // Partition and zone are joined by their own ", ", so bit 5 adds two items.
                sb.AppendFormat("{0}:{1}, ", Translate.GetValue("expPartition", "Text"), Encoding.ASCII.GetString(aecd.EventDescriptor.PartitionCode));
                sb.AppendFormat("{0}:{1}", Translate.GetValue("expZone", "Text"), Encoding.ASCII.GetString(aecd.EventDescriptor.Zone));
            }
            if (isFlagsSet(flags, 4))
            {
                for (int i = 0; i < 4; i++)
                {
                    if (isAnyWritten) sb.Append(", ");
                    isAnyWritten = true;
                    // Each of T1-T4 shows the translated "on" text or "-".
                    sb.AppendFormat("T{0}:{1}", i + 1, AlarmEventControl.IsPhoneEnabled(aecd.EventDescriptor.Flags, i) ? Translate.GetValue("stateOn", "Text") : "-");
                }
            }
            if (isFlagsSet(flags, 3))
            {
                if (isAnyWritten) sb.Append(", ");
                isAnyWritten = true;
                // The audio resource key is 1-based: AudioIndex 0 reads arrayAudio1.
                sb.Append(Translate.GetValue(string.Format("arrayAudio{0}", aecd.EventDescriptor.AudioIndex + 1), "Content"));
            }
            if (isFlagsSet(flags, 2))
            {
                for (int i = 0; i < 2; i++)
                {
                    if (isAnyWritten) sb.Append(", ");
                    isAnyWritten = true;
                    sb.AppendFormat("K{0}:{1}", i + 1, AlarmEventControl.IsRemMonEnabled(aecd.EventDescriptor.Flags, i) ? Translate.GetValue("stateOn", "Text") : "-");
                }
            }

            if (isFlagsSet(flags, 1))
            {
                for (int i = 0; i < 4; i++)
                {
                    if (isAnyWritten) sb.Append(", ");
                    isAnyWritten = true;
                    sb.AppendFormat("S{0}:{1}", i + 1, AlarmEventControl.IsSmsEnabled(aecd.EventDescriptor.Flags, i) ? Translate.GetValue("stateOn", "Text") : "-");
                }
                // After S1-S4, the SMS text is quoted when the overall SMS check on the flags
                // passes; otherwise an empty pair of quotes is written.
                if (isAnyWritten) sb.Append(", ");
                isAnyWritten = true;
                sb.Append("SMS:");
                if (AlarmEventControl.IsSmsEnabled(aecd.EventDescriptor.Flags))
                {
                    sb.AppendFormat("\"{0}\"", aecd.EventDescriptor.SmsText);
                }
                else
                {
                    sb.Append("\"\"");
                }
            }
            if (isFlagsSet(flags, 0))
            {
                for (int i = 0; i < 4; i++)
                {
                    if (isAnyWritten) sb.Append(", ");
                    isAnyWritten = true;
                    sb.AppendFormat("R{0}:", i + 1);
                    if (AlarmEventControl.IsRelayEnabled(aecd.EventDescriptor.Flags, i))
                    {
                        // The relay mode's integer value plus 1 selects arrayRelaysN. Monostable
                        // relays also show their time in seconds through decimal division: 2500 ms
                        // becomes "2.5".
                        sb.Append(Translate.GetValue(string.Format("arrayRelays{0}", (int)aecd.EventDescriptor.RelayInfo[i].RelayMode + 1), "Content"));
                        if (aecd.EventDescriptor.RelayInfo[i].RelayMode == EventMatrix.RelayModes.MonoStable)
                        {
                            sb.AppendFormat(" ({0} {1})", Convert.ToDecimal(aecd.EventDescriptor.RelayInfo[i].MonoStable_Ms) / 1000, Translate.GetValue("expSec", "Text"));
                        }
                    }
                    else
                    {
                        sb.Append("-");
                    }
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Copies the descriptors into a new list, so BuildConfig indexes a fixed snapshot even if
        /// the observable collection changes afterwards.
        /// </summary>
        private List<AlarmEventControlDescriptor> CollectAllAECDs()
        {
            var aecdList = new List<AlarmEventControlDescriptor>();
            aecdList.AddRange(alarmEventControlDescriptors);

            return aecdList;
        }

        /// <summary>
        /// Builds the configuration from the current control values. With isAll false,
        /// LowBattEvent, BtnPressTime, NumRfPushes and ArmletLostTO are added only when
        /// deviceFwVersion is at least 204, and InCallRingVol only at 205 or above. With isAll
        /// true, they are always added. The returned builder also carries a Summary text.
        /// </summary>
        private ConfigBuilder BuildConfig(bool isAll)
        {
            var cb = new ConfigBuilder();
            var emb = new EventMatrixBuilder();
            int index = 0;
            List<AlarmEventControlDescriptor> aecdList = CollectAllAECDs();
            foreach (AlarmEventControlDescriptor aecd in aecdList)
            {
                int eventId = aecd.EventDescriptor.EventId;
                byte[] cid = aecd.EventDescriptor.Cid;
                byte[] partitionCode = aecd.EventDescriptor.PartitionCode;
                byte[] zone = aecd.EventDescriptor.Zone;
                uint flags = aecd.EventDescriptor.Flags;
                // Each relay starts as a default RelayInformation. Mode is copied only for enabled
                // relays, and duration only for monostable ones, so disabled relays never carry
                // the descriptor's other values.
                EventMatrix.RelayInformation[] ri = new EventMatrix.RelayInformation[aecd.EventDescriptor.RelayInfo.Length];
                int audioIndex = aecd.EventDescriptor.AudioIndex;
                for (int i = 0; i < ri.Length; i++)
                {
                    ri[i] = new EventMatrix.RelayInformation();
                    if (AlarmEventControl.IsRelayEnabled(flags, i))
                    {
                        ri[i].RelayMode = aecd.EventDescriptor.RelayInfo[i].RelayMode;
                        if (aecd.EventDescriptor.RelayInfo[i].RelayMode == EventMatrix.RelayModes.MonoStable)
                        {
                            ri[i].MonoStable_Ms = aecd.EventDescriptor.RelayInfo[i].MonoStable_Ms;
                        }
                    }
                }
                // index++ numbers the matrices consecutively in list order, starting at 0.
                emb.Add(new EventMatrix(eventId, cid, partitionCode, zone, flags, ri, index++, audioIndex));
            }

            // PW, S1 and S2 are always empty arrays. AnyCallerHandling and the call time limits
            // are always 0.
            cb.Add(new ConfigArray("PW", new byte[0]));
            cb.Add(new ConfigU8("AnyCallerHandling", 0));
            ConfigArray[] eventMatrixArrays = emb.ConfigArrays;
            // The header holds the count of real matrices, and the arrays follow it. Empty EVMnn
            // entries then fill the remaining slots up to numEventMatrices: with 3 matrices and 10
            // slots, EVM03 to EVM09 are added empty. No padding is added when the count already
            // reaches numEventMatrices.
            cb.Add(new EventMatrixHeader(eventMatrixArrays.Length).ToConfigArray());
            cb.AddRange(eventMatrixArrays);
            for (int i = eventMatrixArrays.Length; i < numEventMatrices; i++)
            {
                cb.Add(new ConfigArray(string.Format("EVM{0:00}", i), new byte[0]));
            }
            // There is always one SMS entry per slot up to numSmsText. Slot i takes the i-th
            // descriptor's text only if its SMS flag is set; otherwise, and for slots beyond the
            // descriptor count, it is empty.
            for (int i = 0; i < numSmsText; i++)
            {
                string s = string.Empty;
                if (i < aecdList.Count)
                {
                    if (AlarmEventControl.IsSmsEnabled(aecdList[i].EventDescriptor.Flags))
                    {
                        s = aecdList[i].EventDescriptor.SmsText;
                    }
                }
                // Each UTF-16 code unit becomes two bytes, high byte first. For example, 'A'
                // (0x0041) becomes 0x00, 0x41, and an empty text gives an empty array.
                char[] chars = s.ToCharArray();
                byte[] bytes = new byte[chars.Length * 2];
                for (int ch = 0; ch < chars.Length; ch++)
                {
                    ushort c = chars[ch];
                    bytes[ch * 2 + 0] = (byte)(c >> 8);
                    bytes[ch * 2 + 1] = (byte)(c >> 0);
                }

                cb.Add(new ConfigArray(string.Format("SMS{0:00}", i), bytes));
            }

            cb.Add(new ConfigArray("K1", ngcK1.ContentArrayZeroPadded));
            cb.Add(new ConfigArray("K2", ngcK2.ContentArrayZeroPadded));
            int eitherK = (cbxEitherK.IsChecked.HasValue && cbxEitherK.IsChecked.Value) ? 1 : 0;
            cb.Add(new ConfigU8("EitherK", (byte)eitherK));
            cb.Add(new ConfigU8("CallTimeLimitIn", 0));
            cb.Add(new ConfigU8("CallTimeLimitOut", 0));
            // The slider's maximum is stored as 0, and any other value as value + 1. With a
            // maximum of 10, 10 gives 0 and 3 gives 4.
            cb.Add(new ConfigU8("SmsLimit", (byte)(sliderSmsLimit.Value == sliderSmsLimit.Maximum ? 0 : sliderSmsLimit.Value + 1)));
            cb.Add(new ConfigArray("S1", new byte[0]));
            cb.Add(new ConfigArray("S2", new byte[0]));
            // Temperatures are stored in tenths. The signed conversion is cast to ushort, so
            // negatives wrap: -5.5 gives -55, stored as 65481.
            cb.Add(new ConfigU16("TmpMin", (ushort)Convert.ToInt16(nudTempMin.Value * 10)));
            cb.Add(new ConfigU16("TmpMax", (ushort)Convert.ToInt16(nudTempMax.Value * 10)));
            cb.Add(new ConfigU8("TestRep", (byte)nudTestPeriod.Value));
            // Times are stored as minutes since midnight: 07:30 gives 450.
            cb.Add(new ConfigU16("TestRepTime", (ushort)(tpTestRepTime.Hour * 60 + tpTestRepTime.Minute)));

            cb.Add(new ConfigArray("TIn1", ngcTIn1.ContentArrayZeroPadded));
            cb.Add(new ConfigArray("TIn2", ngcTIn2.ContentArrayZeroPadded));
            cb.Add(new ConfigArray("TIn3", ngcTIn3.ContentArrayZeroPadded));
            cb.Add(new ConfigArray("TIn4", ngcTIn4.ContentArrayZeroPadded));

            cb.Add(new ConfigArray("TOut1", ngcTOut1.ContentArrayZeroPadded));
            cb.Add(new ConfigArray("TOut2", ngcTOut2.ContentArrayZeroPadded));
            cb.Add(new ConfigArray("TOut3", ngcTOut3.ContentArrayZeroPadded));
            cb.Add(new ConfigArray("TOut4", ngcTOut4.ContentArrayZeroPadded));

            cb.Add(new ConfigArray("RFID1", ngcRFID1.ContentArrayZeroPadded));
            cb.Add(new ConfigArray("RFID2", ngcRFID2.ContentArrayZeroPadded));
            cb.Add(new ConfigArray("RFID3", ngcRFID3.ContentArrayZeroPadded));
            cb.Add(new ConfigArray("RFID4", ngcRFID4.ContentArrayZeroPadded));
            cb.Add(new ConfigArray("Sim2SmsFw", new byte[ngcSim2SmsFw.Length]));

            cb.Add(new ConfigU8("OnlineSig", (byte)(cbxOnlineSig.IsChecked.HasValue && cbxOnlineSig.IsChecked.Value ? 1 : 0)));
            if (isAll || deviceFwVersion >= 204)
                cb.Add(new ConfigU8("LowBattEvent", (byte)(cbxLowBattEvent.IsChecked.HasValue && cbxLowBattEvent.IsChecked.Value ? 1 : 0)));
            cb.Add(new ConfigArray("ACCT", ngcUserId.ContentArrayZeroPadded));
            if (isAll || (deviceFwVersion >= 204))
            {
                // The push time is stored in tenths of a second: 1.5 gives 15.
                cb.Add(new ConfigU16("BtnPressTime", Convert.ToUInt16(nudButtonPushTime.Value * 10)));
            }
            cb.Add(new ConfigU8("InCallRingDur", (byte)sliderIncomingCallRingerDuration.Value));

            if (isAll || (deviceFwVersion >= 205))
            {
                cb.Add(new ConfigU8("InCallRingVol", (byte)sliderIncomingCallRingerVolume.Value));
            }
            cb.Add(new ConfigU8("CallDur", (byte)sliderCallDuration.Value));
            if (isAll || (deviceFwVersion >= 204))
            {
                cb.Add(new ConfigU8("NumRfPushes", (byte)sliderNumRfButtonPush.Value));
                cb.Add(new ConfigU8("ArmletLostTO", (byte)sliderNumArmletLostTimeout.Value));
            }
            cb.Add(new ConfigU8("RemRep", (byte)nudRemRep.Value));
            cb.Add(new ConfigU8("RemRepGap", (byte)nudRemRepGap.Value));
            int remFlags;
            // Reminders 1 to 4 map to bits 0 to 3. With reminders 1 and 3 checked, the value is 1
            // | 4 = 5.
            remFlags = (cbxRemEnable1.IsChecked.HasValue && cbxRemEnable1.IsChecked.Value ? 1 : 0) | (cbxRemEnable2.IsChecked.HasValue && cbxRemEnable2.IsChecked.Value ? 2 : 0) |
                (cbxRemEnable3.IsChecked.HasValue && cbxRemEnable3.IsChecked.Value ? 4 : 0) | (cbxRemEnable4.IsChecked.HasValue && cbxRemEnable4.IsChecked.Value ? 8 : 0);

            cb.Add(new ConfigU8("RemFlags", (byte)remFlags));
            // Reminder times are written even when their enable bit is clear; only RemFlags says
            // which ones are active.
            cb.Add(new ConfigU16("RemTime1", (ushort)(tpRemTime1.Hour * 60 + tpRemTime1.Minute)));
            cb.Add(new ConfigU16("RemTime2", (ushort)(tpRemTime2.Hour * 60 + tpRemTime2.Minute)));
            cb.Add(new ConfigU16("RemTime3", (ushort)(tpRemTime3.Hour * 60 + tpRemTime3.Minute)));
            cb.Add(new ConfigU16("RemTime4", (ushort)(tpRemTime4.Hour * 60 + tpRemTime4.Minute)));

            // FM frequencies are stored in tenths: 98.5 gives 985.
            cb.Add(new ConfigU16("FmFreq1", Convert.ToUInt16(nudFmFreq1.Value * 10)));
            cb.Add(new ConfigU16("FmFreq2", Convert.ToUInt16(nudFmFreq2.Value * 10)));
            cb.Add(new ConfigU16("FmFreq3", Convert.ToUInt16(nudFmFreq3.Value * 10)));
            cb.Add(new ConfigU16("FmFreq4", Convert.ToUInt16(nudFmFreq4.Value * 10)));

            // The summary uses the window's own labels and displayed values, so its text follows
            // the current language. isGsmAid decides which sections appear: outgoing versus
            // incoming numbers, one versus four RFID lines, K1/K2 only without it, and which
            // option lines are shown.
            var summarySb = new StringBuilder();
            summarySb.AppendLine(gbStateReports.Header.ToString());
            summarySb.AppendLine(string.Format("    {0} {1} - {2}", tbTempMinMax.Text, nudTempMin.Value, nudTempMax.Value));
            summarySb.AppendLine(string.Format("    {0} {1} {2}", tbTestRep.Text, nudTestPeriod.Value, tbTestPeriodHours.Text));
            summarySb.AppendLine(string.Format("    {0} {1:00}:{2:00}", tbTestRepTime.Text, tpTestRepTime.Hour, tpTestRepTime.Minute));
            summarySb.AppendLine();
            if (!isGsmAid)
            {
                summarySb.AppendLine(gpRemMon.Header.ToString());
                summarySb.AppendLine(string.Format("    K1: {0}", ngcK1.ContentString.Length > 0 ? ngcK1.ContentString : "-"));
                summarySb.AppendLine(string.Format("    K2: {0}", ngcK2.ContentString.Length > 0 ? ngcK2.ContentString : "-"));
                summarySb.AppendLine(string.Format("    {0}: {1}", cbxEitherK.Content, (cbxEitherK.IsChecked.HasValue && cbxEitherK.IsChecked.Value) ? Translate.GetValue("stateYes", "Text") : Translate.GetValue("stateNo", "Text")));
                summarySb.AppendLine();
            }
            if (isGsmAid)
            {
                summarySb.AppendLine(gbOutCallPhoneNums.Header.ToString());
                summarySb.AppendLine(string.Format("    1: {0}", ngcTOut1.ContentString.Length > 0 ? ngcTOut1.ContentString : "-"));
                summarySb.AppendLine(string.Format("    2: {0}", ngcTOut2.ContentString.Length > 0 ? ngcTOut2.ContentString : "-"));
                summarySb.AppendLine(string.Format("    3: {0}", ngcTOut3.ContentString.Length > 0 ? ngcTOut3.ContentString : "-"));
                summarySb.AppendLine(string.Format("    4: {0}", ngcTOut4.ContentString.Length > 0 ? ngcTOut4.ContentString : "-"));
                summarySb.AppendLine();
            }
            else
            {
                summarySb.AppendLine(gbInCallPhoneNums.Header.ToString());
                summarySb.AppendLine(string.Format("    1: {0}", ngcTIn1.ContentString.Length > 0 ? ngcTIn1.ContentString : "-"));
                summarySb.AppendLine(string.Format("    2: {0}", ngcTIn2.ContentString.Length > 0 ? ngcTIn2.ContentString : "-"));
                summarySb.AppendLine(string.Format("    3: {0}", ngcTIn3.ContentString.Length > 0 ? ngcTIn3.ContentString : "-"));
                summarySb.AppendLine(string.Format("    4: {0}", ngcTIn4.ContentString.Length > 0 ? ngcTIn4.ContentString : "-"));
                summarySb.AppendLine();
            }
            summarySb.AppendLine(gbOtherOpts.Header.ToString());
            summarySb.AppendLine(string.Format("    {0}: {1}", cbxLowBattEvent.Content, (cbxLowBattEvent.IsChecked.HasValue && cbxLowBattEvent.IsChecked.Value) ? Translate.GetValue("stateYes", "Text") : Translate.GetValue("stateNo", "Text")));
            summarySb.AppendLine(string.Format("    {0} {1}", tbRingLength.Text, tbIncomingCallRingerDuration.Text));
            summarySb.AppendLine(string.Format("    {0} {1}", tbRingVolume.Text, tbIncomingCallRingerVolume.Text));
            if (isGsmAid)
            {
                summarySb.AppendLine(string.Format("    {0} {1}", tbButtonPushTime.Text, nudButtonPushTime.Value));
                summarySb.AppendLine(string.Format("    {0} {1}", tbNumArmletLostTimeout.Text, tbNumArmletLostTimeoutValue.Text));
            }
            else
            {
                summarySb.AppendLine(string.Format("    {0} {1}", tbMaxCallDuration.Text, tbCallDuration.Text));
                summarySb.AppendLine(string.Format("    {0} \"{1}\"", tbUserId.Text, ngcUserId.ContentString.Trim()));
                summarySb.AppendLine(string.Format("    {0} {1} {2}", tbButtonPushTime.Text, nudButtonPushTime.Value, Translate.GetValue("sliderSecond", "Text")));
                summarySb.AppendLine(string.Format("    {0} {1}", tbNumArmletLostTimeout.Text, tbNumArmletLostTimeoutValue.Text));
            }
            summarySb.AppendLine();
            if (isGsmAid)
            {
                summarySb.AppendLine(string.Format("{0}: {1}", gbNurseCode.Header.ToString(), ngcRFID1.ContentString.Length > 0 ? ngcRFID1.ContentString : "-"));
                summarySb.AppendLine();
            }
            else
            {
                summarySb.AppendLine(gbNurseCode.Header.ToString());
                summarySb.AppendLine(string.Format("    1: {0}", ngcRFID1.ContentString.Length > 0 ? ngcRFID1.ContentString : "-"));
                summarySb.AppendLine(string.Format("    2: {0}", ngcRFID2.ContentString.Length > 0 ? ngcRFID2.ContentString : "-"));
                summarySb.AppendLine(string.Format("    3: {0}", ngcRFID3.ContentString.Length > 0 ? ngcRFID3.ContentString : "-"));
                summarySb.AppendLine(string.Format("    4: {0}", ngcRFID4.ContentString.Length > 0 ? ngcRFID4.ContentString : "-"));
                summarySb.AppendLine();
            }
            summarySb.AppendLine(gbReminderTiming.Header.ToString());
            summarySb.AppendLine(string.Format("    {0} {1}", tbNumRemRepetition.Text, nudRemRep.Value));
            summarySb.AppendLine(string.Format("    {0} {1}", tbRemGap.Text, nudRemRepGap.Value));
            summarySb.AppendLine(string.Format("    1: {0}", cbxRemEnable1.IsChecked.HasValue && cbxRemEnable1.IsChecked.Value ? string.Format("{0:00}:{1:00}", tpRemTime1.Hour, tpRemTime1.Minute) : "-"));
            summarySb.AppendLine(string.Format("    2: {0}", cbxRemEnable2.IsChecked.HasValue && cbxRemEnable2.IsChecked.Value ? string.Format("{0:00}:{1:00}", tpRemTime2.Hour, tpRemTime2.Minute) : "-"));
            summarySb.AppendLine(string.Format("    3: {0}", cbxRemEnable3.IsChecked.HasValue && cbxRemEnable3.IsChecked.Value ? string.Format("{0:00}:{1:00}", tpRemTime3.Hour, tpRemTime3.Minute) : "-"));
            summarySb.AppendLine(string.Format("    4: {0}", cbxRemEnable4.IsChecked.HasValue && cbxRemEnable4.IsChecked.Value ? string.Format("{0:00}:{1:00}", tpRemTime4.Hour, tpRemTime4.Minute) : "-"));
            summarySb.AppendLine();
            if (alarmEventControlDescriptors.Count > 0)
            {
                summarySb.AppendLine(tiOwnEvents.Header.ToString());
                for (int i = 0; i < alarmEventControlDescriptors.Count; i++)
                {
                    AlarmEventControlDescriptor aecd = alarmEventControlDescriptors[i];
                    // Per EventToString's bits, 0x92 sets bits 7, 4 and 1 (name, T1-T4, S1-S4 and
                    // SMS text). 0x84 sets bits 7 and 2 (name and K1/K2). Numbering in the summary
                    // starts at 1.
                    summarySb.AppendLine(string.Format("    {0}: {1}", i + 1, EventToString(isGsmAid ? 0x92 : 0x84, aecd)));
                }
            }
            summarySb.AppendLine();
            cb.Summary = summarySb.ToString();
            return cb;
        }

        /// <summary>
        /// Acts only when connected. The builder is handed to comHandler before the command is
        /// forced, and the progress bar is sized to its entry count. BuildConfig(false) includes
        /// the firmware-gated entries only when deviceFwVersion allows them.
        /// </summary>
        private void btnWriteModule_Click(object sender, RoutedEventArgs e)
        {
            if (deviceConnector.IsConnected)
            {
                comHandler.ConfigBuilder = BuildConfig(false);
                pbCom.Value = 0;
                pbCom.Maximum = comHandler.ConfigBuilder.ConfigList.Length;
                EnableControls(false, null);
                comHandler.ForceCommand(CommunicationHandler.ComCommand.COM_CMD_CONFIG, true);
            }
        }

    }
}
