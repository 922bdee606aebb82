/*
 * Holds five independent address fields, which LocalizationFormatUtilities.GetFormattedAddress
 * arranges into three display lines.
 */
namespace Encore.DataContainers
{
    /// <summary>
    /// A postal address
    /// </summary>
    public class AddressData
    {
        public string Address1 { get; set; }

        public string Address2 { get; set; }

        public string City { get; set; }

        public string State { get; set; }

        public string PostalCode { get; set; }
    }
}
