namespace Encore.DataContainers
{
    /// <summary>
    /// The outcome of reading a device's therapy data
    /// </summary>
    public enum DeviceDataUploadStatus
    {
        UploadInsertStatusInsertSuccess,
        UploadInsertStatusInsertSuccessWithExceptions,
        UploadInsertStatusInsertFailure,
        UploadInsertStatusInsertDataNotForPatient,
        UploadInsertStatusInsertDuplicateData
    }
}
