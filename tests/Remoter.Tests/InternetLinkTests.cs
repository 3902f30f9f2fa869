using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace Remoter.Tests
{
    /// <summary>
    /// The internet link: the program's AES and TexClient through the relay-server stand-in.
    /// </summary>
    public class InternetLinkTests
    {
        private static byte[] Hex(string text)
        {
            // Two hex digits make each byte; an odd trailing digit is dropped.
            return Enumerable.Range(0, text.Length / 2).Select(i => Convert.ToByte(text.Substring(i * 2, 2), 16)).ToArray();
        }

        [Fact]
        public void AesMatchesTheStandardsExampleBothWays()
        {
            Aes aes = new Aes();
            byte[] block = Hex("00112233445566778899aabbccddeeff");

            // Encode works in place, so block now holds the ciphertext.
            aes.Encode(block, Hex("000102030405060708090a0b0c0d0e0f"));
            Assert.Equal(Hex("69c4e0d86a7b0430d8cdb78070b4c55a"), block);

            byte[] key = Hex("000102030405060708090a0b0c0d0e0f");
            // CalcDecodeKey rewrites the key array in place, and Decode is given the rewritten
            // array, as RelayServer also does.
            aes.CalcDecodeKey(key);
            Assert.Equal(Hex("13111d7fe3944a17f307a78b4d2b30c5"), key);
            aes.Decode(block, key);
            Assert.Equal(Hex("00112233445566778899aabbccddeeff"), block);
        }

        /// <summary>
        /// A frame as the relay server sends it. The clients below have group and id 0, so their
        /// key is all zeros.
        /// </summary>
        private static byte[] Frame(int packetType)
        {
            // The fixed bytes match what RelayServer.Reply sets, but the other bytes stay zero
            // here instead of random. The 16 bytes are then wrapped in '{' and '}' to make the
            // 18-byte frame the client reads.
            byte[] packet = new byte[16];
            packet[0] = (byte)'[';
            packet[1] = (byte)packetType;
            packet[9] = 3;
            packet[15] = (byte)']';
            new Aes().Encode(packet, new byte[16]);
            return new byte[] { (byte)'{' }.Concat(packet).Concat(new byte[] { (byte)'}' }).ToArray();
        }

        [Fact]
        public void ThePeerClosingTheConnectionEndsIt()
        {
            TcpListener server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            AsyncTcpClient client = new AsyncTcpClient((IPEndPoint)server.LocalEndpoint);
            ManualResetEvent disconnected = new ManualResetEvent(false);
            client.DisconnectedEvent += delegate { disconnected.Set(); };
            try
            {
                client.Connect();
                // The listener accepts and closes at once, and the client must notice the peer's
                // close on its own within 5 seconds.
                server.AcceptTcpClient().Close();
                Assert.True(disconnected.WaitOne(5000));
                Assert.False(client.IsConnected);
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void WithNoConnectedSubscriberTheLinkStartsAndEndsWhenItsTestAckGetsNoEcho()
        {
            TcpListener server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            TexClient client = new TexClient((IPEndPoint)server.LocalEndpoint, 0, 0x123, 0, 0, 0x456);
            ManualResetEvent disconnected = new ManualResetEvent(false);
            client.DisconnectedEvent += delegate { disconnected.Set(); };
            try
            {
                client.Connect();
                using (TcpClient module = server.AcceptTcpClient())
                {
                    NetworkStream stream = module.GetStream();
                    stream.ReadTimeout = 5000;
                    // The first byte proves the client sent a frame; the listener then never
                    // answers, and the client must end the link by itself within 20 seconds.
                    Assert.Equal((byte)'{', (byte)stream.ReadByte());
                    Assert.True(disconnected.WaitOne(20000));
                    Assert.False(client.IsConnected);
                }
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void AStrayByteAndAnUnknownPacketDoNotHoldUpTheAuthenticationRequest()
        {
            TcpListener server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            TexClient client = new TexClient((IPEndPoint)server.LocalEndpoint, 0, 0x123, 0, 0, 0x456);
            ManualResetEvent serverConnected = new ManualResetEvent(false);
            client.ServerConnectedEvent += delegate { serverConnected.Set(); };
            try
            {
                client.Connect();
                using (TcpClient module = server.AcceptTcpClient())
                {
                    // The leading 0x00 shifts the stream by one byte, and type 99 is unknown. The
                    // client must still find the type 3 frame after them and raise
                    // ServerConnectedEvent.
                    byte[] sent = new byte[] { 0x00 }.Concat(Frame(99)).Concat(Frame(3)).ToArray();
                    module.GetStream().Write(sent, 0, sent.Length);
                    Assert.True(serverConnected.WaitOne(5000));
                }
            }
            finally
            {
                client.Disconnect();
                server.Stop();
            }
        }

        [Fact]
        public void DataGoesThroughTheRelayServerAndComesBackUntilTheServerDrops()
        {
            // Binding to port 0 gets a free port from the system; it is released so the relay
            // server can listen on it.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            RelayServer.RelayServer server = new RelayServer.RelayServer(port);
            TexClient client = new TexClient(new IPEndPoint(IPAddress.Loopback, port), 0x0AB, 0x123, 0x0CD, 0, 0x456);
            ManualResetEvent connected = new ManualResetEvent(false);
            ManualResetEvent serverConnected = new ManualResetEvent(false);
            ManualResetEvent disconnected = new ManualResetEvent(false);
            List<byte> received = new List<byte>();
            client.ConnectedEvent += delegate (bool isConnected) { if (isConnected) connected.Set(); };
            client.ServerConnectedEvent += delegate { serverConnected.Set(); };
            client.DisconnectedEvent += delegate { disconnected.Set(); };
            client.ReadDataEvent += delegate (byte[] data) { lock (received) received.AddRange(data); };
            try
            {
                client.Connect();
                Assert.True(connected.WaitOne(5000));
                Assert.True(serverConnected.WaitOne(5000));
                // The relay sets IsAuthenticated only after the client's type 19 answer matches
                // its challenge, which comes after ServerConnectedEvent, so the test polls for up
                // to 5 seconds.
                for (int wait = 0; wait < 50 && !server.IsAuthenticated; wait++)
                {
                    Thread.Sleep(100);
                }
                Assert.True(server.IsAuthenticated);

                // 2 bytes fit in one type 46 packet. The 200 bytes go as a 110 packet with 3 bytes
                // and then ceil(197 / 13) = 16 continuation packets: fifteen of type 126 and a
                // last 62 carrying the final 2 bytes. The length 200 still fits the one-byte
                // length field.
                foreach (byte[] data in new[] { new byte[] { 0x55, 0xAA }, Enumerable.Range(0, 200).Select(i => (byte)(i * 3)).ToArray() })
                {
                    Assert.True(client.SendData(data));
                    // The data may come back across several ReadDataEvent calls, so the test waits
                    // up to 5 seconds for the full count before comparing.
                    for (int wait = 0; wait < 50 && received.Count < data.Length; wait++)
                    {
                        Thread.Sleep(100);
                    }
                    lock (received)
                    {
                        Assert.Equal(data, received.ToArray());
                        // Clearing keeps the second message's comparison free of the first.
                        received.Clear();
                    }
                }
            }
            finally
            {
                server.Dispose();
            }

            // The link ends once the server drops it; a write to the dropped connection fails too.
            for (int tries = 0; tries < 20 && !disconnected.WaitOne(200); tries++)
            {
                // Each try waits up to 200 ms, so the link has about 4 seconds to end.
                client.SendData(new byte[40]);
            }
            // WaitOne(0) only reads whether the event is already set, without waiting.
            Assert.True(disconnected.WaitOne(0));
            Assert.False(client.IsConnected);
        }
    }
}
