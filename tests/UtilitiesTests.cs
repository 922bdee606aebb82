/*
 * Checks the Utilities helpers for folders, user, locale, time zone, therapy days, text formatting
 * and report export against the machine they run on. Process-wide state that a test changes (the
 * StorageLocation setting and the LC_ALL variable) is put back in a finally block, so later tests
 * see the defaults. Expected paths are built from the Utilities assembly folder with "/"
 * separators. Report export is checked by opening the PDF and Excel output with other libraries.
 */
using System;
using System.IO;
using System.Reflection;

using Encore.DataContainers;
using Encore.Security;

using EncoreLite.Infrastructure;

using GrapeCity.ActiveReports;

using NPOI.HSSF.UserModel;

using UglyToad.PdfPig;

using Xunit;

public class UtilitiesTests
{
    /// <summary>
    /// The folder of the assembly that holds Utilities, which the expected program-folder and
    /// definition paths are built from.
    /// </summary>
    private static readonly string AssemblyFolder = Path.GetDirectoryName(typeof(Utilities).Assembly.Location);

    [Fact]
    public void DataFolderPathFollowsTheStorageLocationSetting()
    {
        Assembly entry = Assembly.GetEntryAssembly();
        // GetEntryAssembly can be null under a test host; the test then expects the name
        // EncoreBasic.
        string project = entry == null ? "EncoreBasic" : entry.GetName().Name;
        string literal = Path.Combine(Path.GetTempPath(), "EncoreData");

        try
        {
            // Setting values are trimmed and compared without case, so " programFolder " and
            // "commonapplicationdata " still match.
            TestMedia.SetSetting("StorageLocation", " programFolder ");
            Assert.Equal(AssemblyFolder + "/Data", Utilities.DataFolderPath);

            TestMedia.SetSetting("StorageLocation", "ApplicationData");
            Assert.Equal(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "/" + project, Utilities.DataFolderPath);

            TestMedia.SetSetting("StorageLocation", "commonapplicationdata ");
            Assert.Equal(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "/" + project, Utilities.DataFolderPath);

            string localFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "/" + project;
            TestMedia.SetSetting("StorageLocation", "LocalApplicationData");
            Assert.Equal(localFolder, Utilities.DataFolderPath);

            // An empty or missing setting falls back to the local application data folder.
            TestMedia.SetSetting("StorageLocation", "");
            Assert.Equal(localFolder, Utilities.DataFolderPath);

            TestMedia.SetSetting("StorageLocation", null);
            Assert.Equal(localFolder, Utilities.DataFolderPath);

            // Any other value is used as a literal path after trimming.
            TestMedia.SetSetting("StorageLocation", " " + literal + " ");
            Assert.Equal(literal, Utilities.DataFolderPath);
        }
        finally
        {
            // Removes the setting so the data folder goes back to its default for later tests.
            TestMedia.SetSetting("StorageLocation", null);
        }
    }

    [Fact]
    public void DefinitionFoldersLieBesideTheAssembly()
    {
        Assert.Equal(AssemblyFolder + "/DeviceDefinitions", Utilities.DeviceDefinitionPath);
        Assert.Equal(AssemblyFolder + "/DeviceTranslations", Utilities.DeviceTranslationPath);
        Assert.Equal(AssemblyFolder + "/SerialNumberValidation", Utilities.SerialNumberValidationDefinitionPath);
        Assert.Equal(AssemblyFolder + "/PatientMessages", Utilities.PatientMessaegesDefinitionPath);
        Assert.Equal(AssemblyFolder + "/EncodingDefinitions", Utilities.EncodingDefinition);
        Assert.Equal(AssemblyFolder + "/EquipmentMasterList", Utilities.EquipmentMasterListPath);
    }

    [Fact]
    public void TheSignedInAccountIsTheUserAndAuthenticates()
    {
        Assert.Equal(Environment.UserName, Utilities.CurrentUserName);
        // Authenticate succeeds for the signed-in account without any credentials being passed.
        Assert.Equal(AuthenticationResult.Success, Utilities.Authenticate());
    }

    [Fact]
    public void CountryComesFromTheLocaleAndFallsBackToUSA()
    {
        string saved = Environment.GetEnvironmentVariable("LC_ALL");

        try
        {
            // The country is read from LC_ALL: de_DE gives DEU and en_US gives USA.
            Environment.SetEnvironmentVariable("LC_ALL", "de_DE.UTF-8");
            Assert.Equal("DEU", Utilities.GetMachineCurrentLocationThreeLetterISO());
            Assert.Equal(Country.DEU, Utilities.DefaultCountry);

            Environment.SetEnvironmentVariable("LC_ALL", "en_US.UTF-8");
            Assert.Equal("USA", Utilities.GetMachineCurrentLocationThreeLetterISO());

            Environment.SetEnvironmentVariable("LC_ALL", "C.UTF-8");
            // A locale with no country gives an empty code, and DefaultCountry then falls back to
            // USA.
            Assert.Equal(String.Empty, Utilities.GetMachineCurrentLocationThreeLetterISO());
            Assert.Equal(Country.USA, Utilities.DefaultCountry);
        }
        finally
        {
            // Restores the caller's LC_ALL, or removes it if it was unset.
            Environment.SetEnvironmentVariable("LC_ALL", saved);
        }
    }

    [Fact]
    public void TimeZoneIsTheMachines()
    {
        DateTime now = DateTime.Now;
        TimeZoneInfo local = TimeZoneInfo.Local;

        // The offset is the one in force now, so it follows daylight saving time.
        Assert.Equal(local.GetUtcOffset(now).TotalHours, Utilities.TimeZoneOffset);
        Assert.Equal(local.GetUtcOffset(now).TotalHours, Utilities.TimeZone.HourOffset);
        Assert.Equal(local.IsDaylightSavingTime(now) ? local.DaylightName : local.StandardName, Utilities.TimeZone.Name);
    }

    [Fact]
    public void TherapyDaysStartAtLocalNoon()
    {
        // Raw times are local times less the zone's offset, as in the comments' UTC-5 examples.
        double offset = Utilities.TimeZoneOffset;

        // With an offset of -5, the raw time here is 08:00 on the 10th; 03:00 local is still
        // before noon, so it counts as the 9th.
        Assert.Equal(new DateTime(2026, 3, 9), Utilities.ToTherapyDate(new DateTime(2026, 3, 10, 3, 0, 0).AddHours(-offset)));
        Assert.Equal(new DateTime(2026, 3, 9), Utilities.ToTherapyDate(new DateTime(2026, 3, 10, 11, 59, 0).AddHours(-offset)));
        // At exactly local noon the therapy day turns over to the 10th.
        Assert.Equal(new DateTime(2026, 3, 10), Utilities.ToTherapyDate(new DateTime(2026, 3, 10, 12, 0, 0).AddHours(-offset)));
        // The time of day is dropped: 20:00 on the 9th maps to that day's noon start, minus the
        // offset.
        Assert.Equal(new DateTime(2026, 3, 9, 12, 0, 0).AddHours(-offset), Utilities.ToRawDateTime(new DateTime(2026, 3, 9, 20, 0, 0)));
        Assert.Equal(12, Utilities.StartOfDayHour);
        Assert.Equal(4, Utilities.MinimumHoursDailyUsage);
    }

    [Fact]
    public void NamesAndAddressesAreFormatted()
    {
        AddressData address = new AddressData { Address1 = " 1 Main St ", City = "Springfield", State = "IL", PostalCode = "62701" };

        // Names are formatted as last name, comma, first name.
        Assert.Equal("Doe, John", Utilities.FormatName("John", "Doe"));
        // Address1 is trimmed and the unset Address2 leaves an empty line; city, state and postal
        // code share the last line.
        Assert.Equal(String.Join(Environment.NewLine, "1 Main St", String.Empty, "Springfield, IL 62701"), Utilities.FormatAddress(address));
    }

    [Fact]
    public void ReportsAreSavedAsPdfAndExcel()
    {
        SectionReport report = new SectionReport();
        // Each Add is one page of text lines.
        report.Document.Pages.Add(new[] { "Compliance report", "Serial SN-1" });
        report.Document.Pages.Add(new[] { "Page two" });
        string pdfFile = Path.GetTempFileName();
        string xlsFile = Path.GetTempFileName();

        Utilities.SaveReportAsPDF(report, pdfFile);
        Utilities.SaveReportToExcel(report, xlsFile);

        using (PdfDocument pdf = PdfDocument.Open(pdfFile))
        {
            Assert.Equal(2, pdf.NumberOfPages);
            Assert.Contains("Serial SN-1", pdf.GetPage(1).Text);
            Assert.Contains("Page two", pdf.GetPage(2).Text);
        }

        using (FileStream stream = File.OpenRead(xlsFile))
        {
            HSSFWorkbook workbook = new HSSFWorkbook(stream);
            // Lines go down the first sheet one per row across pages: the first page fills rows 0
            // and 1, so the second page starts at row 2.
            Assert.Equal("Serial SN-1", workbook.GetSheetAt(0).GetRow(1).GetCell(0).StringCellValue);
            Assert.Equal("Page two", workbook.GetSheetAt(0).GetRow(2).GetCell(0).StringCellValue);
        }
    }
}
