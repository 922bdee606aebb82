// Part of the stand-in for the smart-card service: the descriptors, statuses and kinds it deals in.
namespace Encore.MediaController
{
    public enum MediaControllerStatus
    {
        StatusSuccess,
        StatusChippedFatalError
    }

    public enum MCTransportTypes
    {
        MemoryCard,
        SmartCard,
        DirectConnect,
        Modem,
        PCCard,
        UDPNetwork,
        Emulated,
        Simulated
    }

    /// <summary>
    /// The class of patient device a medium is initialized for
    /// </summary>
    public enum DeviceMediaClass
    {
        CPAP,
        BiLevel
    }

    public enum MediaControllerLogType
    {
        NoSmartcardMediaOutputDirectiveSessionData
    }

    public class MediaDescriptor
    {
        public string MediaID { get; set; }

        public MCTransportTypes TransportMedia { get; set; }
    }

    public class LogContainer
    {
        public byte[] Data { get; set; }
    }
}

namespace Encore.MediaController.Common
{
    public enum MediaControllerSettingType
    {
        HardwareSettings,
        PreemptiveMessageStructure,
        UserTextMessageStructure
    }

    public class Setting
    {
        public MediaControllerSettingType Type { get; set; }

        public byte[] Value { get; set; }

        public bool UseOnce { get; set; }

        public int ConfigID { get; set; }
    }
}

namespace Encore.Exception
{
    /// <summary>
    /// Raised when the card service can't be reached or a transport is not supported
    /// </summary>
    public class EncoreNetException : System.Exception
    {
        public EncoreNetException(string message)
            : base(message)
        {
        }
    }
}
