/*
 * Holds the catalogue of event types a device can report. Each entry pairs a numeric event id with
 * a four-character CID code, a language key for its display name, a part code, a zone and a
 * combo-box visibility flag. One of the two create methods must run first to fill the shared
 * static table, optionally followed by FixForGsmAid to hide two entries. Every lookup and count
 * then works on that table and throws if it has not been filled. Lookups by key, id or position
 * scan linearly and return the first match or null.
 */
using System;
using System.Text;
using System.Windows.Threading;

namespace Remoter
{
    public class EventTypeDescriptor
    {
        /// <summary>
        /// Shared by all lookups and by EventListDescriptor; each create method or the EventTypes
        /// setter replaces it whole, so flags changed by FixForGsmAid are lost when a table is
        /// created again.
        /// </summary>
        static EventTypeDescriptor[] eventTypes;

        /// <summary>
        /// Builds 26 entries with unique ids, though CIDs may repeat (1422 is used by both RFID and
        /// Nurse); EventRFID and EventOutgoingCall are hidden from the combo box, leaving 24 shown.
        /// </summary>
        public static void createGsmEvents()
        {
            eventTypes = new EventTypeDescriptor[]
            {
                new EventTypeDescriptor(true,  false, "EventPanicButton", 209, "1100", 0, 0),
                new EventTypeDescriptor(true,  false, "EventRfTransmitterButton",  202, "1101", 0, 0),
                new EventTypeDescriptor(true,  false, "EventRfTransmitter2Button", 224, "1101", 0, 2),
                new EventTypeDescriptor(true,  false, "EventRfTransmitterBatteryFault", 201, "1384", 0, 0),
                new EventTypeDescriptor(true,  false, "EventRfTransmitterBatteryRestore",  221, "3384", 0, 1),
                new EventTypeDescriptor(true,  false, "EventRfTransmitter2BatteryFault", 222, "1384", 0, 2),
                new EventTypeDescriptor(true,  false, "EventRfTransmitter2BatteryRestore", 223, "3384", 0, 2),
                new EventTypeDescriptor(true,  false, "EventRfTransmitterLost", 203, "1381", 0, 0),
                new EventTypeDescriptor(true,  false, "EventRfTransmitterLostRestore", 204, "3381", 0, 0),
                new EventTypeDescriptor(true,  false, "EventRfTransmitter2Lost", 225, "1381", 0, 2),
                new EventTypeDescriptor(true,  false, "EventRfTransmitter2LostRestore", 226, "3381", 0, 2),
                new EventTypeDescriptor(true,  false, "EventBatteryFault", 205, "1302", 0, 0),
                new EventTypeDescriptor(true,  false, "EventBatteryRestore", 206, "3302", 0, 0),
                new EventTypeDescriptor(true,  false, "EventSupplyVoltageFault", 207, "1301", 0, 0),
                new EventTypeDescriptor(true,  false, "EventSupplyVoltageRestore", 208, "3301", 0, 0),
                new EventTypeDescriptor(true,  false, "EventSettingsModified", 210, "1306", 0, 0),
                new EventTypeDescriptor(true,  false, "EventTest", 211, "1602", 0, 0),
                new EventTypeDescriptor(true,  false, "EventTemperatureMinFault", 212, "1159", 0, 0),
                new EventTypeDescriptor(true,  false, "EventTemperatureMinRestore", 213, "3159", 0, 0),
                new EventTypeDescriptor(true,  false, "EventTemperatureMaxFault", 214, "1158", 0, 0),
                new EventTypeDescriptor(true,  false, "EventTemperatureMaxRestore", 215, "3158", 0, 0),
                new EventTypeDescriptor(false,  false, "EventRFID", 216, "1422", 0, 0),
                new EventTypeDescriptor(true,  false, "EventIncomingCall", 217, "1660", 0, 0),
                new EventTypeDescriptor(false,  false, "EventOutgoingCall", 218, "1661", 0, 0),
                new EventTypeDescriptor(true,  false, "EventReminderAckOut", 219, "1662", 0, 0),
                new EventTypeDescriptor(true,  false, "EventNurse", 220, "1422", 0, 0),
            };
        }

        /// <summary>
        /// Same 26 entries as the GSM table; the two differ only in zone, which is 1 here instead
        /// of 0 for ids 202, 201, 203 and 204.
        /// </summary>
        public static void createGPRSEvents()
        {
            eventTypes = new EventTypeDescriptor[]
            {
                new EventTypeDescriptor(true,  false, "EventPanicButton", 209, "1100", 0, 0),
                new EventTypeDescriptor(true,  false, "EventRfTransmitterButton",  202, "1101", 0, 1),
                new EventTypeDescriptor(true,  false, "EventRfTransmitter2Button", 224, "1101", 0, 2),
                new EventTypeDescriptor(true,  false, "EventRfTransmitterBatteryFault", 201, "1384", 0, 1),
                new EventTypeDescriptor(true,  false, "EventRfTransmitterBatteryRestore",  221, "3384", 0, 1),
                new EventTypeDescriptor(true,  false, "EventRfTransmitter2BatteryFault", 222, "1384", 0, 2),
                new EventTypeDescriptor(true,  false, "EventRfTransmitter2BatteryRestore", 223, "3384", 0, 2),
                new EventTypeDescriptor(true,  false, "EventRfTransmitterLost", 203, "1381", 0, 1),
                new EventTypeDescriptor(true,  false, "EventRfTransmitterLostRestore", 204, "3381", 0, 1),
                new EventTypeDescriptor(true,  false, "EventRfTransmitter2Lost", 225, "1381", 0, 2),
                new EventTypeDescriptor(true,  false, "EventRfTransmitter2LostRestore", 226, "3381", 0, 2),
                new EventTypeDescriptor(true,  false, "EventBatteryFault", 205, "1302", 0, 0),
                new EventTypeDescriptor(true,  false, "EventBatteryRestore", 206, "3302", 0, 0),
                new EventTypeDescriptor(true,  false, "EventSupplyVoltageFault", 207, "1301", 0, 0),
                new EventTypeDescriptor(true,  false, "EventSupplyVoltageRestore", 208, "3301", 0, 0),
                new EventTypeDescriptor(true,  false, "EventSettingsModified", 210, "1306", 0, 0),
                new EventTypeDescriptor(true,  false, "EventTest", 211, "1602", 0, 0),
                new EventTypeDescriptor(true,  false, "EventTemperatureMinFault", 212, "1159", 0, 0),
                new EventTypeDescriptor(true,  false, "EventTemperatureMinRestore", 213, "3159", 0, 0),
                new EventTypeDescriptor(true,  false, "EventTemperatureMaxFault", 214, "1158", 0, 0),
                new EventTypeDescriptor(true,  false, "EventTemperatureMaxRestore", 215, "3158", 0, 0),
                new EventTypeDescriptor(false,  false, "EventRFID", 216, "1422", 0, 0),
                new EventTypeDescriptor(true,  false, "EventIncomingCall", 217, "1660", 0, 0),
                new EventTypeDescriptor(false,  false, "EventOutgoingCall", 218, "1661", 0, 0),
                new EventTypeDescriptor(true,  false, "EventReminderAckOut", 219, "1662", 0, 0),
                new EventTypeDescriptor(true,  false, "EventNurse", 220, "1422", 0, 0),
            };
        }

        /// <summary>
        /// Hides two more entries on the current table, dropping the shown count from 24 to 22;
        /// both keys exist in both tables, but a table must be created before this call.
        /// </summary>
        public static void FixForGsmAid()
        {
            FindByKey("EventSettingsModified").IsShowInComboBox = false;
            FindByKey("EventIncomingCall").IsShowInComboBox = false;
        }

        /// <summary>
        /// Uses case-sensitive string Equals, so key must not be null; returns the first matching
        /// entry or null when none matches.
        /// </summary>
        public static EventTypeDescriptor FindByKey(string key)
        {
            EventTypeDescriptor eventTypeDescriptor = null;
            foreach (EventTypeDescriptor descriptor in eventTypes)
            {
                if (key.Equals(descriptor.key))
                {
                    eventTypeDescriptor = descriptor;
                    break;
                }
            }
            return eventTypeDescriptor;
        }

        /// <summary>
        /// Returns the first entry with the given id, or null when the id is not in the table.
        /// </summary>
        public static EventTypeDescriptor FindByEventId(int eventId)
        {
            EventTypeDescriptor eventTypeDescriptor = null;
            foreach (EventTypeDescriptor descriptor in eventTypes)
            {
                if (descriptor.eventId == eventId)
                {
                    eventTypeDescriptor = descriptor;
                    break;
                }
            }
            return eventTypeDescriptor;
        }

        /// <summary>
        /// With isOnlyShow the index counts only visible entries, so hidden ones are skipped: in a
        /// newly created table, full position 21 is the hidden RFID entry, so shown index 21
        /// returns EventIncomingCall. The range check always uses the full table length, so a shown
        /// index past the visible count runs through the loop and returns null.
        /// </summary>
        public static EventTypeDescriptor FindByIndex(int index, bool isOnlyShow)
        {
            EventTypeDescriptor eventTypeDescriptor = null;
            int j = 0;
            if (index >= 0 && index < eventTypes.Length)
            {
                if (isOnlyShow)
                {
                    foreach (EventTypeDescriptor descriptor in eventTypes)
                    {
                        if (descriptor.IsShowInComboBox)
                        {
                            if (j == index)
                            {
                                eventTypeDescriptor = descriptor;
                                break;
                            }
                            j++;
                        }
                    }
                }
                else
                {
                    eventTypeDescriptor = eventTypes[index];
                }
            }
            return eventTypeDescriptor;
        }

        /// <summary>
        /// Gives the number of rows a combo box filled through FindByIndex should have when the
        /// same isOnlyShow is passed, e.g. 24 visible entries in a newly created table.
        /// </summary>
        public static int GetNumEventTypes(bool isOnlyShow)
        {
            int numEventTypes = 0;
            if (isOnlyShow)
            {
                foreach (EventTypeDescriptor descriptor in eventTypes)
                {
                    if (descriptor.IsShowInComboBox)
                    {
                        numEventTypes++;
                    }
                }
            }
            else
            {
                numEventTypes = eventTypes.Length;
            }
            return numEventTypes;
        }

        /// <summary>
        /// Read by FindByIndex and GetNumEventTypes in isOnlyShow mode, so changing it shifts the
        /// visible index of every later entry.
        /// </summary>
        private bool isShowInComboBox;
        public bool IsShowInComboBox
        {
            get
            {
                return isShowInComboBox;
            }
            set
            {
                isShowInComboBox = value;
            }
        }

        private bool isHeader;
        public bool IsHeader
        {
            get
            {
                return isHeader;
            }
            set
            {
                isHeader = value;
            }
        }

        string key;
        /// <summary>
        /// Text comes from the language manager under the entry's key. Id 0xC9 (201) with a CID
        /// starting with '3' is shown with the battery restore text instead, e.g. after its Cid is
        /// set to "3384". For that id the CID must hold at least one byte.
        /// </summary>
        public string Name
        {
            get
            {
                if ((eventId == 0xC9) && (cid[0] == '3'))
                {
                    return LanguageManager.Translate.GetValue("EventRfTransmitterBatteryRestore", "Text");
                }
                else
                {
                    return LanguageManager.Translate.GetValue(key, "Text");
                }
            }
        }

        private int eventId;
        public int EventId
        {
            get
            {
                return eventId;
            }
            set
            {
                eventId = value;
            }
        }

        private byte[] cid;
        /// <summary>
        /// The getter hands out the stored array itself, so a caller altering it alters the entry
        /// and what Name checks.
        /// </summary>
        public byte[] Cid
        {
            get
            {
                return cid;
            }
            set
            {
                cid = value;
            }
        }

        private int partCode;
        public int PartCode
        {
            get
            {
                return partCode;
            }
            set
            {
                partCode = value;
            }
        }

        private int zone;
        public int Zone
        {
            get
            {
                return zone;
            }
            set
            {
                zone = value;
            }
        }

        public static EventTypeDescriptor[] EventTypes
        {
            get
            {
                return eventTypes;
            }
            set
            {
                eventTypes = value;
            }
        }

        /// <summary>
        /// Lets a combo box bound to these objects display the translated name.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }

        /// <summary>
        /// The CID string is stored as its ASCII bytes, e.g. "1384" becomes 0x31 0x33 0x38 0x34; a
        /// null CID stays null.
        /// </summary>
        public EventTypeDescriptor(bool isShowInComboBox, bool isHeader, string key, int eventId, string cid, int partCode, int zone)
        {
            this.isShowInComboBox = isShowInComboBox;
            this.isHeader = isHeader;
            this.key = key;
            this.eventId = eventId;
            this.cid = cid == null ? null : Encoding.ASCII.GetBytes(cid);
            this.partCode = partCode;
            this.zone = zone;
        }
    }
}
