/*
 * Describes how one alarm event row is shown. It pairs an EventMatrix with fixed on/off flags for
 * each optional column and a flag for whether the row is enabled. Both constructors set every
 * flag. The second constructor takes the enabled state as an inverted isDisabled argument. Only
 * Order and EventDescriptor raise PropertyChanged, and only when their value actually changes, so
 * bindings refresh for those two properties alone.
 */
namespace Remoter
{
    public class AlarmEventControlDescriptor :System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// The event data this row shows. It is null until a constructor or the EventDescriptor
        /// setter assigns it.
        /// </summary>
        private EventMatrix eventDescriptor=null;
        /// <summary>
        /// One visibility flag per column. isControlEnabled is the only flag that cannot change
        /// after construction.
        /// </summary>
        private bool isVisiblePartCode,
                      isVisibleCid,
                      isVisibleZone,
                      isVisiblePhones,
                      isVisibleMonStation,
                      isVisibleGprs,
                      isVisibleAudioIndex,
                      isVisibleSms,
                      isVisibleRelays,
                      isControlEnabled;

        /// <summary>
        /// Starts at 0 in both constructors. It changes only through the Order setter.
        /// </summary>
        private int order = 0;

        /// <summary>
        /// This overload always leaves the control enabled.
        /// </summary>
        public AlarmEventControlDescriptor(EventMatrix eventDescriptor, bool isVisiblePartCode, bool isVisibleCid, bool isVisibleZone, bool isVisiblePhones, bool isVisibleMonStation, bool isVisibleGprs, bool isVisibleAudioIndex, bool isVisibleSms, bool isVisibleRelays)
        {
            this.eventDescriptor = eventDescriptor;
            this.isVisiblePartCode = isVisiblePartCode;
            this.isVisibleCid = isVisibleCid;
            this.isVisibleZone = isVisibleZone;
            this.isVisiblePhones = isVisiblePhones;
            this.isVisibleMonStation = isVisibleMonStation;
            this.isVisibleGprs = isVisibleGprs;
            this.isVisibleAudioIndex = isVisibleAudioIndex;
            this.isVisibleSms = isVisibleSms;
            this.isVisibleRelays = isVisibleRelays;
            this.isControlEnabled = true;

        }
        /// <summary>
        /// isDisabled is negated before it is stored. Passing true gives IsControlEnabled false,
        /// and passing false gives the same result as the first constructor.
        /// </summary>
        public AlarmEventControlDescriptor(EventMatrix eventDescriptor, bool isVisiblePartCode, bool isVisibleCid, bool isVisibleZone, bool isVisiblePhones, bool isVisibleMonStation, bool isVisibleGprs, bool isVisibleAudioIndex, bool isVisibleSms, bool isVisibleRelays,bool isDisabled)
        {
            this.eventDescriptor = eventDescriptor;
            this.isVisiblePartCode = isVisiblePartCode;
            this.isVisibleCid = isVisibleCid;
            this.isVisibleZone = isVisibleZone;
            this.isVisiblePhones = isVisiblePhones;
            this.isVisibleMonStation = isVisibleMonStation;
            this.isVisibleGprs = isVisibleGprs;
            this.isVisibleAudioIndex = isVisibleAudioIndex;
            this.isVisibleSms = isVisibleSms;
            this.isVisibleRelays = isVisibleRelays;
            this.isControlEnabled = !isDisabled;
        }

        /// <summary>
        /// Checks for null first because the event has no handler list until someone subscribes, so
        /// invoking it with no subscribers would throw.
        /// </summary>
        private void NotifyPropertyChanged(string info)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(info));
            }
        }

        public int Order
        {
            get { return order; }
            set
            {
                // The comparison makes repeated assignments silent. Setting Order to 3 twice
                // raises one notification, not two.
                if (order != value)
                {
                    order = value;
                    NotifyPropertyChanged("Order");
                }
            }
        }

        public bool IsControlEnabled
        {
            get
            {
                return isControlEnabled;
            }
            // The setter discards the value, so IsControlEnabled keeps whatever the constructor
            // stored.
            set { }
        }

        public EventMatrix EventDescriptor
        {
            get { return eventDescriptor; }
            set
            {
                // Compared with !=, so assigning a value that compares equal leaves the field
                // alone and raises no notification.
                if (eventDescriptor != value)
                {
                    eventDescriptor = value;
                    NotifyPropertyChanged("EventDescriptor");
                }
            }
        }

        /// <summary>
        /// This and the other visibility setters store the value without raising PropertyChanged,
        /// so a bound view does not learn of the change on its own.
        /// </summary>
        public bool IsVisiblePartCode
        {
            get { return isVisiblePartCode; }
            set { isVisiblePartCode = value; }
        }
        
        public bool IsVisibleCid
        {
            get { return isVisibleCid; }
            set { isVisibleCid = value; }
        }

        public bool IsVisibleZone
        {
            get { return isVisibleZone; }
            set { isVisibleZone = value; }
        }

        public bool IsVisiblePhones
        {
            get { return isVisiblePhones; }
            set { isVisiblePhones = value; }
        }

        public bool IsVisibleMonStation
        {
            get { return isVisibleMonStation; }
            set { isVisibleMonStation = value; }
        }

        public bool IsVisibleGprs
        {
            get { return isVisibleGprs; }
            set { isVisibleGprs = value; }
        }

        public bool IsVisibleAudioIndex
        {
            get { return isVisibleAudioIndex; }
            set { isVisibleAudioIndex = value; }
        }

        public bool IsVisibleSms
        {
            get { return isVisibleSms; }
            set { isVisibleSms = value; }
        }

        public bool IsVisibleRelays
        {
            get { return isVisibleRelays; }
            set { isVisibleRelays = value; }
        }
    }
}
