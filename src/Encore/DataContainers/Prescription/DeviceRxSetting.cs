namespace Encore.DataContainers.Prescription
{
    using System;

    /// <summary>
    /// One prescription setting of a device
    /// </summary>
    public class DeviceRxSetting
    {
        public Type ValueType { get; set; }

        public string ID { get; set; }

        public object CurrentValue { get; set; }
    }
}
