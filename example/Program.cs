/*
 * Drives the media workflow from the console. The list of media from MediaControllerUtilities
 * feeds a copy of each medium into a folder named by its media ID under Utilities.DataFolderPath.
 * Each copy that succeeds is then read back according to its transport. A smart card copy is read
 * once, as a single SmartCard.bin image with no device identifier. Any other transport is read
 * once per device subfolder found in the copy.
 */
namespace EncoreLite.Example
{
    using System;
    using System.Collections.Generic;
    using System.IO;

    using Encore.DataContainers;
    using Encore.MediaController;

    using EncoreLite.Infrastructure;

    using Zentevik.Obtedex.TherapyDataContainers.PTD;

    /// <summary>
    /// Lists the media present, copies each into the data folder and reads its therapy data
    /// </summary>
    internal static class Program
    {
        private static int Main()
        {
            List<MediaDescriptor> media;
            MediaControllerStatus status = MediaControllerUtilities.WhatMediaReadersArePresent(out media);
            Console.WriteLine("{0} media present ({1})", media.Count, status);

            foreach (MediaDescriptor medium in media)
            {
                string copy = Path.Combine(Utilities.DataFolderPath, medium.MediaID);
                MediaControllerStatus copyStatus = MediaControllerUtilities.CopyMediaContent(medium, copy);
                Console.WriteLine("{0} {1}: copied to {2} ({3})", medium.TransportMedia, medium.MediaID, copy, copyStatus);

                // A copy that fails is printed with its status and is not read.
                if (copyStatus == MediaControllerStatus.StatusSuccess && medium.TransportMedia == MCTransportTypes.SmartCard)
                {
                    Read(Path.Combine(copy, "SmartCard.bin"), medium.TransportMedia, null);
                }
                else if (copyStatus == MediaControllerStatus.StatusSuccess)
                {
                    foreach (string deviceFolder in Directory.GetDirectories(copy))
                    {
                        // Read gets the copy root and the subfolder's bare name, not the full
                        // subfolder path.
                        Read(copy, medium.TransportMedia, Path.GetFileName(deviceFolder));
                    }
                }
            }

            // Only the listing status sets the exit code, so copy and read failures still return 0
            // when listing succeeded.
            return status == MediaControllerStatus.StatusSuccess ? 0 : 1;
        }

        private static void Read(string dataPath, MCTransportTypes transport, string deviceIdentifier)
        {
            PatientTherapyDeviceData ptd;
            byte[] data;
            DeviceDataUploadStatus status = MediaControllerUtilities.ReadCardDataFromDisk(dataPath, transport, deviceIdentifier, out ptd, out data);

            // The reader's ptd is null-checked field by field, so a null result prints blank
            // serial and model and 0 sessions instead of throwing.
            Console.WriteLine("  {0}: serial {1}, model {2}, {3} sessions", status, ptd == null ? null : ptd.SerialNumber, ptd == null ? null : ptd.ModelNumber, ptd == null ? 0 : ptd.Sessions.Count);

            // The device reset time is asked only of memory cards, and only when raw bytes came
            // back from the read.
            if (transport == MCTransportTypes.MemoryCard && data != null)
            {
                Console.WriteLine("  device reset: {0:u}", MediaControllerUtilities.DeviceReset(data));
            }
        }
    }
}
