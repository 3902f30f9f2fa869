/*
 * Collects event list items and rebuilds them from a flat buffer of records that are each
 * EventListItem.Length bytes long.
 */
using System;
using System.Collections.Generic;

namespace Remoter
{
    public class EventListBuilder
    {
        private List<EventListItem> eventListItems = new List<EventListItem>();

        public void Add(EventListItem item)
        {
            eventListItems.Add(item);
        }

        public void AddRange(EventListBuilder eventListBuilder)
        {
            eventListItems.AddRange(eventListBuilder.EventListItems);
        }

        public static EventListBuilder FromArray(byte[] array)
        {
            EventListBuilder elb = null;

            int eventCount = array.Length / EventListItem.Length;

            // An array length that is not an exact multiple of the record size yields null. An
            // empty array yields an empty builder.
            if (array.Length == eventCount * EventListItem.Length)
            {
                elb = new EventListBuilder();

                // One scratch buffer is refilled for each record before it is passed to
                // EventListItem.FromArray.
                byte[] temp = new byte[EventListItem.Length];
                for (int i = 0; i < eventCount; i++)
                {
                    Array.Copy(array, EventListItem.Length * i, temp, 0, EventListItem.Length);
                    elb.Add(EventListItem.FromArray(temp));
                }
            }

            return elb;
        }

        public List<EventListItem> EventListItems
        {
            get { return eventListItems; }
            set { eventListItems = value; }
        }
    }
}
