/*
 * Models an A2S_INFO reply and converts it to and from bytes. TryParse reads replies received by
 * SteamQueryClient, and GetBytes builds the reply that SteamQueryServer sends. Both start with the
 * five-byte packetHeader and follow the same field order: protocol version, four strings handled
 * by WriteUTF8NT/ReadUTF8NT, app ID, three player counts, type and OS as single characters, two
 * boolean bytes, the version string, then an extra-data flag byte and, when flagged, a port.
 */
using ModuleShared;
using System;
using System.IO;
using System.Linq;

namespace steamcmdplugin
{
    /// <summary>
    /// Bit values for the extra-data byte; [Flags] lets several be combined.
    /// </summary>
    [Flags]
    public enum ExtraDataFlags:byte
    {
        None=0,

        HasGameID = 0x01, 
        ServerSteamIDAvailable = 0x10,
        HasTags = 0x20,
        SourceTV=0x40,
        PortNumberAvailable =0x80
    }

    public enum SteamServerType
    {
        Dedicated=0,
        NonDedicated=1,
        SteamTV=2
    }

    public class SteamQueryResponse
    {
        public byte ProtocolVersion { get; set; }
        public string ServerName { get; set; }
        public string ServerMap { get; set; }
        public string ServerFolder { get; set; }
        public string GameName { get; set; }
        public ushort SteamAppId { get; set; }
        public byte NumberOfPlayers { get; set; }
        public byte MaximuimPlayers { get; set; }
        public byte NumberOfBots { get; set; }
        public SteamServerType ServerType { get; set; }
        public SupportedOS ServerOS { get; set; }
        public bool IsPrivateServer { get; set; }
        public bool IsVACSecured { get; set; }
        public string GameServerVersion { get; set; }

        public ExtraDataFlags ExtraDataFlag { get; set; }

        public short GameServerPortNumber { get; set; }
        public long GameServerSteamID { get; set; }
        public string GameServerTags { get; set; }

        public long GameServerGameID { get; set; }

        public byte[] GetBytes()
        {
            using MemoryStream ms = new MemoryStream();

            using BinaryWriter sw = new BinaryWriter(ms, System.Text.Encoding.UTF8);

            sw.Write(packetHeader);

            sw.Write(this.ProtocolVersion);

            sw.WriteUTF8NT(this.ServerName);
            sw.WriteUTF8NT(this.ServerMap);
            sw.WriteUTF8NT(this.ServerFolder);
            sw.WriteUTF8NT(this.GameName);

            sw.Write(this.SteamAppId);

            sw.Write(this.NumberOfPlayers);
            sw.Write(this.MaximuimPlayers);
            sw.Write(this.NumberOfBots);

            // Type and OS are written as the first letter of their lowercased enum names, so
            // Dedicated gives 'd' and Windows gives 'w'.
            sw.Write((byte)this.ServerType.ToString().ToLower()[0]);
            sw.Write((byte)this.ServerOS.ToString().ToLower()[0]);

            sw.Write(this.IsPrivateServer);
            sw.Write(this.IsVACSecured);

            sw.WriteUTF8NT(this.GameServerVersion);

            // The flag byte is always PortNumberAvailable alone, whatever ExtraDataFlag holds. So
            // exactly two port bytes follow, and no Steam ID, tags or game ID are written.
            sw.Write((byte)ExtraDataFlags.PortNumberAvailable);

            sw.Write(GameServerPortNumber);

            return ms.ToArray();
        }

        /// <summary>
        /// Four 0xFF bytes followed by the reply type byte; TryParse rejects any input that does
        /// not start with these five bytes.
        /// </summary>
        public static byte[] packetHeader = new byte[]{ 0xFF, 0xFF, 0xFF, 0xFF, 0x49 };

        public static bool TryParse(byte[] input, out SteamQueryResponse result)
        {
            using MemoryStream ms = new MemoryStream(input);
            using BinaryReader reader = new BinaryReader(ms, System.Text.Encoding.UTF8);

            // Input shorter than five bytes yields a shorter array, which fails the comparison and
            // returns false.
            if(!reader.ReadBytes(5).SequenceEqual(packetHeader))
            {
                result = null;
                return false;
            }

            try
            {
                SteamQueryResponse response = new SteamQueryResponse
                {
                    ProtocolVersion = reader.ReadByte(),
                    ServerName = reader.ReadUTF8NT(),
                    ServerMap = reader.ReadUTF8NT(),
                    ServerFolder = reader.ReadUTF8NT(),
                    GameName = reader.ReadUTF8NT(),
                    SteamAppId = reader.ReadUInt16(),
                    NumberOfPlayers = reader.ReadByte(),
                    MaximuimPlayers = reader.ReadByte(),
                    NumberOfBots = reader.ReadByte(),
                    ServerType = reader.ReadByte() == 'd' ? SteamServerType.Dedicated : SteamServerType.NonDedicated,
                    ServerOS = reader.ReadByte() == 'l' ? SupportedOS.Linux : SupportedOS.Windows,
                    IsPrivateServer = reader.ReadBoolean(),
                    IsVACSecured = reader.ReadBoolean(),
                    GameServerVersion = reader.ReadUTF8NT()
                };

                // If the port flag is clear, GameServerPortNumber stays 0. Bytes after the port
                // are never read.
                ExtraDataFlags flags = (ExtraDataFlags) reader.ReadByte();

                if (flags.HasFlag(ExtraDataFlags.PortNumberAvailable)) response.GameServerPortNumber= reader.ReadInt16();

                result = response;
                return true;
            }
            catch
            {
                result = null;
                return false;
            }
        }

    }
}
