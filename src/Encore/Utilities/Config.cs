namespace Encore.Utilities
{
    using System.Configuration;

    /// <summary>
    /// Reads the settings of the running program's .config file
    /// </summary>
    public static class Config
    {
        /// <summary>
        /// Returns the appSettings value of a key
        /// </summary>
        /// <param name="key">The setting's key</param>
        /// <returns>The value, or null when the setting is absent</returns>
        public static string GetString(string key)
        {
            return ConfigurationManager.AppSettings[key];
        }
    }
}
