namespace Encore.PatientDeviceMessage.Contract
{
    using System;

    public enum MessageState
    {
        Active,
        Inactive
    }

    public enum MessageType
    {
        Templated,
        Custom
    }

    /// <summary>
    /// How often a message recurs; the value is the interval's length in days
    /// </summary>
    public enum MessageIntervalDays
    {
        Once = 0,
        Daily = 1,
        Weekly = 7
    }

    /// <summary>
    /// A message shown to the patient by the device
    /// </summary>
    public class Message
    {
        public MessageState MessageState { get; set; }

        public MessageType MessageType { get; set; }

        public DateTime EffectiveDate { get; set; }

        public MessageIntervalDays RecurrenceInterval { get; set; }

        public int RecurrenceCount { get; set; }

        /// <summary>
        /// The template of a templated message
        /// </summary>
        public int? MessageID { get; set; }

        public bool PreemptiveMessage { get; set; }

        public string MessageText { get; set; }
    }
}
