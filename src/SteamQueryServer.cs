/*
 * Answers A2S_INFO, A2S_PLAYER and A2S_PING queries on a bound UDP port, with no game server
 * behind it. Init binds the socket and starts a background receive loop that dispatches on the
 * fifth byte of each datagram; Shutdown cancels that loop and closes the socket. Info replies use
 * responsedata when a caller has set it, and a built-in placeholder otherwise. PacketReceived
 * fires for every datagram, while ServerQueryReceived fires only after an info reply has been
 * sent.
 */
using ModuleShared;
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;

namespace steamcmdplugin
{
    public class SteamQueryServer
    {
        /// <summary>
        /// Fixed reply, sent unchanged to every ping.
        /// </summary>
        private static readonly byte[] pingResponse = { 0xFF, 0xFF, 0xFF, 0xFF, 0x6A, 48, 48, 48, 48, 48, 48, 48, 48, 48, 48, 48, 48, 48, 48, 0 };
        private UdpClient client;
        private CancellationTokenSource tokensource;

        private readonly IPAddress binding;
        private readonly int port;

        /// <summary>
        /// While null, ProcessA2S_INFO falls back to its placeholder; setting it changes what later
        /// info queries receive.
        /// </summary>
        public SteamQueryResponse responsedata;

        public event EventHandler<EventArgs> ServerQueryReceived;
        public event EventHandler<EventArgs> PacketReceived;
        public SteamQueryServer(IPAddress binding, int Port, ILogger log)
        {
            this.binding = binding;
            this.port = Port;
        }

        public bool Init()
        {
            try
            {
                client = new UdpClient() { ExclusiveAddressUse = false };
                client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                // A bind failure throws, is caught below, and makes Init return false.
                client.Client.Bind(new IPEndPoint(binding, port));

                tokensource = new CancellationTokenSource();

                // Not awaited: the async void loop runs on its own, and Init returns true as soon
                // as the first receive is pending.
                WaitForPackets(tokensource.Token);

                return true;
            }
            catch
            {
                return false;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Shutdown()
        {
            // Cancelling first matters. When Close makes the pending receive throw, the loop's
            // next check sees the cancellation and exits instead of receiving again.
            tokensource?.Cancel();
            client?.Close();
        }

        private async void WaitForPackets(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    UdpReceiveResult data =  await client.ReceiveAsync();

                    // Raised before any validation, so malformed and unknown packets count too.
                    PacketReceived?.Invoke(this, EventArgs.Empty);

                    if (data.Buffer.Length < 5) continue;
                    using MemoryStream ms = new MemoryStream(data.Buffer);
                    using BinaryReader reader = new BinaryReader(ms);

                    // The four header bytes are skipped without being checked.
                    reader.ReadBytes(4);
                                    
                    switch (reader.ReadByte())
                    {
                        case 0x54:
                            ProcessA2S_INFO(data, reader);
                            break;
                        case 0x69:
                            ProcessA2S_PING(data, reader);
                            break;
                        case 0x55:
                            ProcessA2S_PLAYER(data, reader);
                            break;
                        default: break;
                    }
                }
                catch
                {
                    // Receive and handler errors are swallowed, so one bad packet does not stop
                    // the loop.
                    continue;
                }
            }
        }

        private void ProcessA2S_PLAYER(UdpReceiveResult data, BinaryReader reader)
        {
            // Needs the 5-byte prefix plus a 4-byte challenge value.
            if (data.Buffer.Length < 9) return;

            byte[] playerResponse;

            int rec = reader.ReadInt32();

            // A value of -1 (four 0xFF bytes) asks for a challenge and gets 0x41 with four 0x01
            // bytes. Any other value is accepted without checking and gets 0x44 followed by a zero
            // player count.
            if (rec == -1)
            {
                playerResponse =  new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0x41, 0x01, 0x01, 0x01, 0x01 };
            }
            else
            {
                playerResponse = new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0x44, 0x00 };
            }
            
            client.Send(playerResponse, playerResponse.Length, data.RemoteEndPoint);
        }

        private void ProcessA2S_PING(UdpReceiveResult data, BinaryReader reader)
        {
            client.Send(pingResponse, pingResponse.Length, data.RemoteEndPoint);
        }

        private void ProcessA2S_INFO(UdpReceiveResult data, BinaryReader reader)
        {
            // 25 bytes = 4 header + 1 type + 19 query characters + 1 terminator; shorter packets
            // get no reply.
            if (data.Buffer.Length < 25) return;

            string request = Encoding.UTF8.GetString(reader.ReadBytes(19));

            // Skips the terminator. Any appended challenge bytes are ignored, so this server never
            // issues an info challenge.
            reader.ReadByte();

            if (request != "Source Engine Query")
                return;

            SteamQueryResponse response = responsedata ?? new SteamQueryResponse()
            {
                GameName = "CaldaNix AMP Sleep Mode",
                ServerFolder = "cstrike",
                GameServerGameID = 0,
                GameServerPortNumber = 27016,
                GameServerSteamID = 0,
                IsPrivateServer = false,
                IsVACSecured = true,
                SteamAppId = 240,
                GameServerVersion = "1.0.0.22",
                ProtocolVersion = 2,
                ServerOS = SupportedOS.Windows,
                ServerMap = "ZZzzzz",
                ServerName = "AMP Sleep Mode for Source Games",
                NumberOfPlayers = 0,
                MaximuimPlayers = 5,
                NumberOfBots = 0,
                ServerType = SteamServerType.Dedicated,
                ExtraDataFlag = ExtraDataFlags.None,
                GameServerTags = ""
            };
            byte[] response_bytes = response.GetBytes();
            client.Send(response_bytes, response_bytes.Length, data.RemoteEndPoint);

            // Raised only after a valid info request has been answered.
            ServerQueryReceived?.Invoke(this, EventArgs.Empty);
        }
    }
}
