/*
 * The launcher's settings, read once from the appSettings of its exe's config file. A missing
 * key reads as empty; tests set the values directly.
 */
using System.Configuration;

namespace NordeLia;

internal static class Settings
{
    /// Discord application id; with none, StartHelper starts no helper.
    public static string DiscordAppId { get; set; } = ConfigurationManager.AppSettings["DiscordAppId"] ?? "";

    /// The game's exe file name in the game folder.
    public static string GameExe { get; set; } = ConfigurationManager.AppSettings["GameExe"] ?? "";

    /// "tr" or "en", for the activity's texts.
    public static string Language { get; set; } = ConfigurationManager.AppSettings["Language"] ?? "";

    /// The site's base address without a trailing slash.
    public static string SiteUrl { get; set; } = ConfigurationManager.AppSettings["SiteUrl"] ?? "";
}
