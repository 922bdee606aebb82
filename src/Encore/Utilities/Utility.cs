namespace Encore.Utilities
{
    using System;

    /// <summary>
    /// General conversions
    /// </summary>
    public static class Utility
    {
        /// <summary>
        /// Returns the enum member of that exact name
        /// </summary>
        /// <typeparam name="T">The enum type</typeparam>
        /// <param name="value">The member's name</param>
        /// <returns>The member; an empty or unknown name throws ArgumentException</returns>
        public static T EnumTypeTo<T>(string value) where T : struct
        {
            if (!Enum.IsDefined(typeof(T), value))
            {
                throw new ArgumentException(String.Format("'{0}' is not a member of {1}.", value, typeof(T).Name), "value");
            }

            return (T)Enum.Parse(typeof(T), value, false);
        }
    }
}
