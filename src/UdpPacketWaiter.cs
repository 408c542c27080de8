/*
 * Binds a UDP port and raises UDPPacketReceived for every datagram that arrives, discarding its
 * contents. It follows SteamQueryServer's lifecycle. Init binds and starts an unawaited receive
 * loop, returning false if binding fails. Shutdown cancels the token before closing the socket, so
 * the loop exits once the pending receive fails.
 */
using ModuleShared;
using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;

namespace steamcmdplugin
{
    public class UdpPacketWaiter
    {
        private UdpClient client;
        private CancellationTokenSource tokensource;

        private readonly IPAddress binding;
        private readonly int port;

        public event EventHandler<EventArgs> UDPPacketReceived;
        public UdpPacketWaiter(IPAddress binding, int Port, ILogger log)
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
                client.Client.Bind(new IPEndPoint(binding, port));

                tokensource = new CancellationTokenSource();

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
            tokensource?.Cancel();
            client?.Close();
        }

        private async void WaitForPackets(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // Payload and sender are ignored; only the arrival matters.
                    await client.ReceiveAsync();

                    UDPPacketReceived?.Invoke(this, EventArgs.Empty);
                }
                catch
                {
                    // Errors, including the one raised by closing the socket, return to the token
                    // check.
                    continue;
                }
            }
        }
    }
}
