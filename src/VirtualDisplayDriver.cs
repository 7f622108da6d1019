using System.Text;
using System.Xml.Linq;

namespace RemoteLaptop.Core;

/// <summary>
/// The virtual screen - pure description of how the driver is driven. The pipe, the commands
/// and the settings file follow the Virtual Display Driver's vdd_settings.xml: a plain pipe
/// string, "SETDISPLAYCOUNT n" to create and "RELOAD_DRIVER" to re-read the file.
/// </summary>
public static class VirtualDisplayDriver
{
    public const string PipeName = "MTTVirtualDisplayPipe";
    public const string DefaultFolder = @"C:\VirtualDisplayDriver";
    public const string SettingsFile = "vdd_settings.xml";
    public const string MonitorHardwareId = "MTT1337";
    public const string MonitorDisplayName = "VDD by MTT";

    public const string ReloadCommand = "RELOAD_DRIVER";

    /// <summary>The pipe reads whole messages as UTF-16; no terminator is appended.</summary>
    public static byte[] CommandBytes(string command) => Encoding.Unicode.GetBytes(command);

    public static string SetDisplayCountCommand(int count) => $"SETDISPLAYCOUNT {Math.Max(1, count)}";

    /// <summary>
    /// Rewrite the driver settings with the given monitor count and make the requested mode the
    /// first resolution entry. Returns the new document as UTF-8 text without BOM; callers write it.
    /// </summary>
    public static string WithMonitor(string xml, int count, int w, int h, int hz)
    {
        var doc = XDocument.Parse(xml, LoadOptions.PreserveWhitespace);
        var root = doc.Root ?? throw new InvalidDataException("vdd_settings.xml has no root");

        var monitors = root.Element("monitors");
        if (monitors is null) { monitors = new XElement("monitors"); root.AddFirst(monitors); }
        var countEl = monitors.Element("count");
        if (countEl is null) monitors.Add(new XElement("count", Math.Max(1, count)));
        else countEl.Value = Math.Max(1, count).ToString();

        var resolutions = root.Element("resolutions");
        if (resolutions is null) { resolutions = new XElement("resolutions"); root.Add(resolutions); }
        // Make the requested mode the FIRST entry without piling up duplicates of it.
        var existing = resolutions.Elements("resolution")
            .FirstOrDefault(r => (string?)r.Element("width") == w.ToString() && (string?)r.Element("height") == h.ToString());
        if (existing is null)
            existing = new XElement("resolution",
                new XElement("width", w), new XElement("height", h), new XElement("refresh_rate", hz));
        else
            existing.Remove();
        existing.SetElementValue("refresh_rate", hz);
        resolutions.AddFirst(existing);

        var sb = new StringBuilder();
        using (var sw = new Utf8StringWriter(sb))
            doc.Save(sw, SaveOptions.DisableFormatting);
        return sb.ToString();
    }

    /// <summary>Is this device one of ours, by identity not by position?</summary>
    public static bool IsVirtualMonitor(string? monitorId, string? name)
        => (monitorId ?? "").Contains(MonitorHardwareId, StringComparison.OrdinalIgnoreCase)
           || (name ?? "").Contains(MonitorDisplayName, StringComparison.OrdinalIgnoreCase);

    /// <summary>StringWriter reports UTF-16; the settings file is UTF-8.</summary>
    sealed class Utf8StringWriter(StringBuilder sb) : StringWriter(sb)
    {
        public override Encoding Encoding => new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
    }
}
