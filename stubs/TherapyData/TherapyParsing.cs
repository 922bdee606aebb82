// Part of the small working replacement for the therapy-data library: parsing, validation and conversion.
namespace Zentevik.Obtedex.TherapyParsing.Main
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;

    using Microsoft.Practices.EnterpriseLibrary.Validation;

    using Zentevik.Obtedex.TherapyDataContainers;
    using Zentevik.Obtedex.TherapyDataContainers.Base;
    using Zentevik.Obtedex.TherapyDataContainers.DataParsing.SmartCard;
    using Zentevik.Obtedex.TherapyDataContainers.DataParsing.SmartCard.SmartCardBlocks;
    using Zentevik.Obtedex.TherapyDataContainers.DataParsing.UDF;
    using Zentevik.Obtedex.TherapyDataContainers.Exception;
    using Zentevik.Obtedex.TherapyDataContainers.PTD;

    using FailureReasons = Zentevik.Obtedex.TherapyDataContainers.Exception.InvalidSmartcardFormatException.SmartCardDownloadFailureReasons;

    public static class TherapyDataParsing
    {
        /// <summary>
        /// Walks the packets of a UDF log; a packet that runs past the end is invalid and ends the walk
        /// </summary>
        public static IDeviceDataFormat ParseUDFDeviceLog(byte[] logData)
        {
            if (logData == null || logData.Length == 0)
            {
                throw new UdfException("The UDF log is empty.");
            }

            UDFDownload download = new UDFDownload();
            int position = 0;

            while (position < logData.Length)
            {
                int length = position + 3 <= logData.Length ? logData[position + 1] | (logData[position + 2] << 8) : 0;
                int end = position + 3 + length;

                if (end >= logData.Length)
                {
                    download.InvalidPackets.Add(new UDFPacket(logData[position], logData.Skip(position + 3).ToArray()));
                    break;
                }

                UDFPacket packet = new UDFPacket(logData[position], logData.Skip(position + 3).Take(length).ToArray());

                if (logData[end] == Conversions.Checksum(logData, position, end - position) && HasPayloadSize(packet))
                {
                    download.ValidPackets.Add(packet);

                    if (packet.Type == UDFPacket.Diagnostic)
                    {
                        download.DeviceDiagnostics.Add(new DeviceDiagnostic
                        {
                            Category = (DeviceDiagnosticCategory)packet.Payload[0],
                            Code = Conversions.ToUInt32(packet.Payload, 1),
                            Timestamp = Conversions.CtimeToDateTime(Conversions.ToUInt32(packet.Payload, 5))
                        });
                    }
                }
                else
                {
                    download.InvalidPackets.Add(packet);
                }

                position = end + 1;
            }

            return download;
        }

        /// <summary>
        /// Reads a smart card image; another card type, another user ID block version or a truncated
        /// image throws InvalidSmartcardFormatException
        /// </summary>
        public static IDeviceDataFormat ParseSmartCardData(byte[] data)
        {
            int position = 0;
            SmartCardTypeZero card = new SmartCardTypeZero();

            if (Take(data, ref position, 1)[0] != 0)
            {
                throw new InvalidSmartcardFormatException("Unknown card type.", FailureReasons.ParseError);
            }

            byte version = Take(data, ref position, 1)[0];

            if (version == 2)
            {
                card.UIDB = new UserIDBlockV2 { SerialNumber = TakeText(data, ref position), ModelNumber = TakeText(data, ref position) };
            }
            else if (version == 1)
            {
                card.UIDB = new UserIDBlock();
            }
            else
            {
                throw new InvalidSmartcardFormatException("Unknown user ID block version.", FailureReasons.ParseError);
            }

            if (position == data.Length)
            {
                return card;
            }

            card.CDB = new ComplianceDataBlock();
            byte[] count = Take(data, ref position, 2);

            for (int idx = 0; idx < (count[0] | (count[1] << 8)); idx++)
            {
                byte[] record = Take(data, ref position, 9);

                if (record[8] == Conversions.Checksum(record, 0, 8))
                {
                    card.CDB.TrendSessions.Add(new TherapySession
                    {
                        Start = Conversions.CtimeToDateTime(Conversions.ToUInt32(record, 0)),
                        Duration = TimeSpan.FromSeconds(Conversions.ToUInt32(record, 4))
                    });
                }
                else
                {
                    card.CDB.InvalidSessionCount++;
                }
            }

            int questionnaires = position == data.Length ? 0 : Take(data, ref position, 1)[0];

            for (int idx = 0; idx < questionnaires; idx++)
            {
                DateTime date = Conversions.CtimeToDateTime(Conversions.ToUInt32(Take(data, ref position, 4), 0));
                card.Questionnaires.Add(new Questionnaire { Date = date, Answers = Take(data, ref position, Take(data, ref position, 1)[0]) });
            }

            return card;
        }

        private static bool HasPayloadSize(UDFPacket packet)
        {
            switch (packet.Type)
            {
                case UDFPacket.Header:
                    return packet.Payload.Length == 1;
                case UDFPacket.Session:
                    return packet.Payload.Length == 8;
                case UDFPacket.Diagnostic:
                    return packet.Payload.Length == 9;
                case UDFPacket.Waveform:
                    return packet.Payload.Length >= 4;
                default:
                    return false;
            }
        }

        private static byte[] Take(byte[] data, ref int position, int count)
        {
            if (position + count > data.Length)
            {
                throw new InvalidSmartcardFormatException("The card image ends inside a block.", FailureReasons.ParseError);
            }

            position += count;
            return data.Skip(position - count).Take(count).ToArray();
        }

        private static string TakeText(byte[] data, ref int position)
        {
            return Encoding.UTF8.GetString(Take(data, ref position, Take(data, ref position, 1)[0]));
        }
    }

    public static class TherapyDataValidation
    {
        /// <summary>
        /// Checks a parsed download: a UDF log must open with a version 1 header, a smart card must
        /// carry a V2 user ID block with a serial number
        /// </summary>
        public static ValidationResults ValidateIDeviceDataFormat(IDeviceDataFormat data)
        {
            ValidationResults results = new ValidationResults();
            UDFDownload download = data as UDFDownload;
            SmartCardTypeZero card = data as SmartCardTypeZero;

            if (download != null && download.ValidPackets.Count > 0)
            {
                UDFPacket first = download.ValidPackets[0];

                if (first.Type != UDFPacket.Header || first.Payload[0] != 1)
                {
                    results.AddResult(new ValidationResult("The log does not open with a version 1 header.", FailureReasons.ParseError.ToString()));
                }
            }
            else if (card != null)
            {
                UserIDBlockV2 userIDBlock = card.UIDB as UserIDBlockV2;

                if (userIDBlock == null)
                {
                    results.AddResult(new ValidationResult("Legacy cards are not supported.", FailureReasons.LegacyCardNotSupported.ToString()));
                }
                else if (String.IsNullOrEmpty(userIDBlock.SerialNumber))
                {
                    results.AddResult(new ValidationResult("The card has no serial number.", FailureReasons.ParseError.ToString()));
                }
            }

            return results;
        }

        public static bool HasFatalParsingErrors(ValidationResults results)
        {
            return !results.IsValid;
        }

        /// <summary>
        /// Gives a result for each session longer than 24 hours
        /// </summary>
        public static ValidationResults ValidateTherapyDeviceData(PatientTherapyDeviceData ptd)
        {
            ValidationResults results = new ValidationResults();

            foreach (TherapySession session in ptd.Sessions.Where(x => x.Duration > TimeSpan.FromHours(24)))
            {
                results.AddResult(new ValidationResult(String.Format("The session of {0:u} is longer than 24 hours.", session.Start), "SessionDuration"));
            }

            return results;
        }
    }

    public static class TherapyDataConversion
    {
        /// <summary>
        /// The session starts converted so far in this process
        /// </summary>
        private static readonly HashSet<DateTime> ConvertedSessionStarts = new HashSet<DateTime>();

        /// <summary>
        /// Converts a UDF download or a smart card to therapy data; PTD is null for a UDF download
        /// with no valid packet
        /// </summary>
        public static DownloadInfo ConvertIDeviceDataFormatToTherapyDeviceData(IDeviceDataFormat data)
        {
            DownloadInfo downloadInfo = new DownloadInfo();
            PatientTherapyDeviceData ptd = new PatientTherapyDeviceData();
            UDFDownload download = data as UDFDownload;
            SmartCardTypeZero card = data as SmartCardTypeZero;
            IEnumerable<TherapySession> sessions;

            if (download != null)
            {
                downloadInfo.DeviceDiagnostics = download.DeviceDiagnostics;

                if (download.ValidPackets.Count == 0)
                {
                    return downloadInfo;
                }

                ptd.TransportSource = TransportTypes.MemoryDevice;
                ptd.Waveforms.AddRange(download.ValidPackets.Where(x => x.Type == UDFPacket.Waveform).Select(x => new Waveform
                {
                    Timestamp = Conversions.CtimeToDateTime(Conversions.ToUInt32(x.Payload, 0)),
                    Samples = x.Payload.Skip(4).ToArray()
                }));
                sessions = download.ValidPackets.Where(x => x.Type == UDFPacket.Session).Select(x => new TherapySession
                {
                    Start = Conversions.CtimeToDateTime(Conversions.ToUInt32(x.Payload, 0)),
                    Duration = TimeSpan.FromSeconds(Conversions.ToUInt32(x.Payload, 4))
                });
            }
            else if (card != null)
            {
                ptd.TransportSource = TransportTypes.SmartCard;
                downloadInfo.PatientQuestionnaires.Questionnaires.AddRange(card.Questionnaires);
                sessions = card.CDB.TrendSessions;
            }
            else
            {
                throw new TherapyDeviceDataException("Unsupported device data format.");
            }

            ptd.Sessions = sessions.Where(x => x.Duration > TimeSpan.Zero).ToList();

            lock (ConvertedSessionStarts)
            {
                ptd.IsDuplicateData = ptd.Sessions.Count > 0;

                foreach (TherapySession session in ptd.Sessions)
                {
                    ptd.IsDuplicateData &= !ConvertedSessionStarts.Add(session.Start);
                }
            }

            downloadInfo.PTD = ptd;
            return downloadInfo;
        }

        /// <summary>
        /// Moves each waveform into the session whose time span holds it; the others stay
        /// </summary>
        public static void IntegrateWaveformDataIntoPTDSessions(PatientTherapyDeviceData ptd)
        {
            foreach (Waveform waveform in ptd.Waveforms.ToList())
            {
                TherapySession session = ptd.Sessions.FirstOrDefault(x => x.Start <= waveform.Timestamp && waveform.Timestamp <= x.Start + x.Duration);

                if (session != null)
                {
                    session.Waveforms.Add(waveform);
                    ptd.Waveforms.Remove(waveform);
                }
            }
        }
    }
}
