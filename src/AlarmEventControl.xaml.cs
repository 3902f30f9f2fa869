/*
 * Edits one EventMatrix through a WPF user control, in two directions. Assigning EventDescriptor
 * loads the matrix into the widgets while isConfigChanging is set, and the widget handlers write
 * later edits back into that same object. A 15-bit flags word holds one GPRS bit, four T bits,
 * four S bits, two K bits and four R bits; cb_Checked rebuilds it from the check boxes and decides
 * which SMS, relay-mode and interval controls are enabled. Once the type combo has had focus,
 * picking an event type fills the event id, CID, partition code and zone from that type. The
 * boolean IsVisible* properties each show or hide one section.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace Remoter
{
    /// <summary>
    /// Interaction logic for AlarmEventControl.xaml
    /// </summary>
    public partial class AlarmEventControl : UserControl
    {
        /// <summary>
        /// Fills the type combo with two kinds of row: headers become disabled red ComboBoxItems,
        /// and other types are added as the EventTypeDescriptor object itself. Later code tells
        /// them apart with "is EventTypeDescriptor". Every row counts toward SelectedIndex, headers
        /// included.
        /// </summary>
        private void FillList()
        {
            foreach (EventTypeDescriptor ec in EventTypeDescriptor.EventTypes)
            {
                if (!ec.IsShowInComboBox)
                    continue;
                if (ec.IsHeader)
                {
                    TextBlock tbh = new TextBlock()
                    {
                        Text = ec.Name,
                        FontWeight = FontWeights.Bold,
                        FontStyle = FontStyles.Oblique,
                        FontSize = 14,
                        Margin = new Thickness(0.0, 3.0, 0.0, 0.0)
                    };
                    cbAlarmEventControlType.Items.Add(new ComboBoxItem() { Foreground = Brushes.Red, Content = tbh, IsEnabled = false });
                }
                else
                    cbAlarmEventControlType.Items.Add(ec);
            }
        }

        /// <summary>
        /// Set while model values are being pushed into the widgets (load or reload). Handlers that
        /// check it skip applying type defaults, storing flags and storing intervals, so
        /// programmatic changes are not taken as user edits.
        /// </summary>
        private bool isConfigChanging = false;

        /// <summary>
        /// Audio messages the audio combo offers (arrayAudio1 and on).
        /// </summary>
        private const int numAudioMessages = 4;

        /// <summary>
        /// The combos are filled right after InitializeComponent, before any EventDescriptor can be
        /// loaded, because loading selects rows by index.
        /// </summary>
        public AlarmEventControl()
        {
            InitializeComponent();
            FillList();
            FillModes();
        }

        /// <summary>
        /// Each relay combo lists the RelayModes in enum order, as SelectedIndex is the mode.
        /// </summary>
        private void FillModes()
        {
            foreach (ComboBox cbx in new ComboBox[] { cbxRelayMode1, cbxRelayMode2, cbxRelayMode3, cbxRelayMode4 })
            {
                foreach (EventMatrix.RelayModes mode in Enum.GetValues(typeof(EventMatrix.RelayModes)))
                    cbx.Items.Add(LanguageManager.Translate.GetValue(string.Format("arrayRelays{0}", (int)mode + 1), "Content"));
            }
            for (int i = 1; i <= numAudioMessages; i++)
                cbxAudioIndex.Items.Add(LanguageManager.Translate.GetValue(string.Format("arrayAudio{0}", i), "Content"));
        }

        /// <summary>
        /// The selected position is restored by index, not by item. If the rebuilt list is a
        /// different length, the same index can point at another event type. Restoring it is no
        /// user's choice, so the type's defaults are not applied.
        /// </summary>
        public void ReloadItems()
        {
            // The index is read before Clear. Clearing drops the selection, and the type handler
            // ignores index -1.
            int ind = cbAlarmEventControlType.SelectedIndex;
            cbAlarmEventControlType.Items.Clear();
            FillList();
            isConfigChanging = true;
            cbAlarmEventControlType.SelectedIndex = ind;
            isConfigChanging = false;
        }

        #region Dependency properties

        #region EventDescriptor get-set

        /// <summary>
        /// The matrix this control edits. The handlers write straight into this object, so the
        /// caller sees edits without any separate save step.
        /// </summary>
        public EventMatrix EventDescriptor
        {
            get { return (EventMatrix)GetValue(EventDescriptorProperty); }
            set { SetValue(EventDescriptorProperty, value); }
        }

        /// <summary>
        /// Registered without a default value, so the property starts as null until a matrix is
        /// assigned.
        /// </summary>
        public static readonly DependencyProperty EventDescriptorProperty = DependencyProperty.Register("EventDescriptor", typeof(EventMatrix), typeof(AlarmEventControl), new PropertyMetadata(EventDescriptorChanged));
        
        /// <summary>
        /// Loads every widget from the newly assigned matrix. Handlers triggered by these
        /// assignments see isConfigChanging set and do not apply type defaults or overwrite Flags
        /// and the intervals.
        /// </summary>
        private static void EventDescriptorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            AlarmEventControl aec = d as AlarmEventControl;
            // A detached matrix leaves nothing to load.
            if (aec.EventDescriptor == null)
                return;
            aec.isConfigChanging = true;
            EventMatrix em = aec.EventDescriptor;
            // Gives the matrix a reference back to the control that is showing it.
            em.Aec = aec;
            // k counts header rows as well, because SelectedIndex indexes all items. For rows
            // [header, A, B] with em.EventId equal to B's id, the loop stops at k = 2.
            int k = 0;
            foreach (object o in aec.cbAlarmEventControlType.Items)
            {
                if (o is EventTypeDescriptor)
                {
                    EventTypeDescriptor etd = o as EventTypeDescriptor;
                    if (etd.EventId == em.EventId)
                        break;
                }
                k++;
            }
            aec.cbAlarmEventControlType.SelectedIndex = k;
            aec.ngcCid.SetNewContentArray(em.Cid);
            aec.ngcPartCode.SetNewContentArray(em.PartitionCode);
            aec.ngcZone.SetNewContentArray(em.Zone);
            // Bit layout: 14 is GPRS, 13-10 are T1-T4, 9-6 are S1-S4, 5-4 are K1-K2 and 3-0 are
            // R1-R4. The first box in each group sits on the group's highest bit. cb_Checked
            // rebuilds the word with this same mapping.
            aec.cbGprs.IsChecked = IsFlagOn(em.Flags, 14);
            aec.cbT1.IsChecked = IsFlagOn(em.Flags, 13);
            aec.cbT2.IsChecked = IsFlagOn(em.Flags, 12);
            aec.cbT3.IsChecked = IsFlagOn(em.Flags, 11);
            aec.cbT4.IsChecked = IsFlagOn(em.Flags, 10);
            aec.cbS1.IsChecked = IsFlagOn(em.Flags, 9);
            aec.cbS2.IsChecked = IsFlagOn(em.Flags, 8);
            aec.cbS3.IsChecked = IsFlagOn(em.Flags, 7);
            aec.cbS4.IsChecked = IsFlagOn(em.Flags, 6);
            aec.cbK1.IsChecked = IsFlagOn(em.Flags, 5);
            aec.cbK2.IsChecked = IsFlagOn(em.Flags, 4);
            aec.cbR1.IsChecked = IsFlagOn(em.Flags, 3);
            aec.cbR2.IsChecked = IsFlagOn(em.Flags, 2);
            aec.cbR3.IsChecked = IsFlagOn(em.Flags, 1);
            aec.cbR4.IsChecked = IsFlagOn(em.Flags, 0);
            // The enum value is used as the combo index directly, which matches the enum-order
            // fill in FillModes.
            aec.cbxRelayMode1.SelectedIndex = (int)em.RelayInfo[0].RelayMode;
            aec.cbxRelayMode2.SelectedIndex = (int)em.RelayInfo[1].RelayMode;
            aec.cbxRelayMode3.SelectedIndex = (int)em.RelayInfo[2].RelayMode;
            aec.cbxRelayMode4.SelectedIndex = (int)em.RelayInfo[3].RelayMode;
            // Intervals are shown in seconds, so 2500 ms shows as 2.5. A relay that is not
            // MonoStable shows 0 whatever MonoStable_Ms holds.
            aec.nudMsInterval1.Value = em.RelayInfo[0].RelayMode == EventMatrix.RelayModes.MonoStable ? Convert.ToDecimal(em.RelayInfo[0].MonoStable_Ms) / 1000 : 0;
            aec.nudMsInterval2.Value = em.RelayInfo[1].RelayMode == EventMatrix.RelayModes.MonoStable ? Convert.ToDecimal(em.RelayInfo[1].MonoStable_Ms) / 1000 : 0;
            aec.nudMsInterval3.Value = em.RelayInfo[2].RelayMode == EventMatrix.RelayModes.MonoStable ? Convert.ToDecimal(em.RelayInfo[2].MonoStable_Ms) / 1000 : 0;
            aec.nudMsInterval4.Value = em.RelayInfo[3].RelayMode == EventMatrix.RelayModes.MonoStable ? Convert.ToDecimal(em.RelayInfo[3].MonoStable_Ms) / 1000 : 0;
            aec.tbxSmsText.Text = em.SmsText;
            // AudioIndex is zero-based, so 0 selects the arrayAudio1 entry.
            aec.cbxAudioIndex.SelectedIndex = em.AudioIndex;
            // Cleared last, so that every widget change made above counted as loading.
            aec.isConfigChanging = false;
        }
        #endregion

        #region IsVisibleOrder get-set

        public bool IsVisibleOrder
        {
            get { return (bool)GetValue(IsVisibleOrderProperty); }
            set { SetValue(IsVisibleOrderProperty, value); }
        }

        /// <summary>
        /// Defaults to true, like every visibility property here, so all sections show unless told
        /// otherwise.
        /// </summary>
        public static readonly DependencyProperty IsVisibleOrderProperty = DependencyProperty.Register("IsVisibleOrder", typeof(bool), typeof(AlarmEventControl), new PropertyMetadata(true, IsVisibleOrderChanged));
        
        private static void IsVisibleOrderChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            AlarmEventControl aec = d as AlarmEventControl;
            if ((bool)e.NewValue)
            {
                aec.spOrder.Visibility = Visibility.Visible;
                // The relay panel is indented by 40 only while the order panel is shown; with the
                // order hidden it sits flush.
                aec.spR.Margin = new Thickness(40, 0, 0, 0);
            }
            else
            {
                aec.spOrder.Visibility = Visibility.Collapsed;
                aec.spR.Margin = new Thickness(0);
            }
        }
        #endregion

        #region IsVisibleType get-set

        public bool IsVisibleType
        {
            get { return (bool)GetValue(IsVisibleTypeProperty); }
            set { SetValue(IsVisibleTypeProperty, value); }
        }

        public static readonly DependencyProperty IsVisibleTypeProperty = DependencyProperty.Register("IsVisibleType", typeof(bool), typeof(AlarmEventControl), new PropertyMetadata(true, IsVisibleTypeChanged));
        
        private static void IsVisibleTypeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            AlarmEventControl aec = d as AlarmEventControl;
            aec.cbAlarmEventControlType.Visibility = (bool)e.NewValue ? Visibility.Visible : Visibility.Collapsed;
        }
        #endregion

        #region IsVisibleCid get-set

        public bool IsVisibleCid
        {
            get { return (bool)GetValue(IsVisibleCidProperty); }
            set { SetValue(IsVisibleCidProperty, value); }
        }

        public static readonly DependencyProperty IsVisibleCidProperty = DependencyProperty.Register("IsVisibleCid", typeof(bool), typeof(AlarmEventControl), new PropertyMetadata(true, IsVisibleCidChanged));
        
        private static void IsVisibleCidChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            AlarmEventControl aec = d as AlarmEventControl;
            aec.ngcCid.Visibility = (bool)e.NewValue ? Visibility.Visible : Visibility.Collapsed;
        }
        #endregion

        #region IsVisiblePartCode get-set

        public bool IsVisiblePartCode
        {
            get { return (bool)GetValue(IsVisiblePartCodeProperty); }
            set { SetValue(IsVisiblePartCodeProperty, value); }
        }

        public static readonly DependencyProperty IsVisiblePartCodeProperty = DependencyProperty.Register("IsVisiblePartCode", typeof(bool), typeof(AlarmEventControl), new PropertyMetadata(true, IsVisiblePartCodeChanged));
        
        private static void IsVisiblePartCodeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            AlarmEventControl aec = d as AlarmEventControl;
            aec.ngcPartCode.Visibility = (bool)e.NewValue ? Visibility.Visible : Visibility.Collapsed;
        }
        #endregion

        #region IsVisibleZone get-set

        public bool IsVisibleZone
        {
            get { return (bool)GetValue(IsVisibleZoneProperty); }
            set { SetValue(IsVisibleZoneProperty, value); }
        }

        public static readonly DependencyProperty IsVisibleZoneProperty = DependencyProperty.Register("IsVisibleZone", typeof(bool), typeof(AlarmEventControl), new PropertyMetadata(true, IsVisibleZoneChanged));
        
        private static void IsVisibleZoneChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            AlarmEventControl aec = d as AlarmEventControl;
            aec.ngcZone.Visibility = (bool)e.NewValue ? Visibility.Visible : Visibility.Collapsed;
        }

        #endregion

        #region IsVisiblePhones get-set

        public bool IsVisiblePhones
        {
            get { return (bool)GetValue(IsVisiblePhonesProperty); }
            set { SetValue(IsVisiblePhonesProperty, value); }
        }

        public static readonly DependencyProperty IsVisiblePhonesProperty = DependencyProperty.Register("IsVisiblePhones", typeof(bool), typeof(AlarmEventControl), new PropertyMetadata(true, IsVisiblePhonesChanged));
        
        private static void IsVisiblePhonesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            AlarmEventControl aec = d as AlarmEventControl;
            aec.spT.Visibility = (bool)e.NewValue ? Visibility.Visible : Visibility.Collapsed;
        }

        #endregion

        #region IsVisibleMonStation get-set

        public bool IsVisibleMonStation
        {
            get { return (bool)GetValue(IsVisibleMonStationProperty); }
            set { SetValue(IsVisibleMonStationProperty, value); }
        }

        public static readonly DependencyProperty IsVisibleMonStationProperty = DependencyProperty.Register("IsVisibleMonStation", typeof(bool), typeof(AlarmEventControl), new PropertyMetadata(true, IsVisibleMonStationChanged));
        
        private static void IsVisibleMonStationChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            AlarmEventControl aec = d as AlarmEventControl;
            aec.spK.Visibility = (bool)e.NewValue ? Visibility.Visible : Visibility.Collapsed;
        }

        #endregion

        #region IsVisibleSms get-set

        public bool IsVisibleSms
        {
            get { return (bool)GetValue(IsVisibleSmsProperty); }
            set { SetValue(IsVisibleSmsProperty, value); }
        }

        public static readonly DependencyProperty IsVisibleSmsProperty = DependencyProperty.Register("IsVisibleSms", typeof(bool), typeof(AlarmEventControl), new PropertyMetadata(true, IsVisibleSmsChanged));
        
        private static void IsVisibleSmsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            AlarmEventControl aec = d as AlarmEventControl;
            // Hiding the SMS section hides the tbxSmsText box as well as spSms.
            Visibility v = (bool)e.NewValue ? Visibility.Visible : Visibility.Collapsed;
            aec.spSms.Visibility = v;
            aec.tbxSmsText.Visibility = v;
        }

        #endregion

        #region IsVisibleRelays get-set

        public bool IsVisibleRelays
        {
            get { return (bool)GetValue(IsVisibleRelaysProperty); }
            set { SetValue(IsVisibleRelaysProperty, value); }
        }

        public static readonly DependencyProperty IsVisibleRelaysProperty = DependencyProperty.Register("IsVisibleRelays", typeof(bool), typeof(AlarmEventControl), new PropertyMetadata(true, IsVisibleRelaysChanged));
        
        private static void IsVisibleRelaysChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            AlarmEventControl aec = d as AlarmEventControl;
            Visibility v = (bool)e.NewValue ? Visibility.Visible : Visibility.Collapsed;
            aec.spR.Visibility = v;
        }

        #endregion

        #region IsVisibleAudioIndex get-set

        public bool IsVisibleAudioIndex
        {
            get { return (bool)GetValue(IsVisibleAudioIndexProperty); }
            set { SetValue(IsVisibleAudioIndexProperty, value); }
        }

        public static readonly DependencyProperty IsVisibleAudioIndexProperty = DependencyProperty.Register("IsVisibleAudioIndex", typeof(bool), typeof(AlarmEventControl), new PropertyMetadata(true, IsVisibleAudioIndexChanged));
        
        private static void IsVisibleAudioIndexChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            AlarmEventControl aec = d as AlarmEventControl;
            Visibility v = (bool)e.NewValue ? Visibility.Visible : Visibility.Collapsed;
            aec.cbxAudioIndex.Visibility = v;
        }

        #endregion

        #region IsVisibleGprs get-set

        public bool IsVisibleGprs
        {
            get { return (bool)GetValue(IsVisibleGprsProperty); }
            set { SetValue(IsVisibleGprsProperty, value); }
        }

        public static readonly DependencyProperty IsVisibleGprsProperty = DependencyProperty.Register("IsVisibleGprs", typeof(bool), typeof(AlarmEventControl), new PropertyMetadata(true, IsVisibleGprsChanged));
        
        private static void IsVisibleGprsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            AlarmEventControl aec = d as AlarmEventControl;
            aec.spG.Visibility = (bool)e.NewValue ? Visibility.Visible : Visibility.Collapsed;
        }

        #endregion

        #region Order get-set

        public int Order
        {
            get { return (int)GetValue(OrderProperty); }
            set { SetValue(OrderProperty, value); }
        }

        /// <summary>
        /// The callback only copies the new value into tbOrder as text. Nothing in this control
        /// reads Order back.
        /// </summary>
        public static readonly DependencyProperty OrderProperty = DependencyProperty.Register("Order", typeof(int), typeof(AlarmEventControl), new PropertyMetadata(OrderChanged));

        private static void OrderChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            AlarmEventControl aec = d as AlarmEventControl;
            aec.tbOrder.Text = e.NewValue.ToString();
        }
        #endregion

        #region DefaultCidChar get-set

        public char DefaultCidChar
        {
            get { return (char)GetValue(DefaultCidCharProperty); }
            set { SetValue(DefaultCidCharProperty, value); }
        }

        public static readonly DependencyProperty DefaultCidCharProperty = DependencyProperty.Register("DefaultCidChar", typeof(char), typeof(AlarmEventControl), new PropertyMetadata(DefaultCidCharChanged));
        
        private static void DefaultCidCharChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            AlarmEventControl aec = d as AlarmEventControl;
            // Unlike the part-code and zone setters, this one only passes the character on and
            // does not re-run the type handler.
            aec.ngcCid.DefaultChar = (char)e.NewValue;
        }
        #endregion

        #region DefaultPartCodeChar get-set

        public char DefaultPartCodeChar
        {
            get { return (char)GetValue(DefaultPartCodeCharProperty); }
            set { SetValue(DefaultPartCodeCharProperty, value); }
        }

        public static readonly DependencyProperty DefaultPartCodeCharProperty = DependencyProperty.Register("DefaultPartCodeChar", typeof(char), typeof(AlarmEventControl), new PropertyMetadata(DefaultPartCodeCharChanged));
        
        private static void DefaultPartCodeCharChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            AlarmEventControl aec = d as AlarmEventControl;
            aec.ngcPartCode.DefaultChar = (char)e.NewValue;
            // Re-runs the type handler with null arguments. When defaults are enabled and nothing
            // is loading, this rewrites the partition code and zone from the selected type. It
            // returns at once if no row is selected.
            aec.cbAlarmEventControlType_SelectionChanged(null, null);
        }

        #endregion

        #region DefaultZoneChar get-set

        public char DefaultZoneChar
        {
            get { return (char)GetValue(DefaultZoneCharProperty); }
            set { SetValue(DefaultZoneCharProperty, value); }
        }

        public static readonly DependencyProperty DefaultZoneCharProperty = DependencyProperty.Register("DefaultZoneChar", typeof(char), typeof(AlarmEventControl), new PropertyMetadata(DefaultZoneCharChanged));

        private static void DefaultZoneCharChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            AlarmEventControl aec = d as AlarmEventControl;
            aec.ngcZone.DefaultChar = (char)e.NewValue;
            // Same re-run as for the part code, so the zone field is rebuilt after its default
            // character changes.
            aec.cbAlarmEventControlType_SelectionChanged(null, null);
        }

        #endregion

        #endregion

        private static bool IsFlagOn(uint flags, int bitPos)
        {
            // Shift comes before the mask, so this reads bit bitPos alone. For flags 0x4001, bits
            // 14 and 0 are on and every other bit is off.
            return (flags >> bitPos & 1) != 0;
        }

        private static uint FlagOn(int bitPos, bool? isOn)
        {
            // isOn must have a value. A null (indeterminate) check box makes .Value throw
            // InvalidOperationException.
            return (uint)(isOn.Value ? 1 << bitPos : 0);
        }

        private void EnableDisableEditBoxes()
        {
            // An interval box is editable only when its relay combo is at index 1 and that relay's
            // R bit is set. The bits come from the stored Flags, not from the check boxes, and
            // index 0 reads bit 3, which is R1.
            nudMsInterval1.IsEnabled = cbxRelayMode1.SelectedIndex == 1 && IsRelayEnabled(this.EventDescriptor.Flags, 0);
            nudMsInterval2.IsEnabled = cbxRelayMode2.SelectedIndex == 1 && IsRelayEnabled(this.EventDescriptor.Flags, 1);
            nudMsInterval3.IsEnabled = cbxRelayMode3.SelectedIndex == 1 && IsRelayEnabled(this.EventDescriptor.Flags, 2);
            nudMsInterval4.IsEnabled = cbxRelayMode4.SelectedIndex == 1 && IsRelayEnabled(this.EventDescriptor.Flags, 3);
        }

        private void ComboBox_R1_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Casting SelectedIndex back to the enum relies on FillModes listing the modes in enum
            // order. EnableDisableEditBoxes then follows the new mode.
            this.EventDescriptor.RelayInfo[0].RelayMode = (EventMatrix.RelayModes)cbxRelayMode1.SelectedIndex;
            EnableDisableEditBoxes();
        }
        private void ComboBox_R2_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            this.EventDescriptor.RelayInfo[1].RelayMode = (EventMatrix.RelayModes)cbxRelayMode2.SelectedIndex;
            EnableDisableEditBoxes();
        }
        private void ComboBox_R3_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            this.EventDescriptor.RelayInfo[2].RelayMode = (EventMatrix.RelayModes)cbxRelayMode3.SelectedIndex;
            EnableDisableEditBoxes();
        }
        private void ComboBox_R4_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            this.EventDescriptor.RelayInfo[3].RelayMode = (EventMatrix.RelayModes)cbxRelayMode4.SelectedIndex;
            EnableDisableEditBoxes();
        }

        /// <summary>
        /// Each of the three code fields copies its whole content array into the matching matrix
        /// field, and does so only while a matrix is attached.
        /// </summary>
        private void ngcCid_ContentChanged(object sender, EventArgs e)
        {
            if (EventDescriptor != null)
                EventDescriptor.Cid = ngcCid.ContentArray;
        }

        private void ngcPartCode_ContentChanged(object sender, EventArgs e)
        {
            if (EventDescriptor != null)
                EventDescriptor.PartitionCode = ngcPartCode.ContentArray;
        }

        private void ngcZone_ContentChanged(object sender, EventArgs e)
        {
            if (EventDescriptor != null)
                EventDescriptor.Zone = ngcZone.ContentArray;
        }

        /// <summary>
        /// Shared by all the flag check boxes. It keeps the K and GPRS boxes consistent, rebuilds
        /// the flags word from every box, stores it unless loading, and then updates which
        /// dependent controls are enabled.
        /// </summary>
        private void cb_Checked(object sender, RoutedEventArgs e)
        {
            if (EventDescriptor != null)
            {
                CheckBox cb = sender as CheckBox;
                // Checking K1 or K2 forces GPRS on, and clearing GPRS clears both K boxes. The
                // flags are rebuilt after this step, so the word includes the forced changes.
                if (cb == cbK1 && cb.IsChecked.Value && !cbGprs.IsChecked.Value)
                    cbGprs.IsChecked = true;
                else if (cb == cbK2 && cb.IsChecked.Value && !cbGprs.IsChecked.Value)
                    cbGprs.IsChecked = true;
                else if (cb == cbGprs && !cb.IsChecked.Value)
                {
                    cbK1.IsChecked = false;
                    cbK2.IsChecked = false;
                }
                // Example: with GPRS, T1 and R4 checked, the word is 0x4000 | 0x2000 | 0x1 =
                // 0x6001.
                uint flags = 0;
                flags |= FlagOn(14, cbGprs.IsChecked);
                flags |= FlagOn(13, cbT1.IsChecked);
                flags |= FlagOn(12, cbT2.IsChecked);
                flags |= FlagOn(11, cbT3.IsChecked);
                flags |= FlagOn(10, cbT4.IsChecked);
                flags |= FlagOn(9, cbS1.IsChecked);
                flags |= FlagOn(8, cbS2.IsChecked);
                flags |= FlagOn(7, cbS3.IsChecked);
                flags |= FlagOn(6, cbS4.IsChecked);
                flags |= FlagOn(5, cbK1.IsChecked);
                flags |= FlagOn(4, cbK2.IsChecked);
                flags |= FlagOn(3, cbR1.IsChecked);
                flags |= FlagOn(2, cbR2.IsChecked);
                flags |= FlagOn(1, cbR3.IsChecked);
                flags |= FlagOn(0, cbR4.IsChecked);
                // During a load the matrix already holds these flags. The enable updates below
                // still run so the widgets match the loaded state.
                if (!isConfigChanging)
                    EventDescriptor.Flags = flags;
                // 0xF << 6 is 0x3C0, which covers S1-S4. The SMS text box is editable only while
                // at least one S box is checked, the same test as IsSmsEnabled(flags).
                if ((flags & (0xF << 6)) != 0)
                {
                    tbxSmsText.IsEnabled = true;
                }
                else
                {
                    tbxSmsText.IsEnabled = false;
                }
                // Relay combo n is enabled by its R bit. R1 is bit 3 and R4 is bit 0, matching the
                // layout used in the load.
                cbxRelayMode1.IsEnabled = (flags >> 3 & 1) != 0;
                cbxRelayMode2.IsEnabled = (flags >> 2 & 1) != 0;
                cbxRelayMode3.IsEnabled = (flags >> 1 & 1) != 0;
                cbxRelayMode4.IsEnabled = (flags & 1) != 0;
                // Runs after the relay combos so the interval boxes follow the current modes and
                // the stored R bits.
                EnableDisableEditBoxes();
            }
        }

        /// <summary>
        /// Seconds go to milliseconds here, so 2.5 gives 2500. Convert.ToInt32 rounds a decimal
        /// half to even and throws OverflowException above int.MaxValue. A load, which shows 0 for
        /// a relay that is not MonoStable, writes nothing back.
        /// </summary>
        private void nudMsInterval1_ValueChanged(object sender, EventArgs e)
        {
            if (EventDescriptor != null && !isConfigChanging)
                EventDescriptor.RelayInfo[0].MonoStable_Ms = Convert.ToInt32(nudMsInterval1.Value * 1000);
        }
        /// <summary>
        /// Same conversion and guards as relay 1. Relays 2-4 write to RelayInfo indices 1-3.
        /// </summary>
        private void nudMsInterval2_ValueChanged(object sender, EventArgs e)
        {
            if (EventDescriptor != null && !isConfigChanging)
                EventDescriptor.RelayInfo[1].MonoStable_Ms = Convert.ToInt32(nudMsInterval2.Value * 1000);
        }
        private void nudMsInterval3_ValueChanged(object sender, EventArgs e)
        {
            if (EventDescriptor != null && !isConfigChanging)
                EventDescriptor.RelayInfo[2].MonoStable_Ms = Convert.ToInt32(nudMsInterval3.Value * 1000);
        }
        private void nudMsInterval4_ValueChanged(object sender, EventArgs e)
        {
            if (EventDescriptor != null && !isConfigChanging)
                EventDescriptor.RelayInfo[3].MonoStable_Ms = Convert.ToInt32(nudMsInterval4.Value * 1000);
        }

        /// <summary>
        /// Also called with null arguments from the default-character callbacks. In both cases it
        /// applies the selected type's defaults only after the user has focused the combo and only
        /// when nothing is loading.
        /// </summary>
        private void cbAlarmEventControlType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // No selection happens after a Clear or before any load, so there is nothing to apply.
            if (cbAlarmEventControlType.SelectedIndex == -1)
                return;
            // IsShowDefault is set by the combo's GotFocus handler. Until the user focuses the
            // combo, a selection change only changes the row and leaves the matrix's fields alone.
            if (!isConfigChanging && EventDescriptor.IsShowDefault)
            {
                EventTypeDescriptor etd = cbAlarmEventControlType.SelectedItem as EventTypeDescriptor;
                EventDescriptor.EventId = etd.EventId;
                // A type without its own CID leaves the current CID content as it is.
                if (etd.Cid != null)
                  ngcCid.SetNewContentArray(etd.Cid);
                // The part code is written as at least two ASCII digits with zero padding, so 7
                // becomes "07". A value over 99 keeps all of its digits.
                ngcPartCode.SetNewContentArray(Encoding.ASCII.GetBytes(String.Format("{0:00}", etd.PartCode)));
                // The zone is padded to three digits, so 5 becomes "005".
                ngcZone.SetNewContentArray(Encoding.ASCII.GetBytes(String.Format("{0:000}", etd.Zone)));
            }

        }

        private void tbxSmsText_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Every text change goes to the matrix at once, including text set during a load and
            // the prefill made on focus.
            this.EventDescriptor.SmsText = tbxSmsText.Text;
        }

        #region Helper methods
        public static bool IsPhoneEnabled(uint flags, int index)
        {
            // First the T nibble (bits 10-13) is taken, then bit 3 - index of it, so index 0 is T1
            // (bit 13). For flags 0x2000 and index 0, the nibble is 8, 8 >> 3 is 1, and the result
            // is true. index is expected to be 0-3.
            return ((flags >> 10 & 0xF) >> 3 - index & 1) != 0;
        }

        public static bool IsSmsEnabled(uint flags)
        {
            // True when any of S1-S4 (bits 6-9) is set.
            return ((flags >> 6) & 0xF) != 0;
        }
        public static bool IsSmsEnabled(uint flags, int index)
        {
            // The same pattern on the S nibble: index 0 is S1 (bit 9) and index 3 is S4 (bit 6).
            return ((flags >> 6 & 0xF) >> 3 - index & 1) != 0;
        }

        public static bool IsRemMonEnabled(uint flags, int index)
        {
            // The nibble starts at bit 4 but only index 0 and 1 are meaningful. 1 - index picks K1
            // (bit 5) for index 0 and K2 (bit 4) for index 1.
            return ((flags >> 4 & 0xF) >> 1 - index & 1) != 0;
        }

        public static bool IsRelayEnabled(uint flags)
        {
            // True when any of R1-R4 (bits 0-3) is set.
            return (flags & 0xF) != 0;
        }
        public static bool IsRelayEnabled(uint flags, int index)
        {
            // Index 0 is R1 (bit 3) and index 3 is R4 (bit 0), which is the test
            // EnableDisableEditBoxes uses.
            return ((flags & 0xF) >> 3 - index & 1) != 0;
        }
        #endregion
    
        private void cbxAudioIndex_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (EventDescriptor != null)
            {
                // The index is stored as is, so -1 is written if the audio combo has no selection.
                EventDescriptor.AudioIndex = cbxAudioIndex.SelectedIndex;
            }
        }

        private void cbAlarmEventControlType_GotFocus(object sender, RoutedEventArgs e)
        {
            // Turns on default filling for later type selections. Nothing in this control turns it
            // off again.
            EventDescriptor.IsShowDefault = true;
        }

        private void tbxSmsText_GotFocus(object sender, RoutedEventArgs e)
        {
            if (String.IsNullOrEmpty(tbxSmsText.Text))
            {
                // An empty SMS text is prefilled from the type combo's current Text when the box
                // gains focus. Through TextChanged, that prefill is stored in the matrix as well.
                tbxSmsText.Text = cbAlarmEventControlType.Text;
            }
        }

    }
}
