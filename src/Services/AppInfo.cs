/*
 * Holds the program's fixed name, version, channel and publisher constants, and builds the display
 * string from them: DisplayFor returns just name and version for the "Final" channel and otherwise
 * appends ChannelLabel's text.
 */
using System;

namespace ObnoTra.Services;

public static class AppInfo
{
    // RcNumber is 0 for Alpha/Beta, 1..N for RC.
    public const string Version = "2.37";
    public const string Channel = "RC";
    public const int RcNumber = 1;

    public const string FullVersion = "2.37.0-rc.1";

    public const string Name = "obnoTra";
    public const string Website = "https://obnotra.example/";
    public const string Publisher = "DalroLor Yazılım Hizmetleri";
    public const string PublisherWebsite = "https://publisher.example/";

    /// <summary>Full user manual home page.</summary>
    public static string ManualUrl(string language) =>
        Website + (language == "tr" ? "belgeler/" : "en/docs/");

    /// <summary>
    /// For example, "obnoTra 2.37 RC 1.0".
    /// </summary>
    public static string Display => DisplayFor(Version, Channel, RcNumber);

    public static string DisplayFor(string version, string channel, int rc)
    {
        if (channel == "Final")
            return $"{Name} {version}";
        return $"{Name} {version} {ChannelLabel(channel, rc)}";
    }

    public static string ChannelLabel(string channel, int rc)
    {
        // Compares against Channel, which is "RC", so any other channel name is returned
        // unchanged; an rc of 0 or below is shown as 1, so ("RC", 0) gives "RC 1.0".
        if (channel == Channel)
            return $"RC {Math.Max(rc, 1)}.0";
        return channel;   // "Alpha" / "Beta"
    }
}
