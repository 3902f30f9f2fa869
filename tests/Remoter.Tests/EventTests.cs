using System;
using System.Collections.Generic;
using System.Text;
using Xunit;

namespace Remoter.Tests
{
    /// <summary>
    /// The event list as the module sends it. (EventMatrix holds an AlarmEventControl field, so
    /// Mono, which has no PresentationFramework, cannot load it: the EVMnn arrays are not tested here.)
    /// </summary>
    public class EventTests
    {
        [Fact]
        public void EventListIsReadFromFiftyFourByteRecords()
        {
            List<byte> wire = new List<byte>();
            for (int n = 0; n < 2; n++)
            {
                byte[] record = new byte[EventListItem.Length];
                record[0] = 0x21;
                BitConverter.GetBytes(1000u + (uint)n).CopyTo(record, 24);
                BitConverter.GetBytes(2000u).CopyTo(record, 28);
                BitConverter.GetBytes((ushort)(7 + n)).CopyTo(record, 32);
                BitConverter.GetBytes((ushort)3).CopyTo(record, 34);
                Encoding.ASCII.GetBytes("123418110100001").CopyTo(record, 38);
                wire.AddRange(record);
            }

            EventListBuilder received = new EventListBuilder();
            received.AddRange(EventListBuilder.FromArray(wire.ToArray()));

            Assert.Equal(2, received.EventListItems.Count);
            EventListItem second = received.EventListItems[1];
            Assert.Equal(EventListItem.EventFlags.NeedToHandle | EventListItem.EventFlags.Ready, second.EventFlagList[0]);
            Assert.Equal(1001u, second.TimeStampStart);
            Assert.Equal(2000u, second.TimeStampEnd);
            Assert.Equal(8, second.Id);
            Assert.Equal(3, second.SmsIndex);
            Assert.Equal("123418110100001", Encoding.ASCII.GetString(second.Cid));
            Assert.Equal(wire.GetRange(EventListItem.Length, EventListItem.Length).ToArray(), second.ToArray());
            // The module counts seconds of its own wall clock from 1970-01-01 00:00.
            Assert.Equal("1970.01.01. 00:16:41", new EventListDescriptor(second).DateTimeString);

            wire.RemoveAt(wire.Count - 1);
            Assert.Null(EventListBuilder.FromArray(wire.ToArray()));
        }
    }
}
