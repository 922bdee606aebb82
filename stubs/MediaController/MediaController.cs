// Stand-in for the smart-card service and its card readers (a device). Each medium is a folder,
// <MediaControllerRoot>/<MCTransportTypes name>/<media id>/; the README gives its layout.
namespace Encore.MediaController
{
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using System.IO;
    using System.Linq;

    using Encore.Exception;
    using Encore.MediaController.Common;

    /// <summary>
    /// The card service: reads and writes the media found under the MediaControllerRoot folder
    /// </summary>
    public class MediaController
    {
        #region Constants

        private const string SMARTCARD_IMAGE_FILENAME = "card.bin";

        private const string DEVICE_FILENAME = "device.txt";

        private const string SETTINGS_FILENAME = "settings.bin";

        #endregion

        private readonly string root;

        private MediaController(string root)
        {
            this.root = root;
        }

        /// <summary>
        /// Connects to the service; throws EncoreNetException when its media folder is not there
        /// </summary>
        public static MediaController Factory()
        {
            string root = ConfigurationManager.AppSettings["MediaControllerRoot"];

            if (String.IsNullOrEmpty(root) || !Directory.Exists(root))
            {
                throw new EncoreNetException("The card service can't be reached: no media folder '" + root + "'.");
            }

            return new MediaController(root);
        }

        public MediaControllerStatus WhatMediaReadersArePresent(out List<MediaDescriptor> currentAvaliableMedia)
        {
            currentAvaliableMedia = new List<MediaDescriptor>();

            foreach (MCTransportTypes transport in Enum.GetValues(typeof(MCTransportTypes)))
            {
                string transportFolder = Path.Combine(this.root, transport.ToString());

                if (Directory.Exists(transportFolder))
                {
                    currentAvaliableMedia.AddRange(Directory.GetDirectories(transportFolder).OrderBy(x => x).Select(
                        x => new MediaDescriptor { MediaID = Path.GetFileName(x), TransportMedia = transport }));
                }
            }

            return MediaControllerStatus.StatusSuccess;
        }

        public MediaControllerStatus IsMediaEmpty(string mediaID, out bool isEmpty)
        {
            string medium = this.FindMedium(mediaID);
            isEmpty = medium != null && !Directory.EnumerateFiles(medium, "*", SearchOption.AllDirectories).Any();

            return medium != null ? MediaControllerStatus.StatusSuccess : MediaControllerStatus.StatusChippedFatalError;
        }

        public MediaControllerStatus InitializeMedia(string mediaID, DeviceMediaClass deviceMediaClass)
        {
            string medium = this.FindMedium(mediaID);

            if (medium == null)
            {
                return MediaControllerStatus.StatusChippedFatalError;
            }

            File.WriteAllText(Path.Combine(medium, deviceMediaClass + ".media"), deviceMediaClass.ToString());
            return MediaControllerStatus.StatusSuccess;
        }

        public MediaControllerStatus UninitializeMedia(string mediaID, DeviceMediaClass deviceMediaClass)
        {
            string medium = this.FindMedium(mediaID);
            string mediaFile = medium == null ? null : Path.Combine(medium, deviceMediaClass + ".media");

            if (mediaFile == null || !File.Exists(mediaFile))
            {
                return MediaControllerStatus.StatusChippedFatalError;
            }

            File.Delete(mediaFile);
            return MediaControllerStatus.StatusSuccess;
        }

        /// <summary>
        /// Deletes the last device's data: a smart card's image, a memory card's device folders
        /// </summary>
        public MediaControllerStatus EraseLastUsedDevice(string mediaID)
        {
            return this.ForLastDevice(mediaID, File.Delete, x => Directory.Delete(x, true));
        }

        /// <summary>
        /// Copies a smart card's image to the file path, or a memory card's device folders into the folder path
        /// </summary>
        public MediaControllerStatus CopyLastDeviceImage(string mediaID, string path)
        {
            return this.ForLastDevice(
                mediaID,
                image =>
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
                    File.Copy(image, path, true);
                },
                deviceFolder =>
                {
                    string target = Directory.CreateDirectory(Path.Combine(path, Path.GetFileName(deviceFolder))).FullName;

                    foreach (string file in Directory.GetFiles(deviceFolder))
                    {
                        File.Copy(file, Path.Combine(target, Path.GetFileName(file)), true);
                    }
                });
        }

        /// <summary>
        /// Reads a device's log and identity from a copy of a memory card's device folders
        /// </summary>
        public MediaControllerStatus ReadLog(string dataPath, string deviceIdentifier, MediaControllerLogType logType, int index, out LogContainer log, out string modelNumber, out string serialNumber, out string firmwareVersion)
        {
            string deviceFolder = Path.Combine(dataPath, deviceIdentifier);
            string deviceFile = Path.Combine(deviceFolder, DEVICE_FILENAME);
            string logFile = Path.Combine(deviceFolder, logType + ".udf");
            string[] device = File.Exists(deviceFile) ? File.ReadAllLines(deviceFile) : new string[0];

            log = null;
            modelNumber = serialNumber = firmwareVersion = null;

            if (device.Length < 3 || !File.Exists(logFile))
            {
                return MediaControllerStatus.StatusChippedFatalError;
            }

            modelNumber = device[0];
            serialNumber = device[1];
            firmwareVersion = device[2];
            log = new LogContainer { Data = File.ReadAllBytes(logFile) };
            return MediaControllerStatus.StatusSuccess;
        }

        /// <summary>
        /// Stores settings on the medium; with replaceSameType a stored setting of the same type is replaced
        /// </summary>
        public MediaControllerStatus WriteSettings(string mediaID, List<Setting> settings, bool replaceSameType)
        {
            List<Setting> stored;
            string medium = this.FindMedium(mediaID);

            if (medium == null)
            {
                return MediaControllerStatus.StatusChippedFatalError;
            }

            if (this.ReadSettings(mediaID, out stored) != MediaControllerStatus.StatusSuccess)
            {
                stored = new List<Setting>();
            }

            if (replaceSameType)
            {
                stored.RemoveAll(x => settings.Any(y => y.Type == x.Type));
            }

            stored.AddRange(settings);

            using (BinaryWriter writer = new BinaryWriter(File.Create(Path.Combine(medium, SETTINGS_FILENAME))))
            {
                foreach (Setting setting in stored)
                {
                    writer.Write((int)setting.Type);
                    writer.Write(setting.UseOnce);
                    writer.Write(setting.ConfigID);
                    writer.Write(setting.Value.Length);
                    writer.Write(setting.Value);
                }
            }

            return MediaControllerStatus.StatusSuccess;
        }

        public MediaControllerStatus ReadSettings(string mediaID, out List<Setting> settings)
        {
            string medium = this.FindMedium(mediaID);
            string settingsFile = medium == null ? null : Path.Combine(medium, SETTINGS_FILENAME);

            settings = new List<Setting>();

            if (settingsFile == null || !File.Exists(settingsFile))
            {
                return MediaControllerStatus.StatusChippedFatalError;
            }

            using (BinaryReader reader = new BinaryReader(File.OpenRead(settingsFile)))
            {
                while (reader.BaseStream.Position < reader.BaseStream.Length)
                {
                    Setting setting = new Setting();
                    setting.Type = (MediaControllerSettingType)reader.ReadInt32();
                    setting.UseOnce = reader.ReadBoolean();
                    setting.ConfigID = reader.ReadInt32();
                    setting.Value = reader.ReadBytes(reader.ReadInt32());
                    settings.Add(setting);
                }
            }

            return MediaControllerStatus.StatusSuccess;
        }

        /// <summary>
        /// Hands on the last device's data: a smart card's image file, or each of a memory card's device folders
        /// </summary>
        private MediaControllerStatus ForLastDevice(string mediaID, Action<string> image, Action<string> deviceFolder)
        {
            MCTransportTypes transport;
            string medium = this.FindMedium(mediaID, out transport);
            string imageFile = medium == null ? null : Path.Combine(medium, SMARTCARD_IMAGE_FILENAME);
            string[] deviceFolders = medium == null || transport == MCTransportTypes.SmartCard ? new string[0] : Directory.GetDirectories(medium);

            if (imageFile != null && transport == MCTransportTypes.SmartCard && File.Exists(imageFile))
            {
                image(imageFile);
                return MediaControllerStatus.StatusSuccess;
            }

            foreach (string folder in deviceFolders)
            {
                deviceFolder(folder);
            }

            return deviceFolders.Length > 0 ? MediaControllerStatus.StatusSuccess : MediaControllerStatus.StatusChippedFatalError;
        }

        private string FindMedium(string mediaID)
        {
            MCTransportTypes transport;
            return this.FindMedium(mediaID, out transport);
        }

        private string FindMedium(string mediaID, out MCTransportTypes transport)
        {
            List<MediaDescriptor> media;
            this.WhatMediaReadersArePresent(out media);
            MediaDescriptor medium = media.FirstOrDefault(x => x.MediaID == mediaID);

            transport = medium == null ? default(MCTransportTypes) : medium.TransportMedia;
            return medium == null ? null : Path.Combine(this.root, transport.ToString(), mediaID);
        }
    }
}
