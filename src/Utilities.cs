/*
 * Static helpers that work out where the application's data and definition files live, and read
 * the machine's time zone and country. They also format names and addresses, convert between raw
 * timestamps and therapy dates, and export section reports to PDF or Excel. The data folder comes
 * from the "StorageLocation" config value, which may be a keyword or a literal path. The
 * definition folders are always resource templates filled with the directory of the assembly
 * holding this class. The country lookup goes through kernel32 geo calls and falls back to USA on
 * any failure.
 */
using System;
using System.Text;
using System.Reflection;
using System.Runtime.InteropServices;
using System.IO;

using Encore.Logger;
using Encore.Utilities;
using Encore.Security;
using Encore.DataContainers;

using GrapeCity.ActiveReports;
using GrapeCity.ActiveReports.Export.Pdf.Section;
using GrapeCity.ActiveReports.Export.Excel.Section;

namespace EncoreLite.Infrastructure
{
    public static class Utilities
    {
        #region API

        #region Constants

        /// <summary>
        /// The storage keywords are compared against the trimmed, upper-cased config value, so they
        /// must stay upper case or no keyword will ever match.
        /// </summary>
        private const string STORAGELOCATION_PROGRAMFOLDER = "PROGRAMFOLDER";

        private const string STORAGELOCATION_APPLICATIONDATA = "APPLICATIONDATA";

        private const string STORAGELOCATION_LOCALAPPLICATIONDATA = "LOCALAPPLICATIONDATA";

        private const string STORAGELOCATION_COMMONAPPLICATIONDATA = "COMMONAPPLICATIONDATA";

        private const int MINIMUM_HOURS = 4;

        /// <summary>
        /// Hour at which a therapy day begins; ToTherapyDate and ToRawDateTime shift by this so
        /// that a day runs from noon to noon instead of midnight to midnight.
        /// </summary>
        private const int START_OF_DAY_HOUR = 12;

        /// <summary>
        /// GEO_* values are passed as the geoType argument of GetGeoInfo to choose which piece of
        /// geographic data it writes into the buffer.
        /// </summary>
        private const int GEO_NATION = 0x0001;

        private const int GEO_LATITUDE = 0x0002;

        private const int GEO_LONGITUDE = 0x0003;

        private const int GEO_ISO2 = 0x0004;

        private const int GEO_ISO3 = 0x0005;

        private const int GEO_RFC1766 = 0x0006;

        private const int GEO_LCID = 0x0007;

        private const int GEO_FRIENDLYNAME = 0x0008;

        private const int GEO_OFFICIALNAME = 0x0009;

        private const int GEO_TIMEZONES = 0x000A;

        private const int GEO_OFFICIALLANGUAGES = 0x000B;

        /// <summary>
        /// Passed to GetUserGeoID to ask for the user's geo id at the level given; Nation is the
        /// level used below.
        /// </summary>
        private enum GeoClass : int
        {
            Nation  = 16,
            Region  = 14
        }

        #endregion

        #region Unmanaged Functions

        [DllImport("kernel32.dll", ExactSpelling = true, SetLastError = true)]
        private static extern int GetUserGeoID(GeoClass geoClass);

        [DllImport("kernel32.dll")]
        private static extern int GetUserDefaultLCID();

        /// <summary>
        /// Writes at most cchData characters of the requested geo data into lpGeoData, localized
        /// for langid.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern int GetGeoInfo(int geoid, int geoType, StringBuilder lpGeoData, int cchData, int langid);

        #endregion

        #region Managed Methods

        /// <summary>
        /// Resolves the root data folder on every read. A keyword selects a special folder combined
        /// with the project name, and any other value is treated as a directory path.
        /// </summary>
        public static string DataFolderPath
        {
            get
            {
                string result = String.Empty;

                // Fallback used when there is no entry assembly, for example when managed code is
                // hosted from unmanaged code.
                string projectName = "EncoreBasic";

                // Expected Behavior: Use Assembly Name
                // Observed Behavior: EncoreViewer.DataUpgrade appears as entry assembly name when Upgrade UI is shown
                Assembly entryAssembly = Assembly.GetEntryAssembly();

                if (entryAssembly != null)
                {
                    projectName = entryAssembly.GetName().Name;

                    // Upgrade UI shows EncoreViewer.DataUpgrade as entry assembly.
                    // Ignore .DataUpgrade for Encore Data Folder
                    // Expected Behavior: Use Assembly Name
                    // Observed Behavior: EncoreViewer.DataUpgrade appears as entry assembly name when Upgrade UI is shown
                    if (projectName == "EncoreViewer.DataUpgrade")
                    {
                        projectName = "EncoreViewer";
                    }
                }

                // A missing or empty setting falls back to the local application data folder.
                string storageLocation = Config.GetString("StorageLocation");

                if(String.IsNullOrEmpty(storageLocation))
                {
                    storageLocation = STORAGELOCATION_LOCALAPPLICATIONDATA;
                }

                // Trimming and upper-casing let values such as " programfolder " match the keyword
                // constants.
                storageLocation = storageLocation.Trim();
                string upperStorageLocation = storageLocation.ToUpperInvariant();

                switch(upperStorageLocation)
                {
                    case STORAGELOCATION_PROGRAMFOLDER:
                        {
                            // This template takes only the install directory, so the project name
                            // plays no part in this case.
                            result = String.Format(Properties.Resources.StorageLocation_ProgramFolder, 
                                                                Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
                            break;
                        }

                    case STORAGELOCATION_APPLICATIONDATA:
                        {
                            result = String.Format(Properties.Resources.StorageLocation, 
                                                                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), 
                                                                projectName);
                            break;
                        }

                    case STORAGELOCATION_LOCALAPPLICATIONDATA:
                        {
                            result = String.Format(Properties.Resources.StorageLocation, 
                                                            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), 
                                                            projectName);
                            break;
                        }

                    case STORAGELOCATION_COMMONAPPLICATIONDATA:
                        {
                            result = String.Format(Properties.Resources.StorageLocation, 
                                                                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), 
                                                                projectName);
                            break;
                        }

                    default:
                        {
                            // A relative value resolves against the current working directory, not
                            // the install directory. A value holding invalid path characters makes
                            // DirectoryInfo throw, and the exception reaches the caller.
                            DirectoryInfo directory = new DirectoryInfo(storageLocation);
                            result = directory.FullName;
                            break;
                        }
                }

                return result;
            }
        }

        /// <summary>
        /// Like the other definition paths below, this ignores the StorageLocation setting and
        /// always sits under the directory of the assembly holding this class.
        /// </summary>
        public static string DeviceDefinitionPath
        {
            get
            {
                return String.Format(Properties.Resources.StorageLocation_DeviceDefinitions, Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
            }
        }

        /// <summary>
        /// Return the path to the Device Translation definitions
        /// </summary>
        public static string DeviceTranslationPath
        {
            get
            {
                return String.Format(Properties.Resources.StorageLocation_DeviceTranslations, Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
            }
        }

        /// <summary>
        /// Return the path to the Serial Number Validation definitions
        /// </summary>
        public static string SerialNumberValidationDefinitionPath
        {
            get
            {
                return String.Format(Properties.Resources.StorageLocation_SerialNumberValidationDefinitions, Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
            }
        }

        /// <summary>
        /// Same pattern as the other definition paths: a resource template filled with the
        /// assembly's directory.
        /// </summary>
        public static string PatientMessaegesDefinitionPath
        {
            get
            {
                return String.Format(Properties.Resources.StorageLocation_PatientMessages, Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
            }
        }

        /// <summary>
        /// Return the path to Encoding definitions
        /// </summary>
        public static string EncodingDefinition
        {
            get
            {
                return String.Format(Properties.Resources.StorageLocation_EncodingDefinitions, Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
            }
        }

        /// <summary>
        /// Return the folder path to Equipment MasterList definitions
        /// </summary>
        public static string EquipmentMasterListPath
        {
            get
            {
                return String.Format(Properties.Resources.StorageLocation_EquipmentMasterList, Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
            }
        }

        /// <summary>
        /// Asks the security factory for an instance on every read and returns the current
        /// identity's name.
        /// </summary>
        public static string CurrentUserName
        {
            get
            {
                SecurityBase securityBase = SecurityFactory.GetSecurityBaseInstance();
                return securityBase.CurrentIdentity.Name;
            }
        }

        /// <summary>
        /// Default Locale of the current machine running the application
        /// </summary>
        public static Country DefaultCountry
        {
            get
            {
                // Any exception, whether from the native geo lookup or from converting the code to
                // Country, falls back to USA.
                try
                {
                    string defaultCountryCode = GetMachineCurrentLocationThreeLetterISO();

                    // Converts the three-letter code returned by the lookup, such as "USA", into a
                    // Country value.
                    return Utility.EnumTypeTo<Country>(defaultCountryCode);
                }
                catch
                {
                    return Country.USA;
                }
            }
        }

        /// <summary>
        /// Get the current time zone
        /// </summary>
        public static EncoreTimeZone TimeZone
        {
            // The name depends on whether daylight saving is in effect now, and the id is always
            // 0. The offset is fractional, for example 5.5 for a zone five and a half hours ahead
            // of UTC.
            get
            {
                DateTime timeReference = DateTime.Now;
                string zoneName = String.Empty;

                if (System.TimeZone.CurrentTimeZone.IsDaylightSavingTime(timeReference))
                {
                    zoneName = System.TimeZone.CurrentTimeZone.DaylightName;
                }
                else
                {
                    zoneName = System.TimeZone.CurrentTimeZone.StandardName;
                }

                double zoneHourOffset = System.TimeZone.CurrentTimeZone.GetUtcOffset(timeReference).TotalHours;

                return new EncoreTimeZone(0, zoneName, zoneHourOffset);
            }
        }

        /// <summary>
        /// Timezone hour offset
        /// </summary>
        public static double TimeZoneOffset
        {
            // Reads the offset in effect at the moment of the call, not the offset for any date
            // being converted.
            get
            {
                DateTime timeReference = DateTime.Now;

                return System.TimeZone.CurrentTimeZone.GetUtcOffset(timeReference).TotalHours;
            }
        }

        public static int StartOfDayHour
        {
            get
            {
                return START_OF_DAY_HOUR;
            }
        }

        public static int MinimumHoursDailyUsage
        {
            get
            {
                return MINIMUM_HOURS;
            }
        }

        public static AuthenticationResult Authenticate()
        {
            SecurityBase securityBase = SecurityFactory.GetSecurityBaseInstance();
            return securityBase.Authenticate();
        }

        public static string FormatName(string firstName, string lastName)
        {
            // Middle name is always passed as empty, so only first and last name fill the
            // last-first-middle template.
            string nameTemplate = LocalizationFormatUtilities.GetFullNameTemplateLastFirstMiddle();
            return LocalizationFormatUtilities.GetFormattedFullName(firstName, String.Empty, lastName, nameTemplate);
        }

        /// <summary>
        /// Takes an AddressData object and returns it formatted as a multi-line string
        /// </summary>
        /// <param name="address">AddressData object</param>
        /// <returns>Formatted address lines joined by new lines</returns>
        public static string FormatAddress(AddressData address)
        {
            string[] strAddress = LocalizationFormatUtilities.GetFormattedAddress(address);

            // trim all lines.
            if (strAddress.Length > 0)
            {
                // Each line is trimmed before joining. An empty array gives an empty string.
                for (int idx = 0; idx < strAddress.Length; idx ++)
                {
                    // remove leading or ending white spaces
                    strAddress[idx] = strAddress[idx].Trim();
                }
            }

            return String.Join(Environment.NewLine, strAddress);
        }

        public static DateTime ToTherapyDate(DateTime rawDateTime)
        {
            // Adds the current UTC offset, subtracts the start-of-day hour, then truncates to the
            // date. Example with offset -5: 10:00 on day D becomes 10 - 17 = 17:00 on D-1, so the
            // therapy date is D-1; 20:00 on D becomes 03:00 on D, so the date is D.
            return rawDateTime.AddHours(TimeZoneOffset - StartOfDayHour).Date;
        }

        public static DateTime ToRawDateTime(DateTime therapyDate)
        {
            // Inverse of ToTherapyDate: midnight of the date plus (12 - offset) hours. With offset
            // -5, day D gives 17:00 on D, which ToTherapyDate maps back to D.
            return therapyDate.Date.AddHours(StartOfDayHour - TimeZoneOffset);
        }

        public static void SaveReportAsPDF(SectionReport report, string outputFile)
        {
            // The exporter is disposed in the finally block even if setting options or exporting
            // throws; the exception still reaches the caller.
            PdfExport pdfExport = new PdfExport();

            try
            {
                pdfExport.ImageQuality = ImageQuality.Highest;
                // 300 dpi together with highest image quality keeps embedded images sharp at the
                // cost of a larger file.
                pdfExport.ImageResolution = 300;
                pdfExport.Export(report.Document, outputFile);
            }
            finally
            {
                pdfExport.Dispose();
            }
        }

        public static void SaveReportToExcel(SectionReport report, string outputFile)
        {
            // Same dispose-in-finally pattern as the PDF export, with default exporter settings.
            XlsExport excelExport = new XlsExport();

            try
            {
                excelExport.Export(report.Document, outputFile);
            }
            finally
            {
                excelExport.Dispose();
            }
        }

        public static string GetMachineCurrentLocationThreeLetterISO()
        {
            int geoID = GetUserGeoID(GeoClass.Nation);
            int lcid = GetUserDefaultLCID();

            // Capacity 5 leaves room for a three-letter code plus its terminating null character.
            StringBuilder ISO3 = new StringBuilder(5);
            // The native return value is not read. If nothing is written, the buffer stays empty
            // and an empty string is returned.
            GetGeoInfo(geoID, GEO_ISO3, ISO3, ISO3.Capacity, lcid);

            return ISO3.ToString().Trim();
        }

        #endregion

        #endregion
    }
}
