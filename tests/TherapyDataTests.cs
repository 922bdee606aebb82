/*
 * Reads therapy data from card images on disk and checks the upload status reported for good,
 * damaged, empty, repeated and missing input. Memory card logs are built from UDF packets and
 * written under root/copy/device1 with a device.txt that supplies serial, model and firmware.
 * Smart card images are plain byte arrays: a two-byte head, a length-prefixed serial number and
 * model, and a session table of check-summed records. Both kinds go through ReadCardDataFromDisk,
 * and the status is the main result. DeviceReset is checked on its own, against a log of
 * diagnostic packets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Encore.DataContainers;
using Encore.MediaController;

using EncoreLite.Infrastructure;

using Xunit;

using Zentevik.Obtedex.TherapyDataContainers;
using Zentevik.Obtedex.TherapyDataContainers.DataParsing.UDF;
using Zentevik.Obtedex.TherapyDataContainers.PTD;

public class TherapyDataTests
{
    private readonly string root = TestMedia.NewRoot();

    [Fact]
    public void AMemoryCardLogIsReadWithItsDeviceAndSessions()
    {
        PatientTherapyDeviceData ptd;
        byte[] data;

        // The waveform's time, 1000060, falls inside the first session's 3600 seconds, and the
        // asserts below expect it attached to that session rather than to the top-level list.
        DeviceDataUploadStatus status = this.ReadLog(Header().Concat(Session(1000000, 3600)).Concat(Waveform(1000060)).Concat(Session(1010000, 60)), out ptd, out data);

        Assert.Equal(DeviceDataUploadStatus.UploadInsertStatusInsertSuccess, status);
        Assert.Equal("SN-device1", ptd.SerialNumber);
        Assert.Equal("M100", ptd.ModelNumber);
        Assert.Equal("1.2.3", ptd.DeviceFirmwareVersion);
        Assert.Equal(TransportTypes.MemoryDevice, ptd.TransportSource);
        // The session start times come back as DateTime values and are turned back into seconds
        // for the comparison.
        Assert.Equal(new[] { 1000000u, 1010000u }, ptd.Sessions.Select(x => TestMedia.Ctime(x.Start)));
        Assert.Equal(new byte[] { 7, 8 }, Assert.Single(ptd.Sessions[0].Waveforms).Samples);
        Assert.Empty(ptd.Waveforms);
    }

    [Fact]
    public void MemoryCardOutcomes()
    {
        PatientTherapyDeviceData ptd;
        byte[] data;
        List<byte> broken = Session(2000000, 60);
        // Raising the last byte makes this packet differ from what UDFPacket.Build produced, so it
        // is damaged while the session before it still reads.
        broken[broken.Count - 1]++;

        Assert.Equal(DeviceDataUploadStatus.UploadInsertStatusInsertSuccessWithExceptions, this.ReadLog(Header().Concat(Session(2010000, 60)).Concat(broken), out ptd, out data));
        // 25 * 3600 = 90000 seconds, a session longer than a day, which still loads but with
        // exceptions.
        Assert.Equal(DeviceDataUploadStatus.UploadInsertStatusInsertSuccessWithExceptions, this.ReadLog(Header().Concat(Session(2020000, 25 * 3600)), out ptd, out data));
        // A header with no sessions gives not-for-patient rather than failure.
        Assert.Equal(DeviceDataUploadStatus.UploadInsertStatusInsertDataNotForPatient, this.ReadLog(Header(), out ptd, out data));
        Assert.Equal(DeviceDataUploadStatus.UploadInsertStatusInsertFailure, this.ReadLog(Header().Concat(Diagnostic(2, 1, 2030000)), out ptd, out data));
        // No header packet at all is a failure.
        Assert.Equal(DeviceDataUploadStatus.UploadInsertStatusInsertFailure, this.ReadLog(Session(2040000, 60), out ptd, out data));

        Assert.Equal(DeviceDataUploadStatus.UploadInsertStatusInsertSuccess, this.ReadLog(Header().Concat(Session(2050000, 60)), out ptd, out data));
        // The root persists for the whole test, so reading the same log again reports duplicate
        // data instead of success.
        Assert.Equal(DeviceDataUploadStatus.UploadInsertStatusInsertDuplicateData, this.ReadLog(Header().Concat(Session(2050000, 60)), out ptd, out data));

        // With the log gone the read fails and ptd stays null.
        File.Delete(Path.Combine(this.root, "copy", "device1", "NoSmartcardMediaOutputDirectiveSessionData.udf"));
        Assert.Equal(DeviceDataUploadStatus.UploadInsertStatusInsertFailure, MediaControllerUtilities.ReadCardDataFromDisk(Path.Combine(this.root, "copy"), MCTransportTypes.MemoryCard, "device1", out ptd, out data));
        Assert.Null(ptd);
        // An empty device identifier throws instead of returning a failure status.
        Assert.Throws<ArgumentNullException>(() => MediaControllerUtilities.ReadCardDataFromDisk(Path.Combine(this.root, "copy"), MCTransportTypes.MemoryCard, String.Empty, out ptd, out data));
    }

    [Fact]
    public void ASmartCardImageIsReadWithItsUserAndSessions()
    {
        PatientTherapyDeviceData ptd;

        // Two check-summed session records of 3600 and 7200 seconds follow the card head.
        byte[] image = Card(2, "SN-1", "M200").Concat(Sessions(TestMedia.CardSession(3000000, 3600), TestMedia.CardSession(3010000, 7200))).ToArray();

        Assert.Equal(DeviceDataUploadStatus.UploadInsertStatusInsertSuccess, this.ReadImage(image, out ptd));
        Assert.Equal("SN-1", ptd.SerialNumber);
        Assert.Equal("M200", ptd.ModelNumber);
        Assert.Equal(new[] { 3600.0, 7200.0 }, ptd.Sessions.Select(x => x.Duration.TotalSeconds));
    }

    [Fact]
    public void SmartCardOutcomes()
    {
        PatientTherapyDeviceData ptd;
        // A block after an empty session table; the first assert below expects success with no
        // sessions when this is present.
        byte[] questionnaire = new byte[] { 1 }.Concat(TestMedia.UInt32(3100000)).Concat(new byte[] { 2, 5, 3 }).ToArray();
        byte[] broken = TestMedia.CardSession(3110000, 60);
        // Index 8 is the check byte after the two 4-byte values, so it no longer equals their byte
        // sum.
        broken[8]++;

        Assert.Equal(DeviceDataUploadStatus.UploadInsertStatusInsertSuccess, this.ReadImage(Card(2, "SN-1", "M200").Concat(Sessions()).Concat(questionnaire).ToArray(), out ptd));
        Assert.Equal(DeviceDataUploadStatus.UploadInsertStatusInsertSuccessWithExceptions, this.ReadImage(Card(2, "SN-1", "M200").Concat(Sessions(TestMedia.CardSession(3120000, 60), broken)).ToArray(), out ptd));
        // Head bytes 0, 1: Card puts the version in the second byte, so a version 1 card with a
        // valid session is not-for-patient.
        Assert.Equal(DeviceDataUploadStatus.UploadInsertStatusInsertDataNotForPatient, this.ReadImage(new byte[] { 0, 1 }.Concat(Sessions(TestMedia.CardSession(3130000, 60))).ToArray(), out ptd));
        // Without sessions or the extra block, a valid card is not-for-patient.
        Assert.Equal(DeviceDataUploadStatus.UploadInsertStatusInsertDataNotForPatient, this.ReadImage(Card(2, "SN-1", "M200").Concat(Sessions()).ToArray(), out ptd));
        Assert.Equal(DeviceDataUploadStatus.UploadInsertStatusInsertFailure, this.ReadImage(Card(2, String.Empty, "M200").Concat(Sessions(TestMedia.CardSession(3140000, 60))).ToArray(), out ptd));
        // A head with no session table after it is a failure.
        Assert.Equal(DeviceDataUploadStatus.UploadInsertStatusInsertFailure, this.ReadImage(Card(2, "SN-1", "M200"), out ptd));
        Assert.Equal(DeviceDataUploadStatus.UploadInsertStatusInsertFailure, this.ReadImage(new byte[] { 1, 1 }.Concat(Sessions()).ToArray(), out ptd));
        // The table claims 2 records but holds only one.
        Assert.Equal(DeviceDataUploadStatus.UploadInsertStatusInsertFailure, this.ReadImage(Card(2, "SN-1", "M200").Concat(new byte[] { 2, 0 }).Concat(TestMedia.CardSession(3150000, 60)).ToArray(), out ptd));
    }

    [Fact]
    public void DeviceResetIsTheLatestPatientDataReset()
    {
        // Three category 1, 0x8014 entries, with the latest, 4030000, in the middle and 4020000
        // last; later entries with code 0x8015 or category 2 must be ignored.
        List<byte> log = Header().Concat(Session(4000000, 60)).Concat(Diagnostic(1, 0x8014, 4010000)).Concat(Diagnostic(1, 0x8014, 4030000))
            .Concat(Diagnostic(1, 0x8015, 4040000)).Concat(Diagnostic(2, 0x8014, 4050000)).Concat(Diagnostic(1, 0x8014, 4020000)).ToList();

        // 4030000 wins even though it is not the last entry in the log, so the latest time is
        // taken, not the last match.
        Assert.Equal(4030000u, TestMedia.Ctime(MediaControllerUtilities.DeviceReset(log.ToArray())));
        // A log without diagnostics gives DateTime.MinValue.
        Assert.Equal(DateTime.MinValue, MediaControllerUtilities.DeviceReset(Header().Concat(Session(4060000, 60)).ToArray()));
    }

    private static List<byte> Header()
    {
        return UDFPacket.Build(UDFPacket.Header, new byte[] { 1 });
    }

    private static List<byte> Session(uint start, uint seconds)
    {
        // Session payload: start and duration as 4-byte values in the machine's byte order.
        return UDFPacket.Build(UDFPacket.Session, TestMedia.UInt32(start).Concat(TestMedia.UInt32(seconds)));
    }

    private static List<byte> Diagnostic(byte category, uint code, uint time)
    {
        return UDFPacket.Build(UDFPacket.Diagnostic, new[] { category }.Concat(TestMedia.UInt32(code)).Concat(TestMedia.UInt32(time)));
    }

    private static List<byte> Waveform(uint time)
    {
        return UDFPacket.Build(UDFPacket.Waveform, TestMedia.UInt32(time).Concat(new byte[] { 7, 8 }));
    }

    private static byte[] Card(byte version, string serialNumber, string modelNumber)
    {
        // Smart card head: a zero byte, the version byte, then the serial and model as
        // length-prefixed ASCII.
        return new byte[] { 0, version }.Concat(TestMedia.Text(serialNumber)).Concat(TestMedia.Text(modelNumber)).ToArray();
    }

    private static byte[] Sessions(params byte[][] records)
    {
        // Table head: a record count byte and a zero byte, then the records back to back. The
        // count is written as given, so callers can make it disagree with the records.
        return new[] { (byte)records.Length, (byte)0 }.Concat(records.SelectMany(x => x)).ToArray();
    }

    private DeviceDataUploadStatus ReadLog(IEnumerable<byte> log, out PatientTherapyDeviceData ptd, out byte[] data)
    {
        // Each call overwrites device1 in the same folder, so several reads in one test see only
        // the latest log.
        TestMedia.WriteDevice(Path.Combine(this.root, "copy"), "device1", log);
        return MediaControllerUtilities.ReadCardDataFromDisk(Path.Combine(this.root, "copy"), MCTransportTypes.MemoryCard, "device1", out ptd, out data);
    }

    private DeviceDataUploadStatus ReadImage(byte[] image, out PatientTherapyDeviceData ptd)
    {
        byte[] data;
        string imageFile = Path.Combine(this.root, "SmartCard.bin");
        File.WriteAllBytes(imageFile, image);
        // A smart card is read from one image file, passed as the path, with a null media ID.
        return MediaControllerUtilities.ReadCardDataFromDisk(imageFile, MCTransportTypes.SmartCard, null, out ptd, out data);
    }
}
