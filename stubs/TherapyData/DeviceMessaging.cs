// Part of the small working replacement for the therapy-data library: the device message settings and packets.
namespace Zentevik.Obtedex.TherapyDataContainers.Base
{
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// A device message setting: id byte, length byte, value
    /// </summary>
    public abstract class BaseSetting
    {
        private readonly byte id;

        private readonly byte[] value;

        protected BaseSetting(byte id, params byte[] value)
        {
            this.id = id;
            this.value = value;
        }

        public List<byte> Encode()
        {
            List<byte> result = new List<byte> { this.id, checked((byte)this.value.Length) };
            result.AddRange(this.value);
            return result;
        }
    }

    /// <summary>
    /// A device message: length (UInt16), then its settings in constructor order
    /// </summary>
    public abstract class BaseMessage
    {
        private readonly List<BaseSetting> settings;

        protected BaseMessage(BaseSetting first, BaseSetting second, IEnumerable<BaseSetting> others)
        {
            this.settings = new List<BaseSetting> { first, second };
            this.settings.AddRange(others);
        }

        public List<byte> Encode()
        {
            List<byte> body = this.settings.SelectMany(x => x.Encode()).ToList();
            List<byte> result = new List<byte> { (byte)body.Count, (byte)(body.Count >> 8) };
            result.AddRange(body);
            return result;
        }
    }
}

namespace Zentevik.Obtedex.TherapyDataContainers.DeviceMessaging
{
    using System.Collections.Generic;
    using System.Linq;

    using Zentevik.Obtedex.TherapyDataContainers.Base;

    public enum DateTimeFormat
    {
        AbsoluteCTime
    }

    public static class Common
    {
        /// <summary>
        /// The device counts a message's repeats after its first showing
        /// </summary>
        public const int AdjustRecurrenceCount = -1;
    }

    /// <summary>
    /// A message packet: its header settings, then its messages
    /// </summary>
    public abstract class MessagePacket
    {
        private readonly List<BaseSetting> header;

        private readonly List<BaseMessage> messages;

        protected MessagePacket(IEnumerable<BaseSetting> header, List<BaseMessage> messages)
        {
            this.header = header.ToList();
            this.messages = messages;
        }

        public IList<byte> Encode()
        {
            return this.header.SelectMany(x => x.Encode()).Concat(this.messages.SelectMany(x => x.Encode())).ToList();
        }
    }
}

namespace Zentevik.Obtedex.TherapyDataContainers.DeviceMessaging.Settings
{
    using System.Linq;
    using System.Text;

    using Zentevik.Obtedex.TherapyDataContainers.Base;

    public class GlobalControlSetting : BaseSetting
    {
        public GlobalControlSetting(DeviceMessaging.DateTimeFormat timeFormat, uint messageCount)
            : base(0x01, new byte[] { (byte)timeFormat }.Concat(Conversions.UInt32Bytes(messageCount)).ToArray())
        {
        }
    }

    public class EraseFactoryMessagesSetting : BaseSetting
    {
        public EraseFactoryMessagesSetting()
            : base(0x02)
        {
        }
    }

    public class DateTimeSetting : BaseSetting
    {
        public DateTimeSetting(uint ctime)
            : base(0x03, Conversions.UInt32Bytes(ctime))
        {
        }
    }

    public class RepetitionSetting : BaseSetting
    {
        public RepetitionSetting(uint intervalDays, uint count)
            : base(0x04, Conversions.UInt32Bytes(intervalDays).Concat(Conversions.UInt32Bytes(count)).ToArray())
        {
        }
    }

    public class MessageTemplateIDSetting : BaseSetting
    {
        public MessageTemplateIDSetting(int templateID)
            : base(0x05, Conversions.UInt32Bytes((uint)templateID))
        {
        }
    }

    public class CannedMessageControlSetting : BaseSetting
    {
        public CannedMessageControlSetting(bool preemptive)
            : base(0x06, preemptive ? (byte)1 : (byte)0)
        {
        }
    }

    public class CustomMessageControlSetting : BaseSetting
    {
        public CustomMessageControlSetting()
            : base(0x07)
        {
        }
    }

    public class MessageTextSetting : BaseSetting
    {
        public MessageTextSetting(string text)
            : base(0x08, Encoding.UTF8.GetBytes(text))
        {
        }
    }

    public class NumberOfMessagesSetting : BaseSetting
    {
        public NumberOfMessagesSetting(int count)
            : base(0x09, Conversions.UInt32Bytes((uint)count))
        {
        }
    }
}

namespace Zentevik.Obtedex.TherapyDataContainers.DeviceMessaging.CannedMessages
{
    using System.Collections.Generic;

    using Zentevik.Obtedex.TherapyDataContainers.Base;
    using Zentevik.Obtedex.TherapyDataContainers.DeviceMessaging.Settings;

    public class CannedMessage : BaseMessage
    {
        public CannedMessage(MessageTemplateIDSetting templateID, CannedMessageControlSetting control, List<BaseSetting> settings)
            : base(templateID, control, settings)
        {
        }
    }

    public class CustomMessage : BaseMessage
    {
        public CustomMessage(CustomMessageControlSetting control, MessageTextSetting text, List<BaseSetting> settings)
            : base(control, text, settings)
        {
        }
    }

    public class CannedMessagePacket : MessagePacket
    {
        public CannedMessagePacket(GlobalControlSetting globalControl, List<BaseMessage> messages)
            : base(new BaseSetting[] { globalControl }, messages)
        {
        }

        public CannedMessagePacket(GlobalControlSetting globalControl, EraseFactoryMessagesSetting eraseFactoryMessages, List<BaseMessage> messages)
            : base(new BaseSetting[] { globalControl, eraseFactoryMessages }, messages)
        {
        }
    }
}

namespace Zentevik.Obtedex.TherapyDataContainers.DeviceMessaging.CustomMessages
{
    using System.Collections.Generic;

    using Zentevik.Obtedex.TherapyDataContainers.Base;
    using Zentevik.Obtedex.TherapyDataContainers.DeviceMessaging.Settings;

    public class CustomMessagePacket : MessagePacket
    {
        public CustomMessagePacket(NumberOfMessagesSetting numberOfMessages, List<BaseMessage> messages)
            : base(new BaseSetting[] { numberOfMessages }, messages)
        {
        }
    }
}
