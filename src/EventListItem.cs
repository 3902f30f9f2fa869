using System;

namespace Remoter
{
	/// <summary>
	/// Class that is able to convert an eventlist in the right format that can be sent to the CControl.
	/// </summary>
	public class EventListItem
	{
		/// <summary>
		/// The length of the eventlist item in bytes.
		/// </summary>
		public const int Length = 54;

		#region EventFlags enum

		/// <summary>
		/// The property from an event it self.
		/// </summary>
		public enum EventFlags
		{
			/// <summary>
			/// The event needs to be handled by the CControl
			/// </summary>
			NeedToHandle = 0x0001,
			/// <summary>
			/// The event is handled by the CControl
			/// </summary>
			Handled = 0x0002,
			/// <summary>
			/// The event is stopped after a timeout or no connection.
			/// </summary>
			Stopped = 0x0004,
			/// <summary>
			/// The event is time out
			/// </summary>
			TimeOut = 0x0008,
			/// <summary>
			/// The event is skipped by a skip event.
			/// </summary>
			Skipped = 0x0010,
			/// <summary>
			/// The event is ready, no events will occur anymore til it's finished or stopped.
			/// </summary>
			Ready = 0x0020,
			/// <summary>
			/// The event need's to be skipped.
			/// </summary>
			Skip = 0x0040,
		}

		#endregion

		/// <summary>
		/// The property of the every event in the list.
		/// </summary>
		private EventFlags[] eventFlagList;
		/// <summary>
		/// The id of the event in the event list.
		/// </summary>
		private int id;
		/// <summary>
		/// The timestamp when the calls was started.
		/// </summary>
		private uint timeStampStart;
		/// <summary>
		/// The timestamp when the calls was ended.
		/// </summary>
		private uint timeStampEnd;
		/// <summary>
		/// The index that the sms has in the sms events database.
		/// </summary>
		private int smsIndex;
		/// <summary>
		/// The audio to play on the CControl.
		/// </summary>
		private int audioIndex;
		/// <summary>
		/// The CID that can be sent
		/// </summary>
		private byte[] cid;

		/// <summary>
		/// Creates a new instance of an eventlist item.
		/// </summary>
		/// <param name="eventFlagList">The property of the every event in the list.</param>
		/// <param name="id">The id of the event in the event list.</param>
		/// <param name="timeStampStart">The timestamp from when the calls was started.</param>
		/// <param name="timeStampEnd">The timestamp when the calls was ended.</param>
		/// <param name="smsIndex">The index that the sms has in the sms events database.</param>
		/// <param name="audioIndex">The temporal audio index</param>
		/// <param name="cid">The CID that can be sent</param>
		public EventListItem(EventFlags[] eventFlagList, int id, uint timeStampStart, uint timeStampEnd, int smsIndex, int audioIndex, byte[] cid)
		{
			// Array arguments are stored as references and are not copied, so later changes by the
			// caller show up in this item.
			this.eventFlagList = eventFlagList;
			this.id = id;
			this.timeStampStart = timeStampStart;
			this.timeStampEnd = timeStampEnd;
			this.smsIndex = smsIndex;
			this.audioIndex = audioIndex;
			this.cid = cid;
		}

		/// <summary>
		/// Converts an array to an item. If the parsing fails, null will be returned.
		/// </summary>
		/// <param name="array">The array to use for parsing.</param>
		/// <returns>An eventListItem or null</returns>
		public static EventListItem FromArray(byte[] array)
		{
			EventListItem eventListItem = null;
			// Any other length, including an empty array, gives null instead of throwing; a null
			// array throws when its Length is read.
			if (array.Length == Length)
			{
				int index = 0;
				// The record starts with exactly 12 flag words of two bytes each, taking bytes 0
				// to 23.
				EventFlags[] eventFlagList = new EventFlags[12];
				for (int i = 0; i < eventFlagList.Length; i++)
				{
					// Low byte first: bytes 0x21, 0x00 give 0x0021, which is NeedToHandle | Ready.
					// The cast accepts combined bits and values no named flag matches.
					eventFlagList[i] = (EventFlags)(array[index + 1] << 8 | array[index]);
					index += 2;
				}
				// Little-endian 32-bit value: bytes 0x01, 0x02, 0x03, 0x04 give 0x04030201.
				uint timeStampStart = (uint)(array[index + 3] << 24 | array[index + 2] << 16 | array[index + 1] << 8 | array[index]);
				index += 4;
				uint timeStampEnd = (uint)(array[index + 3] << 24 | array[index + 2] << 16 | array[index + 1] << 8 | array[index]);
				index += 4;
				// Each 16-bit field read here is always in the range 0 to 65535.
				int id = (array[index + 1] << 8 | array[index]);
				index += 2;
				int smsIndex = (array[index + 1] << 8 | array[index]);
				index += 2;
				int audioIndex = (array[index + 1] << 8 | array[index]);
				index += 2;
				// 24 + 4 + 4 + 2 + 2 + 2 = 38 bytes come before these 15 CID bytes, so reading
				// ends at byte 53 and the last of the 54 bytes is not read.
				byte[] cid = new byte[15];
				for (int i = 0; i < cid.Length; i++)
				{
					cid[i] = array[index + i];
				}
				eventListItem = new EventListItem(eventFlagList, id, timeStampStart, timeStampEnd, smsIndex, audioIndex, cid);
			}
			return eventListItem;
		}

		/// <summary>
		/// Converts this item to an array.
		/// </summary>
		/// <returns>The item as array.</returns>
		public byte[] ToArray()
		{
			// A new array starts zeroed, so any byte not written below stays 0.
			byte[] array = new byte[Length];
			int index = 0;
			// Writes as many flag words as the list holds, while FromArray always reads back
			// exactly 12.
			for (int i = 0; i < eventFlagList.Length; i++)
			{
				array[index] = (byte)((int)eventFlagList[i] & 0xFF);
				array[index + 1] = (byte)(((int)eventFlagList[i] >> 8) & 0xFF);
				index += 2;
			}
			array[index] = (byte)((timeStampStart) & 0xFF);
			array[index + 1] = (byte)((timeStampStart >> 8) & 0xFF);
			array[index + 2] = (byte)((timeStampStart >> 16) & 0xFF);
			array[index + 3] = (byte)((timeStampStart >> 24) & 0xFF);
			index += 4;
			array[index] = (byte)((timeStampEnd) & 0xFF);
			array[index + 1] = (byte)((timeStampEnd >> 8) & 0xFF);
			array[index + 2] = (byte)((timeStampEnd >> 16) & 0xFF);
			array[index + 3] = (byte)((timeStampEnd >> 24) & 0xFF);
			index += 4;
			// Only the low 16 bits of id, smsIndex and audioIndex are kept. For example, 70000 is
			// written as 4464.
			array[index] = (byte)(id & 0xFF);
			array[index + 1] = (byte)((id >> 8) & 0xFF);
			index += 2;
			array[index] = (byte)(smsIndex & 0xFF);
			array[index + 1] = (byte)((smsIndex >> 8) & 0xFF);
			index += 2;
			array[index] = (byte)(audioIndex & 0xFF);
			array[index + 1] = (byte)((audioIndex >> 8) & 0xFF);
			index += 2;
			// The CID is copied as it is. A CID shorter than the remaining space leaves the rest
			// of the array zero.
			Array.Copy(cid, 0, array, index, cid.Length);
			return array;
		}

		/// <summary>
		/// The property of the every event in the list.
		/// </summary>
		public EventFlags[] EventFlagList
		{
			get { return this.eventFlagList; }
			set { this.eventFlagList = value; }
		}

		/// <summary>
		/// The id of the event in the event list.
		/// </summary>
		public int Id
		{
			get { return this.id; }
			set { this.id = value; }
		}

		/// <summary>
		/// The timestamp when the calls was started.
		/// </summary>
		public uint TimeStampStart
		{
			get { return this.timeStampStart; }
			set { this.timeStampStart = value; }
		}

		/// <summary>
		/// The timestamp when the calls was ended.
		/// </summary>
		public uint TimeStampEnd
		{
			get { return this.timeStampEnd; }
			set { this.timeStampEnd = value; }
		}

		/// <summary>
		/// The index that the sms has in the sms events database.
		/// </summary>
		public int SmsIndex
		{
			get { return this.smsIndex; }
			set { this.smsIndex = value; }
		}

		/// <summary>
		/// The CID that can be sent.
		/// </summary>
		public byte[] Cid
		{
			get { return this.cid; }
			set { this.cid = value; }
		}
	}
}
