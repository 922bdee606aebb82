using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

using Encore.MediaController;

/// <summary>
/// Test helpers: the program's settings, a media folder for the card-service stand-in, and the
/// device formats built in a few bytes.
/// </summary>
internal static class TestMedia
{
    /// <summary>
    /// Sets (or, with null, removes) a setting of the running program's .config file
    /// </summary>
    public static void SetSetting(string key, string value)
    {
        Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
        config.AppSettings.Settings.Remove(key);
        if (value != null)
        {
            config.AppSettings.Settings.Add(key, value);
        }

        config.Save(ConfigurationSaveMode.Full);
        ConfigurationManager.RefreshSection("appSettings");

        // Mono's RefreshSection keeps the copy it read, so that copy is dropped and read anew.
        object system = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        FieldInfo cached = system.GetType().GetField("cfg", BindingFlags.NonPublic | BindingFlags.Instance);
        if (cached != null)
        {
            cached.SetValue(system, null);
        }
    }

    /// <summary>
    /// A new, empty media root that the MediaControllerRoot setting points at
    /// </summary>
    public static string NewRoot()
    {
        string root = Path.Combine(Path.GetTempPath(), "media-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        SetSetting("MediaControllerRoot", root);
        return root;
    }

    public static MediaDescriptor AddMedium(string root, MCTransportTypes transport, string mediaID)
    {
        Directory.CreateDirectory(Path.Combine(root, transport.ToString(), mediaID));
        return new MediaDescriptor { MediaID = mediaID, TransportMedia = transport };
    }

    /// <summary>
    /// Writes a memory card's device folder: device.txt and the session data log
    /// </summary>
    public static void WriteDevice(string folder, string deviceIdentifier, IEnumerable<byte> log)
    {
        string deviceFolder = Directory.CreateDirectory(Path.Combine(folder, deviceIdentifier)).FullName;
        File.WriteAllLines(Path.Combine(deviceFolder, "device.txt"), new[] { "M100", "SN-" + deviceIdentifier, "1.2.3" });
        File.WriteAllBytes(Path.Combine(deviceFolder, MediaControllerLogType.NoSmartcardMediaOutputDirectiveSessionData + ".udf"), log.ToArray());
    }

    public static byte[] UInt32(uint value)
    {
        return BitConverter.GetBytes(value);
    }

    public static uint Ctime(DateTime utc)
    {
        return (uint)(utc - new DateTime(1970, 1, 1)).TotalSeconds;
    }

    public static byte[] Text(string text)
    {
        return new[] { (byte)text.Length }.Concat(Encoding.ASCII.GetBytes(text)).ToArray();
    }

    /// <summary>
    /// A smart card session record: start, duration, check byte
    /// </summary>
    public static byte[] CardSession(uint start, uint seconds)
    {
        byte[] record = UInt32(start).Concat(UInt32(seconds)).ToArray();
        return record.Concat(new[] { (byte)record.Sum(x => x) }).ToArray();
    }

    /// <summary>
    /// Collects what is logged through System.Diagnostics.Trace
    /// </summary>
    public sealed class TraceCapture : TraceListener
    {
        public readonly StringBuilder Text = new StringBuilder();

        public TraceCapture()
        {
            Trace.Listeners.Add(this);
        }

        public override void Write(string message)
        {
            this.Text.Append(message);
        }

        public override void WriteLine(string message)
        {
            this.Text.AppendLine(message);
        }

        protected override void Dispose(bool disposing)
        {
            Trace.Listeners.Remove(this);
            base.Dispose(disposing);
        }
    }
}
