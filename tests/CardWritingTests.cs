/*
 * Checks what the media utilities write to a card folder and what they report when they cannot
 * write. Each test adds media folders under a fresh root, writes through MediaControllerUtilities,
 * and reads the settings back through ReadSettings to compare exact bytes. Smart cards take raw
 * settings, while memory cards get the same bytes wrapped by UDFPacket.BuildSetConfig. The root
 * lives in a program setting that the failure test clears and then restores, so later calls in
 * that test find the media again.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Encore.DeviceManagement.Contract;
using Encore.Exception;
using Encore.MediaController;
using Encore.MediaController.Common;
using Encore.PatientDeviceMessage.Contract;

using EncoreLite.Infrastructure;

using Xunit;

using Zentevik.Obtedex.TherapyDataContainers.DataParsing.UDF;

public class CardWritingTests
{
    /// <summary>
    /// Device features with patient messaging switched on; a bare DeviceFeatureInfo has it off and
    /// makes SendMessagesToMedia fail.
    /// </summary>
    private static readonly DeviceFeatureInfo TakesMessages = new DeviceFeatureInfo { SupportsPatientMessages = true };

    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own empty root, and NewRoot
    /// also points the MediaControllerRoot setting at it.
    /// </summary>
    private readonly string root = TestMedia.NewRoot();

    [Fact]
    public void ThePatientGuidIsWrittenAsAHardwareSetting()
    {
        Guid patient = Guid.NewGuid();
        // Expected setting value: the length-prefixed text "PatientID", then the byte 16 (the
        // GUID's size), then the 16 GUID bytes.
        byte[] encoded = TestMedia.Text("PatientID").Concat(new byte[] { 16 }).Concat(patient.ToByteArray()).ToArray();
        MediaDescriptor card = TestMedia.AddMedium(this.root, MCTransportTypes.SmartCard, "card1");
        MediaDescriptor stick = TestMedia.AddMedium(this.root, MCTransportTypes.MemoryCard, "stick1");
        List<Setting> settings;

        // A first write with another GUID, so the next write must replace it: Assert.Single below
        // fails if a second setting is added instead.
        Assert.Equal(MediaControllerStatus.StatusSuccess, MediaControllerUtilities.WritePatientGuid(card, Guid.NewGuid()));
        Assert.Equal(MediaControllerStatus.StatusSuccess, MediaControllerUtilities.WritePatientGuid(card, patient));
        MediaControllerUtilities.ReadSettings(card, out settings);
        Assert.Equal(MediaControllerSettingType.HardwareSettings, Assert.Single(settings).Type);
        Assert.Equal(encoded, settings[0].Value);

        Assert.Equal(MediaControllerStatus.StatusSuccess, MediaControllerUtilities.WritePatientGuid(stick, patient));
        MediaControllerUtilities.ReadSettings(stick, out settings);
        // A memory card holds the same payload, wrapped as a set-config packet with config ID 0.
        Assert.Equal(UDFPacket.BuildSetConfig(0, encoded), Assert.Single(settings).Value);

        // A direct connection has no card to write to and makes the call throw instead of
        // returning a status.
        Assert.Throws<EncoreNetException>(() => MediaControllerUtilities.WritePatientGuid(TestMedia.AddMedium(this.root, MCTransportTypes.DirectConnect, "direct"), patient));
    }

    [Fact]
    public void ActiveMessagesAreWrittenAsSetConfigPackets()
    {
        MediaDescriptor card = TestMedia.AddMedium(this.root, MCTransportTypes.SmartCard, "card1");
        PatientMessageSet messageSet = new PatientMessageSet();
        messageSet.MessageInteraction.ClearFactoryMessages = true;
        // Count 3 is written as 2 below, one showing plus 2 repeats, and Weekly is written as 7.
        messageSet.Messages.Add(Templated(5, MessageIntervalDays.Weekly, 3));
        // The inactive message is left out, so the global control below counts one message, not
        // two.
        messageSet.Messages.Add(new Message { MessageState = MessageState.Inactive, MessageType = MessageType.Templated, MessageID = 6 });
        // The custom message goes into its own user-text structure and not into the templated one.
        messageSet.Messages.Add(new Message { MessageType = MessageType.Custom, MessageText = "Hi", EffectiveDate = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc) });
        List<Setting> settings;

        Assert.Equal(MediaControllerStatus.StatusSuccess, MediaControllerUtilities.SendMessagesToMedia(messageSet, TakesMessages, card, false));
        MediaControllerUtilities.ReadSettings(card, out settings);

        // Single also shows that the two active messages produce exactly one setting of each
        // structure type.
        Setting canned = settings.Single(x => x.Type == MediaControllerSettingType.PreemptiveMessageStructure);
        Assert.True(canned.UseOnce);
        Assert.Equal((int)MediaControllerSettingType.PreemptiveMessageStructure, canned.ConfigID);
        Assert.Equal(UDFPacket.BuildSetConfig(canned.ConfigID, new byte[]
        {
            0x01, 5, 0, 1, 0, 0, 0,     // global control: ctime, one message
            0x02, 0,                    // erase factory messages
            25, 0,                      // the message's length
            0x05, 4, 5, 0, 0, 0,        // template 5
            0x06, 1, 1,                 // preemptive
            0x03, 4, 0x00, 0xB9, 0x55, 0x69, // effective 2026-01-01
            0x04, 8, 7, 0, 0, 0, 2, 0, 0, 0  // weekly, shown 1 + 2 times
        }), canned.Value);

        Setting custom = settings.Single(x => x.Type == MediaControllerSettingType.UserTextMessageStructure);
        Assert.Equal((int)MediaControllerSettingType.UserTextMessageStructure, custom.ConfigID);
        // The 12 here is the byte count of the entries after it: 2 + 4 + 6.
        Assert.Equal(UDFPacket.BuildSetConfig(custom.ConfigID, new byte[] { 0x09, 4, 1, 0, 0, 0, 12, 0, 0x07, 0, 0x08, 2, (byte)'H', (byte)'i', 0x03, 4, 0x00, 0xB9, 0x55, 0x69 }), custom.Value);
    }

    [Fact]
    public void MessagesThatCantBeSentGiveAFatalStatus()
    {
        MediaDescriptor card = TestMedia.AddMedium(this.root, MCTransportTypes.SmartCard, "card1");
        PatientMessageSet messageSet = new PatientMessageSet();
        messageSet.Messages.Add(Templated(5, MessageIntervalDays.Once, 1));

        // Fails because the device does not take patient messages.
        Assert.Equal(MediaControllerStatus.StatusChippedFatalError, MediaControllerUtilities.SendMessagesToMedia(messageSet, new DeviceFeatureInfo(), card, true));

        TestMedia.SetSetting("MediaControllerRoot", null);
        Assert.Equal(MediaControllerStatus.StatusChippedFatalError, MediaControllerUtilities.SendMessagesToMedia(messageSet, TakesMessages, card, true));

        TestMedia.SetSetting("MediaControllerRoot", this.root);
        messageSet.Messages[0].MessageID = null;
        Assert.Equal(MediaControllerStatus.StatusChippedFatalError, MediaControllerUtilities.SendMessagesToMedia(messageSet, TakesMessages, card, true));
    }

    /// <summary>
    /// Builds a preemptive templated message with a fixed effective date, so the expected packet
    /// bytes stay the same from run to run.
    /// </summary>
    private static Message Templated(int templateID, MessageIntervalDays interval, int count)
    {
        return new Message
        {
            MessageType = MessageType.Templated,
            MessageID = templateID,
            PreemptiveMessage = true,
            RecurrenceInterval = interval,
            RecurrenceCount = count,
            EffectiveDate = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc)
        };
    }
}
