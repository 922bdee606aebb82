using System;
using System.Collections.Generic;
using System.IO;

using Encore.Exception;
using Encore.MediaController;
using Encore.MediaController.Common;

using EncoreLite.Infrastructure;

using Xunit;

public class CardMediaTests
{
    private readonly string root = TestMedia.NewRoot();

    [Fact]
    public void EachMediumPresentIsListedWithItsTransport()
    {
        TestMedia.AddMedium(this.root, MCTransportTypes.SmartCard, "card1");
        TestMedia.AddMedium(this.root, MCTransportTypes.MemoryCard, "stick1");
        List<MediaDescriptor> media;

        Assert.Equal(MediaControllerStatus.StatusSuccess, MediaControllerUtilities.WhatMediaReadersArePresent(out media));
        Assert.Equal(2, media.Count);
        Assert.Contains(media, x => x.MediaID == "card1" && x.TransportMedia == MCTransportTypes.SmartCard);
        Assert.Contains(media, x => x.MediaID == "stick1" && x.TransportMedia == MCTransportTypes.MemoryCard);
    }

    [Fact]
    public void AnUnreachableServiceGivesAnEmptyListAndIsLogged()
    {
        List<MediaDescriptor> media;

        using (TestMedia.TraceCapture log = new TestMedia.TraceCapture())
        {
            TestMedia.SetSetting("MediaControllerRoot", Path.Combine(this.root, "missing"));
            Assert.Equal(MediaControllerStatus.StatusChippedFatalError, MediaControllerUtilities.WhatMediaReadersArePresent(out media));
            Assert.Empty(media);
            Assert.Contains("Error initializing the MediaController", log.Text.ToString());

            TestMedia.SetSetting("MediaControllerRoot", null);
            Assert.Equal(MediaControllerStatus.StatusChippedFatalError, MediaControllerUtilities.WhatMediaReadersArePresent(out media));
            Assert.Empty(media);
        }
    }

    [Fact]
    public void SettingsAreReadFromMemoryAndSmartCardsOnly()
    {
        MediaDescriptor card = TestMedia.AddMedium(this.root, MCTransportTypes.SmartCard, "card1");
        MediaController.Factory().WriteSettings("card1", new List<Setting> { new Setting { Type = MediaControllerSettingType.HardwareSettings, Value = new byte[] { 1, 2 }, ConfigID = 7 } }, true);
        List<Setting> settings;

        Assert.Equal(MediaControllerStatus.StatusSuccess, MediaControllerUtilities.ReadSettings(card, out settings));
        Assert.Equal(new byte[] { 1, 2 }, Assert.Single(settings).Value);
        Assert.Equal(7, settings[0].ConfigID);

        Assert.Throws<EncoreNetException>(() => MediaControllerUtilities.ReadSettings(TestMedia.AddMedium(this.root, MCTransportTypes.DirectConnect, "direct"), out settings));
        Assert.Throws<EncoreNetException>(() => MediaControllerUtilities.ReadSettings(TestMedia.AddMedium(this.root, MCTransportTypes.Modem, "modem"), out settings));
        Assert.Equal(MediaControllerStatus.StatusChippedFatalError, MediaControllerUtilities.ReadSettings(TestMedia.AddMedium(this.root, MCTransportTypes.PCCard, "pccard"), out settings));
        Assert.Empty(settings);
        Assert.Throws<ArgumentNullException>(() => MediaControllerUtilities.ReadSettings(null, out settings));
    }

    [Fact]
    public void EraseRemovesTheLastDevicesData()
    {
        MediaDescriptor card = TestMedia.AddMedium(this.root, MCTransportTypes.SmartCard, "card1");
        string image = Path.Combine(this.root, "SmartCard", "card1", "card.bin");
        File.WriteAllBytes(image, new byte[] { 0, 1 });

        Assert.Equal(MediaControllerStatus.StatusSuccess, MediaControllerUtilities.Erase(card));
        Assert.False(File.Exists(image));
    }

    [Fact]
    public void MediaIsEmptyUntilItHoldsAFile()
    {
        MediaDescriptor card = TestMedia.AddMedium(this.root, MCTransportTypes.SmartCard, "card1");
        bool isEmpty;

        Assert.Equal(MediaControllerStatus.StatusSuccess, MediaControllerUtilities.IsMediaEmpty(card, out isEmpty));
        Assert.True(isEmpty);

        File.WriteAllBytes(Path.Combine(this.root, "SmartCard", "card1", "card.bin"), new byte[] { 0 });
        Assert.Equal(MediaControllerStatus.StatusSuccess, MediaControllerUtilities.IsMediaEmpty(card, out isEmpty));
        Assert.False(isEmpty);
    }

    [Fact]
    public void InitializeWritesTheMediaFileAndUninitializeRemovesIt()
    {
        MediaDescriptor stick = TestMedia.AddMedium(this.root, MCTransportTypes.MemoryCard, "stick1");
        string mediaFile = Path.Combine(this.root, "MemoryCard", "stick1", "CPAP.media");

        Assert.Equal(MediaControllerStatus.StatusSuccess, MediaControllerUtilities.UninitializeMedia(stick, DeviceMediaClass.CPAP));
        Assert.Empty(Directory.GetFileSystemEntries(Path.GetDirectoryName(mediaFile)));

        Assert.Equal(MediaControllerStatus.StatusSuccess, MediaControllerUtilities.InitializeMedia(stick, DeviceMediaClass.CPAP));
        Assert.True(File.Exists(mediaFile));

        Assert.Equal(MediaControllerStatus.StatusSuccess, MediaControllerUtilities.UninitializeMedia(stick, DeviceMediaClass.CPAP));
        Assert.False(File.Exists(mediaFile));
    }

    [Fact]
    public void ContentIsCopiedAsASmartCardImageOrTheDeviceFolders()
    {
        MediaDescriptor card = TestMedia.AddMedium(this.root, MCTransportTypes.SmartCard, "card1");
        MediaDescriptor stick = TestMedia.AddMedium(this.root, MCTransportTypes.MemoryCard, "stick1");
        File.WriteAllBytes(Path.Combine(this.root, "SmartCard", "card1", "card.bin"), new byte[] { 0, 1, 0 });
        TestMedia.WriteDevice(Path.Combine(this.root, "MemoryCard", "stick1"), "device1", new byte[] { 9 });
        string dataPath = Path.Combine(this.root, "copy");

        Assert.Equal(MediaControllerStatus.StatusSuccess, MediaControllerUtilities.CopyMediaContent(card, dataPath));
        Assert.Equal(new byte[] { 0, 1, 0 }, File.ReadAllBytes(Path.Combine(dataPath, "SmartCard.bin")));

        Assert.Equal(MediaControllerStatus.StatusSuccess, MediaControllerUtilities.CopyMediaContent(stick, dataPath));
        Assert.Equal(new byte[] { 9 }, File.ReadAllBytes(Path.Combine(dataPath, "device1", "NoSmartcardMediaOutputDirectiveSessionData.udf")));
    }
}
