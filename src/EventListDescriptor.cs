/*
 * Wraps one EventListItem for display in a list. The constructor turns the item's raw CID bytes,
 * per-entry flags and start time stamp into ready-made values once. The event name is looked up
 * again on each read against the shared EventTypeDescriptor table. Order is a plain display number
 * set by the caller, and Id links the row to its event type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Remoter
{
    public class EventListDescriptor
    {
        private int order;
        private EventListItem eventListItem;
        private string cidString;
        private List<char> eventTypesList;
        private string dateTimeString;

        public EventListDescriptor(EventListItem eventListItem)
        {
            this.eventListItem = eventListItem;

            // Replace-la 0x00 szimbólumok a tömbben 0x20 szimbólumra
            byte[] fixCidArray = new byte[eventListItem.Cid.Length];
            // Works on a copy so the item's own Cid array keeps its zero bytes; the zeros become
            // spaces so the ASCII string shows blanks, e.g. bytes 0x31 0x31 0x00 0x00 give "11  ".
            Array.Copy(eventListItem.Cid, fixCidArray, fixCidArray.Length);
            for (int j = 0; j < fixCidArray.Length; j++)
            {
                if (fixCidArray[j] == 0x00)
                {
                    fixCidArray[j] = 0x20;
                }
            }
            cidString = Encoding.ASCII.GetString(fixCidArray);

            eventTypesList = new List<char>();
            for (int i = 0; i < eventListItem.EventFlagList.Length; i++)
            {
                EventListItem.EventFlags flags = eventListItem.EventFlagList[i];
                // Builds one status character per flag entry. The checks run in sequence and each
                // clear bit overwrites the character, so the last clear bit wins: with only Skip
                // clear the result is 'X'. With every bit from Handled to Skip set, the character
                // stays '-' when NeedToHandle is set and '?' otherwise.
                char c = (flags & EventListItem.EventFlags.NeedToHandle) != 0 ? '-' : '?';
                if ((flags & EventListItem.EventFlags.Handled) == 0)
                {
                    c = '*';
                }
                if ((flags & EventListItem.EventFlags.Stopped) == 0)
                {
                    c = 'S';
                }
                if ((flags & EventListItem.EventFlags.TimeOut) == 0)
                {
                    c = 'T';
                }
                if ((flags & EventListItem.EventFlags.Skipped) == 0)
                {
                    c = 'R';
                }
                if ((flags & EventListItem.EventFlags.Skip) == 0)
                {
                    c = 'X';
                }
                eventTypesList.Add(c);
            }

            DateTime dateTime70 = new DateTime(1970, 1, 1, 0, 0, 0);
            // TimeStampStart is seconds of the module's wall clock since the base date, whatever the
            // time zone of this machine, e.g. a stamp of 3600 shows 1970.01.01. 01:00:00.
            DateTime dateTime = dateTime70.AddSeconds(eventListItem.TimeStampStart);
            // Invariant culture keeps the dots, spaces and colons of the pattern exactly as
            // written, regardless of this machine's locale.
            dateTimeString = dateTime.ToString("yyyy.MM.dd. HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
        }

        // A listából sorszámozási oldalon megjelenítendő adat
        public int Order
        {
            get
            {
                return order;
            }
            set
            {
                order = value;
            }
        }

        // Esemény ID a listából az eseménytípus leíróhoz keresésére
        public int Id
        {
            get
            {
                return eventListItem.Id;
            }
        }

        // Az esemény nevének vizsagálata Id alapján
        public string EventString
        {
            get
            {
                // Scans the shared type table on every read and takes the first descriptor with a
                // matching id, so the name follows the current language; an id missing from the
                // table shows as its number, e.g. 999 gives "999". The table must already be
                // filled, since iterating a null array throws.
                string eventString = null;
                foreach (EventTypeDescriptor eventTypeDescriptor in EventTypeDescriptor.EventTypes)
                {
                    if (Id == eventTypeDescriptor.EventId)
                    {
                        eventString = eventTypeDescriptor.Name;
                        break;
                    }
                }
                if (eventString == null)
                {
                    eventString = Id.ToString();
                }

                return eventString;
            }
        }

        // CID megjelenítése a listában
        public string CidString
        {
            get
            {
                return cidString;
            }
        }

        // Az event leírás listája
        public List<char> EventTypesList
        {
            get
            {
                return eventTypesList;
            }
            set
            {
                eventTypesList = value;
            }
        }

        // Dátum megjelenítése a listában
        public string DateTimeString
        {
            get
            {
                return dateTimeString;
            }
            set
            {
                dateTimeString = value;
            }
        }
    }
}
