/*
 * The launcher's start. Run with --discord it is the presence helper that StartHelper starts;
 * otherwise it starts the game from its own folder, then the helper, then the window branding,
 * whose foreground thread keeps the process alive while the game runs.
 */
using System;

namespace NordeLia;

internal static class Program
{
    static void Main(string[] args)
    {
        if (Array.IndexOf(args, "--discord") >= 0)
        {
            DiscordPresence.RunHelper();
            return;
        }
        string exe = System.IO.Path.Combine(Paths.GameDir, Settings.GameExe);
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe)
        {
            WorkingDirectory = Paths.GameDir,
            UseShellExecute = false
        });
        DiscordPresence.StartHelper();
        GameBranding.Watch(exe, System.Drawing.Icon.ExtractAssociatedIcon(Paths.SelfExe));
    }
}
