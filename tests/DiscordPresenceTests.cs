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
    readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
    readonly List<(int op, string json)> frames = new();

    public DiscordPresenceTests()
    {
        Paths.GameDir = Paths.Data = dir;
        Settings.DiscordAppId = "123456";
        Settings.Language = "en";
        Settings.SiteUrl = "http://127.0.0.1:9";
    }

    /// The game: a process under a name no other process has, that lives for the given seconds.
    Process Game(int seconds)
    {
        string game = "oyun" + Guid.NewGuid().ToString("N").Substring(0, 6);
        File.Copy("/bin/sleep", Path.Combine(dir, game));
        Settings.GameExe = game + ".exe";
        return Process.Start(Path.Combine(dir, game), seconds.ToString());
    }

    /// Discord on discord-ipc-0: one session for each number, which answers that many frames and
    /// ends at the next one; every frame is kept.
    Thread Discord(params int[] answers)
    {
        var t = new Thread(() =>
        {
            foreach (int n in answers)
            {
                using var server = new NamedPipeServerStream("discord-ipc-0", PipeDirection.InOut);
                server.WaitForConnection();
                var r = new BinaryReader(server);
                var w = new BinaryWriter(server);
                try
                {
                    for (int i = 0; ; i++)
                    {
                        int op = r.ReadInt32();
                        frames.Add((op, Encoding.UTF8.GetString(r.ReadBytes(r.ReadInt32()))));
                        if (i == n) break;
                        byte[] reply = Encoding.UTF8.GetBytes("{\"evt\":\"READY\"}");
                        w.Write(1);
                        w.Write(reply.Length);
                        w.Write(reply);
                        w.Flush();
                    }
                }
                catch (EndOfStreamException) { }
            }
        });
        t.Start();
        return t;
    }

    /// RunHelper holds its named mutex for the life of the process (under Mono it outlives the
    /// call), so one test runs it: a first session that does not answer SET_ACTIVITY is dropped
    /// and the activity goes again on the next pass, and a session that answers keeps it through
    /// the passes that follow, until the game ends.
    [Fact]
    public void RunHelper_publishes_the_activity_until_the_game_ends()
    {
        var discord = Discord(1, int.MaxValue);
        long before = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        using var game = Game(12);
        DiscordPresence.RunHelper();

        Assert.True(game.HasExited);
        Assert.True(discord.Join(1000));
        Assert.Equal(new[] { 0, 1, 0, 1 }, frames.ConvertAll(f => f.op));
        Assert.Contains("\"client_id\":\"123456\"", frames[2].json);
        Assert.Contains("\"cmd\":\"SET_ACTIVITY\"", frames[3].json);
        Assert.Contains("\"state\":\"In game\"", frames[3].json);
        Assert.Contains("\"url\":\"http://127.0.0.1:9\"", frames[3].json);
        long start = long.Parse(frames[3].json.Split(new[] { "\"start\":" }, StringSplitOptions.None)[1].Split('}')[0]);
        Assert.InRange(start, before, before + 2);
        string log = File.ReadAllText(Path.Combine(dir, "discord-log.txt"));
        Assert.Contains("oyun bulundu", log);
        Assert.Contains("SET_ACTIVITY cevap: (yok)", log);
        Assert.Contains("bitti", log);
    }
}
