/*
 * Where the launcher's files are. The launcher sits in the game's folder, so that folder is the
 * one its exe is in; its own state and logs go under the user's local application data.
 */
using System;
using System.IO;

namespace NordeLia;

internal static class Paths
{
    /// The launcher's own exe file (under Mono the assembly, not the mono binary).
    public static string SelfExe { get; set; } = typeof(Paths).Assembly.Location;

    /// The game's folder: the one the launcher runs from.
    public static string GameDir { get; set; } = Path.GetDirectoryName(SelfExe)!;

    /// The launcher's folder for its state and logs, created when missing.
    public static string Data { get; set; } = Directory.CreateDirectory(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Launcher")).FullName;
}
