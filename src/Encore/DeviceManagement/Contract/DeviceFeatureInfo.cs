namespace Encore.DeviceManagement.Contract
{
    /// <summary>
    /// What a device model supports
    /// </summary>
    public class DeviceFeatureInfo
    {
        public bool SupportsPatientMessages { get; set; }
    }
}
