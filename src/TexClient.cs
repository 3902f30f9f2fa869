/*
 * Runs a framed, encrypted packet link over an AsyncTcpClient. When TCP connects,
 * client_ConnectedEvent starts WorkerProcess on a BeginInvoke thread. It sends a greeting, then in
 * rounds of about 100 ms it keeps the link alive with type 5 packets, forwards bytes queued by
 * SendData, reassembles incoming data for ReadDataEvent and answers type 3 requests. Incoming
 * bytes land in recvQueue through client_ReadEvent, and GetPacket takes whole 18-byte frames from
 * its head under the queue's lock. Each packet is 16 bytes from PreparePacket, encrypted with a
 * key from PrepareKey and framed between '{' and '}'.
 */
using System;
using System.Diagnostics;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Threading;

namespace Remoter
{
    public class TexClient : IDisposable
    {
        /// <summary>
        /// Status command codes that WorkerProcess writes into byte 10 of a type 5 packet.
        /// </summary>
        private const int GPRS_STATUS_COMMAND_NONE = 16;
        private const int GPRS_STATUS_COMMAND_RESET = 14;
        private const int GPRS_STATUS_COMMAND_ACCID = 31;

        private AsyncTcpClient client;
        /// <summary>
        /// True while WorkerProcess runs; Connect, Disconnect and SendData decide by it, and
        /// client_DisconnectedEvent clears it.
        /// </summary>
        private bool isConnected = false;
        /// <summary>
        /// Set by Disconnect; WorkerProcess checks it at the start of each round and then leaves
        /// its loop.
        /// </summary>
        private bool isExit = false;
        private Random random = new Random();
        /// <summary>
        /// Starts at a random value and goes up by one for each prepared packet, wrapping from 255
        /// to 0.
        /// </summary>
        private byte packageCounter;
        private int srcGroupID;
        private int dstGroupID;
        private int remoterID;
        private int serverID;
        private int deviceID;
        /// <summary>
        /// Shared by EncodePacket, GetPacket and client_ReadEvent for all encryption and
        /// decryption.
        /// </summary>
        private Aes aes = new Aes();

        private readonly byte[] defaultKey = { 
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 
        };

        /// <summary>
        /// Filled by client_ReadEvent on the socket's side and drained by GetPacket on the worker
        /// thread; both lock its SyncRoot.
        /// </summary>
        private Queue<byte> recvQueue = new Queue<byte>();
        /// <summary>
        /// Types GetPacket will hand back; decoded frames of any other type are removed and lost.
        /// </summary>
        private readonly byte[] readPacketTypes = { 3, 21, 46, 62, 110, 126 };
        /// <summary>
        /// Filled by SendData and drained by CheckDataPacket, both under its SyncRoot.
        /// </summary>
        private Queue<byte> sendDataQueue = new Queue<byte>();

        public event AsyncTcpClient.ConnectedEventHandler ConnectedEvent;
        public event AsyncTcpClient.DisconnectedEventHandler DisconnectedEvent;
        public event AsyncTcpClient.ReadEventHandler ReadDataEvent;
        public event ServerConnectedEventHandler ServerConnectedEvent;
        public delegate void ServerConnectedEventHandler();

        /// <summary>
        /// Only stores the IDs and wires the socket handlers; nothing is sent until Connect opens
        /// the link.
        /// </summary>
        public TexClient(IPEndPoint endPoint, int srcGroupID, int dstGroupID, int remoterID, int serverID, int deviceID)
        {
            this.srcGroupID = srcGroupID;
            this.dstGroupID = dstGroupID;
            this.remoterID = remoterID;
            this.serverID = serverID;
            this.deviceID = deviceID;
            this.packageCounter = RandomByte();
            client = new AsyncTcpClient(endPoint);
            client.ConnectedEvent += new AsyncTcpClient.ConnectedEventHandler(client_ConnectedEvent);
            client.DisconnectedEvent += new AsyncTcpClient.DisconnectedEventHandler(client_DisconnectedEvent);
            client.ReadEvent += new AsyncTcpClient.ReadEventHandler(client_ReadEvent);
        }

        /// <summary>
        /// random.Next() gives a nonnegative int, and the cast keeps its low 8 bits.
        /// </summary>
        private byte RandomByte()
        {
            return (byte)random.Next();
        }

        /// <summary>
        /// With isDefaultKey the result is a plain copy of defaultKey; otherwise the three packed
        /// source-address bytes are written at both ends of it.
        /// </summary>
        private byte[] PrepareKey(bool isDefaultKey)
        {
            byte[] key = new byte[16];
            Array.Copy(defaultKey, key, key.Length);

            if (!isDefaultKey)
            {
                // These are the same three bytes PreparePacket puts at 3 to 5, so both ends derive
                // the key from the sender's group and remoter ID.
                key[13] = key[0] = (byte)((this.srcGroupID >> 4) & 0xFF);
                key[14] = key[1] = (byte)((this.srcGroupID << 4) | (this.remoterID >> 8));
                key[15] = key[2] = (byte)(this.remoterID & 0xFF);
            }

            return key;
        }

        /// <summary>
        /// Builds a 16-byte packet: '[', type, counter, 3 source address bytes, 3 destination
        /// address bytes, 0x03, 5 random bytes and ']'. The destination ID is the server's or the
        /// device's. Each address packs a group and an ID: srcGroupID 0x123 and remoterID 0x456
        /// give 0x12, 0x34 and 0x56, since the byte cast keeps only the low 8 bits.
        /// </summary>
        private byte[] PreparePacket(int packetType, bool isServer)
        {
            int id = isServer ? this.serverID : this.deviceID;

            byte[] packet = new byte[16];

            packet[0] = (byte)'[';
            packet[1] = (byte)packetType;
            packet[2] = this.packageCounter++;
            packet[3] = (byte)((this.srcGroupID >> 4) & 0xFF);
            packet[4] = (byte)((this.srcGroupID << 4) | (this.remoterID >> 8));
            packet[5] = (byte)(this.remoterID & 0xFF);
            packet[6] = (byte)((this.dstGroupID >> 4) & 0xFF);
            packet[7] = (byte)((this.dstGroupID << 4) | (id >> 8));
            packet[8] = (byte)(id & 0xFF);
            packet[9] = (byte)'\x03';

            // Callers overwrite the bytes their packet uses; the rest stay random.
            for (int i = 10; i < 15; ++i)
            {
                packet[i] = this.RandomByte();
            }

            packet[15] = (byte)']';

            return packet;
        }

        /// <summary>
        /// Encrypts a copy, so the caller's packet is left as it was and can be reused, then frames
        /// the 16 encrypted bytes into an 18-byte block.
        /// </summary>
        private byte[] EncodePacket(byte[] packet, bool isDefaultKey)
        {
            byte[] encoded = new byte[16];
            Array.Copy(packet, encoded, encoded.Length);
            byte[] key = PrepareKey(isDefaultKey);
            aes.Encode(encoded, key);
            byte[] block = new byte[18];
            Array.Copy(encoded, 0, block, 1, encoded.Length);
            block[0] = (byte)'{';
            block[17] = (byte)'}';

            return block;
        }

        private bool SendPacket(byte[] packet, bool isDefaultKey)
        {
            return client.Send(EncodePacket(packet, isDefaultKey));
        }

        /// <summary>
        /// Looks only at the frame at the head of recvQueue and returns its decrypted packet when
        /// it has the wanted type, else null. Fewer than 18 queued bytes return null and remove
        /// nothing.
        /// </summary>
        private byte[] GetPacket(int packetType)
        {
            byte[] packet = null;

            lock (((ICollection)recvQueue).SyncRoot)
            {
                do
                {
                    if (recvQueue.Count < 18)
                    {
                        break;
                    }

                    // The whole queue is copied, but only its first 18 bytes are looked at.
                    byte[] array = new byte[recvQueue.Count];
                    recvQueue.CopyTo(array, 0);

                    if ((array[0] != '{') || (array[17] != '}'))
                    {
                        // A stray byte: dropped, so the next frame can come to the head.
                        recvQueue.Dequeue();
                        break;
                    }

                    byte[] data = new byte[16];
                    Array.Copy(array, 1, data, 0, data.Length);
                    // Incoming frames are always decrypted with the derived key, never with
                    // defaultKey.
                    byte[] decodingKey = PrepareKey(false);
                    aes.CalcDecodeKey(decodingKey);
                    aes.Decode(data, decodingKey);

                    // A frame that is no packet, or a packet of a type never read here, is dropped.
                    bool isRead = (data[0] == '[') && (data[15] == ']') && (Array.IndexOf(readPacketTypes, data[1]) >= 0);

                    // A readable packet of another type stays at the head and holds back every
                    // later frame until a call asks for its type.
                    if (isRead && (data[1] != packetType))
                    {
                        break;
                    }

                    if (isRead)
                    {
                        packet = data;
                    }

                    // A matched packet and a dropped frame both leave the queue as one whole
                    // 18-byte frame.
                    for (int i = 0; i < 18; ++i)
                    {
                        recvQueue.Dequeue();
                    }
                } while (false);
            }

            return packet;
        }

        /// <summary>
        /// Answers a type 3 packet: its bytes 9 to 14 are copied in reverse order into bytes 14 to
        /// 9 of a type 19 packet to the server. Returns true only when that answer was sent.
        /// </summary>
        private bool CheckAuthRequest()
        {
            bool isOk = false;
            byte[] packet = GetPacket(3);

            if (packet != null)
            {
                byte[] text = new byte[6];

                for (int i = 0; i < 6; ++i)
                {
                    text[i] = packet[9 + i];
                }

                packet = PreparePacket(19, true);

                for (int i = 0; i < 6; ++i)
                {
                    // Example: received bytes 9 to 14 as A B C D E F come back at 9 to 14 as F E D
                    // C B A; byte 9 loses its 0x03.
                    packet[14 - i] = text[i];
                }

                isOk = SendPacket(packet, false);
            }

            return isOk;
        }

        /// <summary>
        /// First sends all queued bytes, then reads at most one incoming message. Returns false
        /// only when a send fails, and WorkerProcess then ends the link.
        /// </summary>
        private bool CheckDataPacket()
        {
            bool isOk = true;

            // Starting packet
            lock (((ICollection)sendDataQueue).SyncRoot)
            {
                while (sendDataQueue.Count > 0)
                {
                    // Data goes in chunks of at most 250 bytes. The first packet of a chunk holds
                    // the chunk length at byte 10, 1 at byte 11 and up to 3 data bytes at 12 to
                    // 14, zero-filled; it is type 110 when more follow and type 46 otherwise.
                    int length1 = Math.Min(sendDataQueue.Count, 250);
                    byte[] packet = PreparePacket(length1 > 3 ? 110 : 46, false);
                    packet[10] = (byte)length1;
                    packet[11] = 1;

                    for (int i = 0; i < 3; ++i)
                    {
                        byte value = 0;

                        if (length1 > 0)
                        {
                            value = sendDataQueue.Dequeue();
                            --length1;
                        }

                        packet[i + 12] = value;
                    }

                    if (!SendPacket(packet, false))
                    {
                        isOk = false;
                    }

                    while (length1 != 0 & isOk)
                    {
                        // Follow-up packets reuse the first packet's buffer, so the address bytes
                        // stay. Type 126 means more follow and type 62 marks the last one.
                        packet[1] = (byte)(length1 > 13 ? 126 : 62);

                        // Bytes 2 to 14, the counter byte included, carry 13 data bytes,
                        // zero-filled after the end. Example: 20 bytes go out as 3 + 13 + 4.
                        for (int i = 0; i < 13; ++i)
                        {
                            byte value = 0;

                            if (length1 > 0)
                            {
                                value = sendDataQueue.Dequeue();
                                --length1;
                            }

                            packet[i + 2] = value;
                        }

                        if (!SendPacket(packet, false))
                        {
                            isOk = false;
                            break;
                        }
                    }
                }
            }

            // Wait packet
            if (isOk)
            {
                // Since GetPacket looks only at the queue head, whichever first packet sits there
                // is taken, trying 110 first and then 46.
                byte[] packet = GetPacket(110);

                if (packet == null)
                {
                    packet = GetPacket(46);
                }

                // A following packet whose first packet has already timed out is dropped.
                if (packet == null && GetPacket(126) == null)
                {
                    GetPacket(62);
                }

                if (packet != null)
                {
                    // Byte 10 gives the full length: for 20, three bytes come from this packet and
                    // the rest from follow-ups of up to 13 each, so 3 + 13 + 4.
                    int count = packet[10];
                    List<byte> buffer = new List<byte>();
                    int count2 = Math.Min(count, 3);
                    for (int i = 0; i < count2; ++i)
                    {
                        buffer.Add(packet[i + 12]);
                    }
                    count -= count2;

                    if (count != 0)
                    {
                        DateTime moment = DateTime.Now;

                        // Follow-ups are polled every 10 ms for at most one second in all; a
                        // follow-up of a type 46 packet is never needed, since count is already 0.
                        while (((DateTime.Now - moment).TotalMilliseconds < 1000) && (count != 0))
                        {
                            packet = GetPacket(126);

                            if (packet == null)
                            {
                                packet = GetPacket(62);
                            }

                            if (packet == null)
                            {
                                Thread.Sleep(10);
                                continue;
                            }

                            int count3 = Math.Min(count, 13);
                            for (int i = 0; i < count3; ++i)
                            {
                                buffer.Add(packet[i + 2]);
                            }
                            count -= count3;
                        }
                    }

                    // Only a complete message is raised, on a BeginInvoke thread; one cut short by
                    // the timeout is discarded.
                    if (ReadDataEvent != null && buffer.Count != 0 && count == 0)
                    {
                        ((AsyncTcpClient.MethodInvokerBA1)delegate(byte[] data)
                        {
                            ReadDataEvent(data);
                        }).BeginInvoke(buffer.ToArray(), null, null);
                    }
                }
            }

            return isOk;
        }

        /// <summary>
        /// Sets isConnected, sends a type 0 greeting to the server under the default key, then
        /// loops until the socket drops, Disconnect is called or a send or the echo wait fails.
        /// </summary>
        private void WorkerProcess()
        {
            DateTime startTime = DateTime.Now;
            double timeout = 120000;
            bool isDefaultKey = true;
            int authId = 0;
            isConnected = true;

            byte[] packet = PreparePacket(0, true);
            packet[10] = 0;
            Debug.WriteLine("********** Send: TEST ACK");
            if (SendPacket(packet, true))
            {
                bool hasEcho = false;
                double echo = 0;

                while (client.IsConnected && !isExit)
                {
                    DateTime moment = DateTime.Now;
                    double passed = (moment - startTime).TotalMilliseconds;
                    // echo adds the time since the last send once per round, so with 100 ms rounds
                    // it passes 65536 after about 36 rounds (100 × 36 × 37 / 2 = 66600), some 3.6
                    // s without a type 21 reply.
                    echo += passed;

                    // The first round always sends; later rounds send once 120 s have passed since
                    // the last send or reply.
                    if ((passed >= timeout) | isDefaultKey)
                    {
                        // isDefaultKey stands in the isServer place here, so the first type 5
                        // packet goes to the server ID and later ones to the device ID.
                        packet = PreparePacket(5, isDefaultKey);

                        if (isDefaultKey)
                        {
                            isDefaultKey = false;

                            if (authId != 0)
                            {
                                packet[10] = GPRS_STATUS_COMMAND_ACCID;
                                packet[11] = (byte)(authId >> 8);
                                packet[12] = (byte)(authId & 0xFF);
                            }
                            else
                            {
                                packet[10] = GPRS_STATUS_COMMAND_NONE;
                            }
                        }
                        else
                        {
                            packet[10] = GPRS_STATUS_COMMAND_NONE;
                        }

                        Debug.WriteLine("********** Send: TEST ACK");
                        // Even the first type 5 packet uses the derived key; only the greeting
                        // uses defaultKey.
                        if (!SendPacket(packet, false))
                        {
                            break;
                        }

                        hasEcho = true;
                        echo = 0;
                        // Counted from this send, so the echo wait sums no negative times.
                        startTime = moment;
                    }

                    if (hasEcho)
                    {
                        // echo timeout
                        if (echo > 65536)
                        {
                            break;
                        }

                        if (GetPacket(21) != null)
                        {
                            Debug.WriteLine("********** Recv: TEST ACK OK");
                            hasEcho = false;
                            // A reply moves the 120 s timer to this round, so the next keep-alive
                            // is counted from the reply.
                            if (startTime < moment)
                            {
                                startTime = moment;
                            }
                        }
                    }
                    else if (GetPacket(21) != null)
                    {
                        Debug.WriteLine("********** Unexpected TEST ACK!");
                    }

                    if (!CheckDataPacket())
                    {
                        break;
                    }

                    // ServerConnectedEvent runs on the worker thread, so a slow handler delays the
                    // whole loop.
                    if (CheckAuthRequest())
                    {
                        if (ServerConnectedEvent != null)
                        {
                            ServerConnectedEvent();
                        }
                    }

                    Thread.Sleep(100);
                }
            }

            // Cleared on every way out of the loop, including when the greeting fails to send.
            isConnected = false;
        }

        /// <summary>
        /// Runs the link on a BeginInvoke thread; when WorkerProcess returns, that thread closes
        /// the socket.
        /// </summary>
        private void client_ConnectedEvent(bool isConnected)
        {
            // The link runs whether or not anybody listens for the connection.
            if (ConnectedEvent != null || isConnected)
            {
                ((AsyncTcpClient.MethodInvokerB1)delegate(bool isConn)
                {
                    if (ConnectedEvent != null)
                    {
                        ConnectedEvent(isConn);
                    }

                    if (isConn)
                    {
                        WorkerProcess();
                        client.Disconnect();
                    }
                }).BeginInvoke(isConnected, null, null);
            }
        }

        /// <summary>
        /// The flag is cleared at once; listeners hear of it later on a BeginInvoke thread.
        /// </summary>
        private void client_DisconnectedEvent()
        {
            // The link is down before anybody hears of it.
            isConnected = false;
            if (DisconnectedEvent != null)
            {
                ((AsyncTcpClient.MethodInvoker)delegate
                {
                    // Checked again, since the handler can be removed before this thread runs.
                    if (DisconnectedEvent != null)
                    {
                        DisconnectedEvent();
                    }
                }).BeginInvoke(null, null);
            }
        }

        /// <summary>
        /// Appends every received byte to recvQueue under its lock; frame splitting is left to
        /// GetPacket.
        /// </summary>
        private void client_ReadEvent(byte[] data)
        {
            lock (((ICollection)recvQueue).SyncRoot)
            {
                Debug.Write(String.Format("ReadEvent: [{0}] ", DateTime.Now));
                foreach (byte b in data)
                {
                    recvQueue.Enqueue(b);
                    Debug.Write(String.Format("{0:X2} ", b));
                }
                Debug.WriteLine("");

                // Frames found in this chunk are decrypted only to log them; the scan starts at
                // the chunk's first byte and stops at the first place that isn't a frame.
                int ix = 0;
                while ((data.Length - ix) >= (16 + 2))
                {
                    if ((data[ix] == '{') && (data[ix + 17] == '}'))
                    {
                        byte[] array = new byte[16];
                        Array.Copy(data, ix + 1, array, 0, array.Length);
                        byte[] decodingKey = PrepareKey(false);
                        aes.CalcDecodeKey(decodingKey);
                        aes.Decode(array, decodingKey);

                        if ((array[0] == '[') && (array[15] == ']'))
                        {
                            Debug.Write(String.Format("ReadEvent (Decoded): [{0}] ", DateTime.Now));
                            foreach (byte b in array)
                            {
                                Debug.Write(String.Format("{0:X2} ", b));
                            }
                            Debug.WriteLine("");
                        }

                        ix += 18;
                    }
                    else
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing while a link is up; otherwise clears isExit before asking the socket to
        /// connect.
        /// </summary>
        public void Connect()
        {
            if (!isConnected)
            {
                isExit = false;
                client.Connect();
            }
        }

        /// <summary>
        /// Only asks WorkerProcess to stop; the socket closes when that thread returns.
        /// </summary>
        public void Disconnect()
        {
            if (isConnected)
            {
                isExit = true;
            }
        }

        /// <summary>
        /// Bytes are queued only while connected and go out in the worker's next round; the result
        /// says whether they were queued.
        /// </summary>
        public bool SendData(byte[] data)
        {
            if (isConnected)
            {
                lock (((ICollection)sendDataQueue).SyncRoot)
                {
                    foreach (byte value in data)
                    {
                        sendDataQueue.Enqueue(value);
                    }
                }
            }

            return isConnected;
        }

        /// <summary>
        /// Queues a fixed 16-byte block through SendData, so it is lost when no link is up.
        /// </summary>
        public void DeviceAuthentication()
        {
            byte[] auth = { 
                0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 
                0x00, 0x00, 0x00, 0x00, 0x00, 0x00
            };

            SendData(auth);
        }

        /// <summary>
        /// Does not wait for the worker; it only asks it to stop.
        /// </summary>
        public void Dispose()
        {
            Disconnect();
        }

        public bool IsConnected
        {
            get { return isConnected; }
            // Setting it changes what Connect, Disconnect and SendData decide, but starts or stops
            // nothing.
            set { isConnected = value; }
        }
    }
}
