using System;
using System.Collections.ObjectModel;
using System.Windows;

namespace Remoter
{
    /// <summary>
    /// Interaction logic for WindowEventList.xaml: the module's whole event list.
    /// </summary>
    public partial class WindowEventList : Window
    {
        /// <summary>
        /// Four 54-byte events fill one packet, whose size byte allows 255 bytes.
        /// </summary>
        private const int eventsPerRequest = 4;

        private CommunicationHandler comHandler;
        private ObservableCollection<EventListDescriptor> eventListDescriptors = new ObservableCollection<EventListDescriptor>();

        public WindowEventList(Window owner, CommunicationHandler comHandler, bool isCid, bool isPhone, bool isSms, bool isGprs, bool isMonStation)
        {
            InitializeComponent();
            this.Owner = owner;
            this.comHandler = comHandler;
            eventList.IsCid = isCid;
            eventList.IsPhone = isPhone;
            eventList.IsSms = isSms;
            eventList.IsGprs = isGprs;
            eventList.IsMonStation = isMonStation;
        }

        public ObservableCollection<EventListDescriptor> EventListDescriptors
        {
            get { return eventListDescriptors; }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            comHandler.CommandFinishedEvent += comHandler_CommandFinishedEvent;
            // Set before the command starts so every request asks for at most four events: 4 × 54
            // = 216 bytes, where five would need 270.
            comHandler.MaxEvents = eventsPerRequest;
            comHandler.ForceCommand(CommunicationHandler.ComCommand.COM_CMD_GET_EVENTLIST2, true);
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // comHandler is passed in and can outlive the window; without this the closed window
            // stays subscribed and is kept alive by the event.
            comHandler.CommandFinishedEvent -= comHandler_CommandFinishedEvent;
        }

        /// <summary>
        /// As on the main window, item 0 becomes the last entry and Order counts down to 1.
        /// </summary>
        private void comHandler_CommandFinishedEvent(CommunicationHandler.ComCommand cmd, CommunicationHandler.CommandStatus cmdStatus, byte packetId)
        {
            if (cmd == CommunicationHandler.ComCommand.COM_CMD_GET_EVENTLIST2 && cmdStatus == CommunicationHandler.CommandStatus.OK)
            {
                // Replaced whole on each successful finish; a failed command leaves the previous
                // list shown.
                eventListDescriptors.Clear();
                int count = comHandler.EventListBuilder.EventListItems.Count;
                for (int i = 0; i < count; i++)
                {
                    EventListDescriptor descriptor = new EventListDescriptor(comHandler.EventListBuilder.EventListItems[i]);
                    // With three items the list ends as item 2, 1, 0 with Order 1, 2, 3.
                    descriptor.Order = count - i;
                    eventListDescriptors.Insert(0, descriptor);
                }
            }
        }
    }
}
