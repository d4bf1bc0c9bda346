using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Xunit;

namespace NordeLia.Tests;

/// Needs an X display (the README's test command runs under Xvfb) and the stand-ins in stubs/,
/// which this project's build makes.
public class GameBrandingTests
{
    static string Stubs([CallerFilePath] string here = "") => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(here)!, "..", "stubs"));

    [Fact]
    public void The_launcher_starts_the_game_and_brands_its_windows()
    {
        var flags = BindingFlags.NonPublic | BindingFlags.Static;
        string brand = (string)typeof(GameBranding).GetField("Brand", flags)!.GetRawConstantValue()!;
        // The old name's first word, which the pattern matches alone.
        string old = ((Regex)typeof(GameBranding).GetField("OldName", flags)!.GetValue(null)!).ToString().Split('(')[0];

        // A game folder with the launcher, its config (GameExe is Game.exe) and the game.
        string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        foreach (string f in new[] { "Launcher.exe", "Launcher.exe.config" })
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, f), Path.Combine(dir, f));
        File.Copy(Path.Combine(Stubs(), "game"), Path.Combine(dir, "Game.exe"));

        var psi = new ProcessStartInfo("mono", "Launcher.exe")
        {
            WorkingDirectory = dir,
            UseShellExecute = false,
            RedirectStandardOutput = true
        };
        psi.EnvironmentVariables["LD_LIBRARY_PATH"] = Stubs();
        psi.EnvironmentVariables["XDG_DATA_HOME"] = dir;
        psi.EnvironmentVariables["GAME_TITLES"] = old + " Online - Server 1;Patcher";
        psi.EnvironmentVariables["GAME_SECONDS"] = "2";
        using var launcher = Process.Start(psi);
        // The game writes its windows' last titles to the launcher's output, which ends when both have.
        string titles = launcher.StandardOutput.ReadToEnd();
        launcher.WaitForExit();

        Assert.Contains(brand + " - Server 1 (icons 4)", titles);
        Assert.Contains("Patcher (icons 4)", titles);
        Assert.True(File.Exists(Path.Combine(dir, "SilentLog", "SilentLog.log")));
    }
}
