// STAND-IN for the relay server that links the program to a module over the internet. A server that
// commands other machines is not rebuilt here: this is a plain TCP server for tests, on 127.0.0.1 and a
// port the test picks. It answers what TexClient sends: the first packet, under the default key, gives it
// the program's key; a TEST ACK (5) is answered with 21; after the first one it asks for authentication
// (3) and takes the program's answer (19). With no module behind it, it sends every data message it put
// back together (packets 46/110, then 62/126) back to the program in the same packet form, as a loopback
// module would. It uses the program's own Aes.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Remoter;

namespace RelayServer
{
    public class RelayServer : IDisposable
    {
        private TcpListener listener;
        private List<TcpClient> clients = new List<TcpClient>();
        private Aes aes = new Aes();

        public RelayServer(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Thread thread = new Thread(AcceptProcess);
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// True once a program has answered the authentication request correctly.
        /// </summary>
        public bool IsAuthenticated { get; private set; }

        /// <summary>
        /// Drops every connection and stops listening.
        /// </summary>
        public void Dispose()
        {
            listener.Stop();
            lock (clients)
            {
                foreach (TcpClient client in clients)
                {
                    client.Close();
                }
            }
        }

        private void AcceptProcess()
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    lock (clients)
                    {
                        clients.Add(client);
                    }
                    Thread thread = new Thread(delegate () { ClientProcess(client); });
                    thread.IsBackground = true;
                    thread.Start();
                }
            }
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        /// <summary>
        /// One connection: 18-byte frames '{' + 16 encrypted bytes + '}'.
        /// </summary>
        private void ClientProcess(TcpClient client)
        {
            byte[] key = null;
            byte[] challenge = null;
            byte packetCounter = 0;
            List<byte> message = new List<byte>();
            int messageLength = 0;
            List<byte> input = new List<byte>();
            byte[] buffer = new byte[1024];
            try
            {
                NetworkStream stream = client.GetStream();
                int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    for (int i = 0; i < read; i++)
                    {
                        input.Add(buffer[i]);
                    }
                    List<byte> output = new List<byte>();
                    while (input.Count >= 18)
                    {
                        byte[] packet = input.GetRange(1, 16).ToArray();
                        input.RemoveRange(0, 18);
                        byte[] decodeKey = key == null ? new byte[16] : (byte[])key.Clone();
                        aes.CalcDecodeKey(decodeKey);
                        aes.Decode(packet, decodeKey);
                        if (packet[0] != '[' || packet[15] != ']')
                        {
                            continue;
                        }
                        if (key == null)
                        {
                            // The program's key holds its group and id, as its packets address it.
                            key = new byte[16];
                            key[13] = key[0] = packet[3];
                            key[14] = key[1] = packet[4];
                            key[15] = key[2] = packet[5];
                            continue;
                        }
                        bool isData = false;
                        switch (packet[1])
                        {
                            case 5:
                                output.AddRange(Frame(Reply(packet, 21, packetCounter++), key));
                                if (challenge == null)
                                {
                                    challenge = new byte[6];
                                    new Random().NextBytes(challenge);
                                    byte[] request = Reply(packet, 3, packetCounter++);
                                    Array.Copy(challenge, 0, request, 9, 6);
                                    output.AddRange(Frame(request, key));
                                }
                                break;
                            case 19:
                                bool isAnswered = challenge != null;
                                for (int k = 0; k < 6 && isAnswered; k++)
                                {
                                    isAnswered = packet[14 - k] == challenge[k];
                                }
                                IsAuthenticated |= isAnswered;
                                break;
                            case 46:
                            case 110:
                                isData = true;
                                message.Clear();
                                messageLength = packet[10];
                                for (int k = 0; k < Math.Min(messageLength, 3); k++)
                                {
                                    message.Add(packet[12 + k]);
                                }
                                break;
                            case 62:
                            case 126:
                                isData = true;
                                for (int k = 0; k < 13 && message.Count < messageLength; k++)
                                {
                                    message.Add(packet[2 + k]);
                                }
                                break;
                        }
                        if (isData && message.Count == messageLength && messageLength > 0)
                        {
                            output.AddRange(DataFrames(packet, message, ref packetCounter, key));
                            messageLength = 0;
                        }
                    }
                    if (output.Count > 0)
                    {
                        stream.Write(output.ToArray(), 0, output.Count);
                    }
                }
            }
            catch (Exception)
            {
            }
            client.Close();
        }

        /// <summary>
        /// A packet back to the sender: its address fields swapped, the rest random.
        /// </summary>
        private static byte[] Reply(byte[] received, int packetType, byte counter)
        {
            byte[] packet = new byte[16];
            new Random().NextBytes(packet);
            packet[0] = (byte)'[';
            packet[1] = (byte)packetType;
            packet[2] = counter;
            Array.Copy(received, 6, packet, 3, 3);
            Array.Copy(received, 3, packet, 6, 3);
            packet[9] = 3;
            packet[15] = (byte)']';
            return packet;
        }

        /// <summary>
        /// The message in TexClient's data form: a first packet with the length and three bytes,
        /// then packets of thirteen.
        /// </summary>
        private List<byte> DataFrames(byte[] received, List<byte> message, ref byte counter, byte[] key)
        {
            List<byte> frames = new List<byte>();
            byte[] packet = Reply(received, message.Count > 3 ? 110 : 46, counter++);
            packet[10] = (byte)message.Count;
            packet[11] = 1;
            for (int k = 0; k < 3; k++)
            {
                packet[12 + k] = k < message.Count ? message[k] : (byte)0;
            }
            frames.AddRange(Frame(packet, key));
            for (int start = 3; start < message.Count; start += 13)
            {
                packet[1] = (byte)(message.Count - start > 13 ? 126 : 62);
                for (int k = 0; k < 13; k++)
                {
                    packet[2 + k] = start + k < message.Count ? message[start + k] : (byte)0;
                }
                frames.AddRange(Frame(packet, key));
            }
            return frames;
        }

        private byte[] Frame(byte[] packet, byte[] key)
        {
            byte[] block = (byte[])packet.Clone();
            aes.Encode(block, (byte[])key.Clone());
            byte[] frame = new byte[18];
            frame[0] = (byte)'{';
            Array.Copy(block, 0, frame, 1, 16);
            frame[17] = (byte)'}';
            return frame;
        }
    }
}
