/*
 * Sends a Source engine A2S_INFO query over UDP to an address and port and parses the reply into a
 * SteamQueryResponse. A 9-byte reply whose fifth byte is 0x41 is treated as a challenge. In that
 * case the query is resent with the challenge's four bytes appended, and the second reply is
 * parsed instead. A timeout, a socket error or a reply that fails to parse all yield null.
 */
using ModuleShared;
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace steamcmdplugin
{
    public static class SteamQueryClient
    {
        public static Task<SteamQueryResponse> GetServerInfo(IPAddress address, int port) {
            return GetServerInfo(address.ToString(), port);
        }

        public static async Task<SteamQueryResponse> GetServerInfo(string address, int port)
        {
            using UdpClient client = new UdpClient() { ExclusiveAddressUse = false };

            client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);

            client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, 5000);

            // Connecting fixes the remote end, so the SendAsync calls below need no endpoint.
            client.Connect(address, port);

            using MemoryStream ms = new MemoryStream();
            using BinaryWriter sw = new BinaryWriter(ms, Encoding.UTF8);

            sw.Write(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF });
            sw.Write('T');
            sw.WriteUTF8NT("Source Engine Query");

            sw.Flush();

            await ms.FlushAsync();

            byte[] bytes = ms.ToArray();

            await client.SendAsync(bytes, bytes.Length);

            try
            {
                // WaitAsync bounds the receive with the 5000 ms value read back from the socket
                // option. When it expires it throws, and the catch below returns null.
                UdpReceiveResult res = await client.ReceiveAsync().WaitAsync(TimeSpan.FromMilliseconds(client.Client.ReceiveTimeout));

                //Check to see if we need to deal with a challenge!
                if (res.Buffer.Length == 9 && res.Buffer[4] == 0x41)
                {
                    using MemoryStream ms2 = new MemoryStream();

                    using BinaryWriter sw2 = new BinaryWriter(ms2, Encoding.UTF8);

                    sw2.Write(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF });
                    sw2.Write('T');

                    sw2.WriteUTF8NT("Source Engine Query");
                    // Appends bytes 5 through 8 of the challenge reply, the four bytes after the
                    // 0x41 type byte.
                    sw2.Write(res.Buffer, 5, 4);

                    sw2.Flush();

                    await ms2.FlushAsync();

                    byte[] bytes2 = ms2.ToArray();

                    await client.SendAsync(bytes2, bytes2.Length);

                    res = await client.ReceiveAsync().WaitAsync(TimeSpan.FromMilliseconds(client.Client.ReceiveTimeout));
                }

                // A failed parse leaves response null, so null is returned without throwing.
                SteamQueryResponse.TryParse(res.Buffer, out SteamQueryResponse response);

                return response;
            }
            catch
            {
                return null;
            }
        }
    }
}
