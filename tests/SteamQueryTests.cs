/*
 * Tests the Steam query server, client, packet waiter and response encoding over real UDP sockets
 * on loopback, each test on its own port. Handlers count with Interlocked, and waits are bounded
 * so that a missing reply fails instead of hanging.
 */
using ModuleShared;
using steamcmdplugin;
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace steamcmdplugin.Tests
{
    public class SteamQueryTests
    {
        [Fact]
        public async Task ClientGetsTheSleepModeOrTheSetAnswerFromTheServer()
        {
            var server = new SteamQueryServer(IPAddress.Loopback, 27215, null);
            int queries = 0;
            server.ServerQueryReceived += (sender, args) => Interlocked.Increment(ref queries);
            Assert.True(server.Init());

            // Before responsedata is set, the server answers with its sleep-mode reply.
            SteamQueryResponse sleeping = await SteamQueryClient.GetServerInfo(IPAddress.Loopback, 27215);
            Assert.Equal("AMP Sleep Mode for Source Games", sleeping.ServerName);

            server.responsedata = new SteamQueryResponse { ServerName = "My server", ServerMap = "de_dust2", ServerFolder = "csgo", GameName = "Counter-Strike", GameServerVersion = "1.0" };
            SteamQueryResponse set = await SteamQueryClient.GetServerInfo("127.0.0.1", 27215);
            Assert.Equal("de_dust2", set.ServerMap);
            // Both queries were answered; the count is polled for up to 5 s rather than read at
            // once.
            Assert.True(SpinWait.SpinUntil(() => queries == 2, 5000));

            server.Shutdown();
            // A shut-down server, and then a bound socket that never answers, must both give null;
            // the second call is bounded at 30 s.
            Assert.Null(await SteamQueryClient.GetServerInfo(IPAddress.Loopback, 27215));
            using var silent = new UdpClient(new IPEndPoint(IPAddress.Loopback, 27215));
            Assert.Null(await SteamQueryClient.GetServerInfo(IPAddress.Loopback, 27215).WaitAsync(TimeSpan.FromSeconds(30)));
        }

        [Fact]
        public async Task ServerAnswersPingAndThePlayerChallengeHandshake()
        {
            var server = new SteamQueryServer(IPAddress.Loopback, 27216, null);
            int packets = 0;
            server.PacketReceived += (sender, args) => Interlocked.Increment(ref packets);
            Assert.True(server.Init());
            using var client = new UdpClient();
            client.Connect(IPAddress.Loopback, 27216);
            async Task<byte[]> Ask(params byte[] request)
            {
                await client.SendAsync(request, request.Length);
                return (await client.ReceiveAsync()).Buffer;
            }

            // Every request starts with four 0xFF bytes; the ping is checked only by the reply
            // type at index 4.
            Assert.Equal(0x6A, (await Ask(0xFF, 0xFF, 0xFF, 0xFF, 0x69))[4]);
            // The player query needs a challenge: sent with FF FF FF FF it gets an 0x41 reply
            // carrying 01 01 01 01, and resent with those bytes (challenge[5..]) it gets the 0x44
            // reply ending in one 0x00.
            byte[] challenge = await Ask(0xFF, 0xFF, 0xFF, 0xFF, 0x55, 0xFF, 0xFF, 0xFF, 0xFF);
            Assert.Equal(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0x41, 0x01, 0x01, 0x01, 0x01 }, challenge);
            byte[] players = await Ask(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0x55 }.Concat(challenge[5..]).ToArray());
            Assert.Equal(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0x44, 0x00 }, players);
            // One PacketReceived for each of the three requests.
            Assert.Equal(3, packets);
            server.Shutdown();
        }

        [Fact]
        public async Task PacketWaiterRaisesItsEventOnAnyPacket()
        {
            var waiter = new UdpPacketWaiter(IPAddress.Loopback, 27217, null);
            var received = new TaskCompletionSource();
            // TrySetResult lets the event fire more than once; the 5 s wait fails the test if it
            // never fires.
            waiter.UDPPacketReceived += (sender, args) => received.TrySetResult();
            Assert.True(waiter.Init());
            using var client = new UdpClient();
            await client.SendAsync(new byte[] { 1 }, 1, "127.0.0.1", 27217);
            await received.Task.WaitAsync(TimeSpan.FromSeconds(5));
            waiter.Shutdown();
        }

        [Fact]
        public void ResponseRoundTripsAndRefusesInputWithoutHeaderOrCutShort()
        {
            var response = new SteamQueryResponse
            {
                ProtocolVersion = 17, ServerName = "Name", ServerMap = "map", ServerFolder = "cstrike", GameName = "Game",
                SteamAppId = 240, NumberOfPlayers = 3, MaximuimPlayers = 16, NumberOfBots = 1, ServerType = SteamServerType.NonDedicated,
                ServerOS = SupportedOS.Linux, IsPrivateServer = true, IsVACSecured = true, GameServerVersion = "1.2", GameServerPortNumber = 27015
            };
            byte[] bytes = response.GetBytes();

            Assert.True(SteamQueryResponse.TryParse(bytes, out SteamQueryResponse parsed));
            // Assert.Equivalent compares the public members, so every field has to survive
            // GetBytes and TryParse.
            Assert.Equivalent(response, parsed);
            // Dropping the first byte breaks the header and cutting to 12 bytes ends the data
            // early; both return false, and the first leaves parsed null.
            Assert.False(SteamQueryResponse.TryParse(bytes[1..], out parsed));
            Assert.Null(parsed);
            Assert.False(SteamQueryResponse.TryParse(bytes[..12], out parsed));
        }
    }
}
