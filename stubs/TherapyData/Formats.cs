// Part of the small working replacement for the therapy-data library: the UDF log and smart card formats.
namespace Zentevik.Obtedex.TherapyDataContainers.DataParsing.UDF
{
    using System.Collections.Generic;
    using System.Linq;

    using Zentevik.Obtedex.TherapyDataContainers.Base;

    /// <summary>
    /// A UDF packet: type (1 byte), length (UInt16), payload, check byte
    /// </summary>
    public class UDFPacket
    {
        public const byte Header = 0x00;

        public const byte Session = 0x01;

        public const byte Diagnostic = 0x02;

        public const byte Waveform = 0x03;

        public const byte SetConfig = 0x10;

        public UDFPacket(byte type, byte[] payload)
        {
            this.Type = type;
            this.Payload = payload;
        }

        public byte Type { get; private set; }

        public byte[] Payload { get; private set; }

        /// <summary>
        /// Writes a packet of a type and payload
        /// </summary>
        public static List<byte> Build(byte type, IEnumerable<byte> payload)
        {
            List<byte> packet = new List<byte> { type, 0, 0 };
            packet.AddRange(payload);
            packet[1] = (byte)(packet.Count - 3);
            packet[2] = (byte)((packet.Count - 3) >> 8);
            packet.Add(Conversions.Checksum(packet, 0, packet.Count));
            return packet;
        }

        /// <summary>
        /// Writes a set-config packet: the config id byte, then the payload
        /// </summary>
        public static List<byte> BuildSetConfig(int configId, IEnumerable<byte> payload)
        {
            return Build(SetConfig, new byte[] { (byte)configId }.Concat(payload));
        }
    }

    public class UDFDownload : IDeviceDataFormat
    {
        public UDFDownload()
        {
            this.ValidPackets = new List<UDFPacket>();
            this.InvalidPackets = new List<UDFPacket>();
            this.DeviceDiagnostics = new List<DeviceDiagnostic>();
        }

        public List<UDFPacket> ValidPackets { get; private set; }

        public List<UDFPacket> InvalidPackets { get; private set; }

        public List<DeviceDiagnostic> DeviceDiagnostics { get; private set; }
    }
}

namespace Zentevik.Obtedex.TherapyDataContainers.DataParsing.SmartCard.SmartCardBlocks
{
    /// <summary>
    /// A version 1 user ID block, which holds no fields
    /// </summary>
    public class UserIDBlock
    {
    }

    public class UserIDBlockV2 : UserIDBlock
    {
        public string SerialNumber { get; set; }

        public string ModelNumber { get; set; }
    }
}

namespace Zentevik.Obtedex.TherapyDataContainers.DataParsing.SmartCard
{
    using System.Collections.Generic;

    using Zentevik.Obtedex.TherapyDataContainers.Base;
    using Zentevik.Obtedex.TherapyDataContainers.DataParsing.SmartCard.SmartCardBlocks;
    using Zentevik.Obtedex.TherapyDataContainers.PTD;

    /// <summary>
    /// The compliance data block: the sessions whose records passed their check, and how many did not
    /// </summary>
    public class ComplianceDataBlock
    {
        public ComplianceDataBlock()
        {
            this.TrendSessions = new List<TherapySession>();
        }

        public List<TherapySession> TrendSessions { get; private set; }

        public int InvalidSessionCount { get; set; }
    }

    /// <summary>
    /// A type zero card image; CDB is null when the image ends after the user ID block
    /// </summary>
    public class SmartCardTypeZero : IDeviceDataFormat
    {
        public SmartCardTypeZero()
        {
            this.Questionnaires = new List<Questionnaire>();
        }

        public UserIDBlock UIDB { get; set; }

        public ComplianceDataBlock CDB { get; set; }

        public List<Questionnaire> Questionnaires { get; private set; }
    }
}
