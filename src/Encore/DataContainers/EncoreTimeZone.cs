namespace Encore.DataContainers
{
    /// <summary>
    /// A time zone with its offset from UTC
    /// </summary>
    public class EncoreTimeZone
    {
        public EncoreTimeZone(int id, string name, double hourOffset)
        {
            this.ID = id;
            this.Name = name;
            this.HourOffset = hourOffset;
        }

        public int ID { get; private set; }

        public string Name { get; private set; }

        public double HourOffset { get; private set; }
    }
}
