using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using Xunit;

namespace NordeLia.Tests;

public class DiscordPresenceTests
{
    [Fact]
    public void RunHelper_publishes_the_activity_until_the_game_ends()
    {
        string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        Paths.GameDir = Paths.Data = dir;
        Settings.DiscordAppId = "123456";
        Settings.Language = "en";
        Settings.SiteUrl = "http://127.0.0.1:9";
        // The game: a short-lived process under a name no other process has.
        string game = "oyun" + Guid.NewGuid().ToString("N").Substring(0, 6);
        File.Copy("/bin/sleep", Path.Combine(dir, game));
        Settings.GameExe = game + ".exe";

        // Discord: answers each frame and keeps it.
        var frames = new List<(int op, string json)>();
        using var server = new NamedPipeServerStream("discord-ipc-0", PipeDirection.InOut);
        var discord = new Thread(() =>
        {
            server.WaitForConnection();
            var r = new BinaryReader(server);
            var w = new BinaryWriter(server);
            for (int i = 0; i < 2; i++)
            {
                int op = r.ReadInt32();
                frames.Add((op, Encoding.UTF8.GetString(r.ReadBytes(r.ReadInt32()))));
                byte[] reply = Encoding.UTF8.GetBytes("{\"evt\":\"READY\"}");
                w.Write(1);
                w.Write(reply.Length);
                w.Write(reply);
                w.Flush();
            }
        });
        discord.Start();

        long before = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        using var gameProcess = Process.Start(Path.Combine(dir, game), "3");
        DiscordPresence.RunHelper();

        Assert.True(gameProcess.HasExited);
        Assert.True(discord.Join(1000));
        Assert.Equal(0, frames[0].op);
        Assert.Contains("\"client_id\":\"123456\"", frames[0].json);
        Assert.Equal(1, frames[1].op);
        Assert.Contains("\"cmd\":\"SET_ACTIVITY\"", frames[1].json);
        Assert.Contains("\"state\":\"In game\"", frames[1].json);
        Assert.Contains("\"url\":\"http://127.0.0.1:9\"", frames[1].json);
        long start = long.Parse(frames[1].json.Split(new[] { "\"start\":" }, StringSplitOptions.None)[1].Split('}')[0]);
        Assert.InRange(start, before, before + 5);
        string log = File.ReadAllText(Path.Combine(dir, "discord-log.txt"));
        Assert.Contains("oyun bulundu", log);
        Assert.Contains("bitti", log);
    }
}
