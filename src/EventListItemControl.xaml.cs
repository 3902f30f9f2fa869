/*
 * Defines a WPF user control that exposes a collection of event list descriptors and five boolean
 * column flags as dependency properties. Each flag's change callback sets the width of one or more
 * header text blocks from the XAML, using a fixed width to show them or zero to collapse them. All
 * flags default to true, and WPF does not invoke a change callback for a default value. So the
 * header widths stay as the XAML sets them until a flag actually changes.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;

namespace Remoter
{
    /// <summary>
    /// Interaction logic for EventListItemControl.xaml
    /// </summary>
    public partial class EventListItemControl : UserControl
    {
        /// <summary>
        /// InitializeComponent loads the XAML and assigns the named header fields such as tbHdrCid.
        /// The flag callbacks resize those fields, so this call must run before any flag changes.
        /// </summary>
        public EventListItemControl()
        {
            InitializeComponent();
        }

        //EventListDescriptors
        public static readonly DependencyProperty EventListDescriptorsProperty =
          DependencyProperty.Register("EventListDescriptors", typeof(ObservableCollection<EventListDescriptor>),
          typeof(EventListItemControl), new PropertyMetadata(new PropertyChangedCallback(EventListDescriptorsChanged)));


        private static void EventListDescriptorsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
        }
        /// <summary>
        /// XAML and bindings set the value through SetValue directly and bypass this wrapper, so
        /// reaction to a change belongs in the registered callback rather than in the setter.
        /// </summary>
        public ObservableCollection<EventListDescriptor> EventListDescriptors
        {
            get { return (ObservableCollection<EventListDescriptor>)GetValue(EventListDescriptorsProperty); }
            set { SetValue(EventListDescriptorsProperty, value); }
        }

        //IsCid
        public static readonly DependencyProperty IsCidProperty =
          DependencyProperty.Register("IsCid", typeof(bool),
          typeof(EventListItemControl), new PropertyMetadata(true, new PropertyChangedCallback(IsCidChanged)));

        /// <summary>
        /// Runs only when IsCid actually changes value, for example when it goes from its default
        /// of true to false.
        /// </summary>
        private static void IsCidChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            EventListItemControl evList = d as EventListItemControl;

            // The CID header gets 110 when the flag is true and 0 when it is false, so setting
            // IsCid to false collapses that column completely.
            double tWidth = (bool)e.NewValue ? 110 : 0;
            evList.tbHdrCid.Width = tWidth;
        }

        public bool IsCid
        {
            get { return (bool)GetValue(IsCidProperty); }
            set { SetValue(IsCidProperty, value); }
        }

        //IsMonStation
        public static readonly DependencyProperty IsMonStationProperty =
          DependencyProperty.Register("IsMonStation", typeof(bool),
          typeof(EventListItemControl), new PropertyMetadata(true, new PropertyChangedCallback(IsMonStationChanged)));

        private static void IsMonStationChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // The callback is static and shared by every instance, so the instance whose flag
            // changed comes in as d.
            EventListItemControl evList = d as EventListItemControl;

            // K1 and K2 receive the same width, 20 or 0, so the two monitoring-station columns
            // always show or hide together.
            double tWidth = (bool)e.NewValue ? 20 : 0;
            evList.tbHdrK1.Width = tWidth;
            evList.tbHdrK2.Width = tWidth;
        }

        public bool IsMonStation
        {
            get { return (bool)GetValue(IsMonStationProperty); }
            set { SetValue(IsMonStationProperty, value); }
        }

        //IsGprs
        public static readonly DependencyProperty IsGprsProperty =
          DependencyProperty.Register("IsGprs", typeof(bool),
          typeof(EventListItemControl), new PropertyMetadata(true, new PropertyChangedCallback(IsGprsChanged)));

        private static void IsGprsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            EventListItemControl evList = d as EventListItemControl;

            // Only the single G header is affected; true gives it a width of 20 and false gives 0.
            evList.tbHdrG.Width = (bool)e.NewValue ? 20 : 0;
        }

        public bool IsGprs
        {
            get { return (bool)GetValue(IsGprsProperty); }
            set { SetValue(IsGprsProperty, value); }
        }

        //IsPhone
        public static readonly DependencyProperty IsPhoneProperty =
          DependencyProperty.Register("IsPhone", typeof(bool),
          typeof(EventListItemControl), new PropertyMetadata(true, new PropertyChangedCallback(IsPhoneChanged)));

        private static void IsPhoneChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            EventListItemControl evList = d as EventListItemControl;

            // All four T headers take one shared width, so IsPhone toggles them as one group of
            // 20-wide columns.
            double tWidth = (bool)e.NewValue ? 20 : 0;
            evList.tbHdrT1.Width = tWidth;
            evList.tbHdrT2.Width = tWidth;
            evList.tbHdrT3.Width = tWidth;
            evList.tbHdrT4.Width = tWidth;
        }

        public bool IsPhone
        {
            get { return (bool)GetValue(IsPhoneProperty); }
            set { SetValue(IsPhoneProperty, value); }
        }

        //IsSms
        public static readonly DependencyProperty IsSmsProperty =
          DependencyProperty.Register("IsSms", typeof(bool),
          typeof(EventListItemControl), new PropertyMetadata(true, new PropertyChangedCallback(IsSmsChanged)));

        private static void IsSmsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            EventListItemControl evList = d as EventListItemControl;


            // Like IsPhone, one width of 20 or 0 goes to all four S headers, so they show or hide
            // as a group.
            double tWidth = (bool)e.NewValue ? 20 : 0;
            evList.tbHdrS1.Width = tWidth;
            evList.tbHdrS2.Width = tWidth;
            evList.tbHdrS3.Width = tWidth;
            evList.tbHdrS4.Width = tWidth;
        }

        public bool IsSms
        {
            get { return (bool)GetValue(IsSmsProperty); }
            set { SetValue(IsSmsProperty, value); }
        }
    }
}
