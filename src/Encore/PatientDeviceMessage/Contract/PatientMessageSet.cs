namespace Encore.PatientDeviceMessage.Contract
{
    using System.Collections.Generic;

    /// <summary>
    /// The messages to send to a patient's device
    /// </summary>
    public class PatientMessageSet
    {
        public PatientMessageSet()
        {
            this.Messages = new List<Message>();
            this.MessageInteraction = new MessageInteraction();
        }

        public List<Message> Messages { get; set; }

        public MessageInteraction MessageInteraction { get; set; }
    }

    /// <summary>
    /// How the device treats the messages it already holds
    /// </summary>
    public class MessageInteraction
    {
        public bool ClearFactoryMessages { get; set; }
    }
}
