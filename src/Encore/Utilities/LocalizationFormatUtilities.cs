namespace Encore.Utilities
{
    using System;

    using Encore.DataContainers;

    /// <summary>
    /// Formats names and addresses for display
    /// </summary>
    public static class LocalizationFormatUtilities
    {
        /// <summary>
        /// Returns the full name template, last name first: {0} first, {1} middle, {2} last
        /// </summary>
        public static string GetFullNameTemplateLastFirstMiddle()
        {
            return "{2}, {0} {1}";
        }

        /// <summary>
        /// Fills a full name template
        /// </summary>
        /// <returns>The name, without outer spaces</returns>
        public static string GetFormattedFullName(string firstName, string middleName, string lastName, string template)
        {
            return String.Format(template, firstName, middleName, lastName).Trim();
        }

        /// <summary>
        /// Returns the address lines: Address1, Address2 and "City, State PostalCode"
        /// </summary>
        /// <param name="address">The address</param>
        /// <returns>The lines; a missing field gives an empty line, never null</returns>
        public static string[] GetFormattedAddress(AddressData address)
        {
            return new string[]
            {
                address.Address1 ?? String.Empty,
                address.Address2 ?? String.Empty,
                String.Format("{0}, {1} {2}", address.City, address.State, address.PostalCode)
            };
        }
    }
}
