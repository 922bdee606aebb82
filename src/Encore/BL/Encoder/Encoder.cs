namespace Encore.BL.Encoder
{
    using System;
    using System.Collections.Generic;
    using System.Text;

    using Encore.DataContainers.Prescription;
    using Encore.MediaController;
    using Encore.MediaController.Common;

    using Zentevik.Obtedex.TherapyDataContainers.DataParsing.UDF;

    /// <summary>
    /// Encodes prescription settings into a media controller setting
    /// </summary>
    public static class Encoder
    {
        /// <summary>
        /// Encodes each setting as its ID, then its value, each a length byte and the bytes
        /// </summary>
        /// <param name="deviceRxData">The settings to encode</param>
        /// <param name="model">The device model</param>
        /// <param name="settingType">The type of the setting to create</param>
        /// <param name="transportType">The media the setting goes to; a memory card gets a UDF set-config packet</param>
        /// <returns>The encoded setting</returns>
        public static Setting EncodeSettings(DeviceRxData deviceRxData, string model, MediaControllerSettingType settingType, MCTransportTypes transportType)
        {
            List<byte> value = new List<byte>();

            foreach (IDictionary<string, DeviceRxSetting> settings in deviceRxData.DeviceRxSettings)
            {
                foreach (DeviceRxSetting setting in settings.Values)
                {
                    if (setting.ValueType != typeof(Guid))
                    {
                        throw new NotSupportedException(String.Format("Settings of type {0} can't be encoded.", setting.ValueType));
                    }

                    AddField(value, Encoding.UTF8.GetBytes(setting.ID));
                    AddField(value, ((Guid)setting.CurrentValue).ToByteArray());
                }
            }

            Setting result = new Setting();
            result.Type = settingType;
            result.Value = (transportType == MCTransportTypes.MemoryCard ? UDFPacket.BuildSetConfig((int)settingType, value) : value).ToArray();

            return result;
        }

        private static void AddField(List<byte> value, byte[] field)
        {
            value.Add(checked((byte)field.Length));
            value.AddRange(field);
        }
    }
}
