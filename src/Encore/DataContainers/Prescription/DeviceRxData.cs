namespace Encore.DataContainers.Prescription
{
    using System.Collections.Generic;

    /// <summary>
    /// A device's prescription: groups of settings keyed by their IDs
    /// </summary>
    public class DeviceRxData
    {
        public DeviceRxData()
        {
            this.DeviceRxSettings = new List<IDictionary<string, DeviceRxSetting>>();
        }

        public List<IDictionary<string, DeviceRxSetting>> DeviceRxSettings { get; private set; }
    }
}
