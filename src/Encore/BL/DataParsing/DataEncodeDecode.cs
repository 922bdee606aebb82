namespace Encore.BL.DataParsing
{
    using System.Collections.Generic;

    using Encore.DeviceManagement.Contract;
    using Encore.MediaController.Common;

    using Zentevik.Obtedex.TherapyDataContainers.DataParsing.UDF;

    /// <summary>
    /// Encodes data for the device's UDF format
    /// </summary>
    public static class DataEncodeDecode
    {
        /// <summary>
        /// Wraps an encoded message packet in a UDF set-config packet
        /// </summary>
        /// <param name="payload">The encoded messages</param>
        /// <param name="settingType">The setting type, which gives the config ID</param>
        /// <param name="deviceFeatureInfo">What the device supports</param>
        /// <param name="packet">The set-config packet</param>
        /// <param name="configId">The config ID of the packet</param>
        /// <returns>False when the device does not take patient messages</returns>
        public static bool EncodeMessagesIntoUDFSetConfigPacket(List<byte> payload, MediaControllerSettingType settingType, DeviceFeatureInfo deviceFeatureInfo, out List<byte> packet, out int configId)
        {
            packet = null;
            configId = -1;

            if (!deviceFeatureInfo.SupportsPatientMessages)
            {
                return false;
            }

            configId = (int)settingType;
            packet = UDFPacket.BuildSetConfig(configId, payload);

            return true;
        }
    }
}
