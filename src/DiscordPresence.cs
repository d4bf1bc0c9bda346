/*
 * Runs a second copy of the launcher with --discord as a hidden helper. The helper checks every
 * five seconds for the game process, connects to a Discord IPC pipe, sends a handshake and then a
 * SET_ACTIVITY frame, and keeps that activity until the game closes. Each frame is an 8-byte
 * header of two int32 values (opcode, length) followed by UTF-8 JSON, written by Write and read
 * back by Read and Fill. The same loop calls KapanmaRaporu.Kontrol on every pass and once more at
 * exit. Failures are either written to discord-log.txt under Paths.Data or swallowed.
 */
using System;

namespace NordeLia;

/// <summary>
/// Discord rich presence, without the native library.
///
/// Discord talks to the game over a named pipe
/// (\\.\pipe\discord-ipc-0 .. 9). The client that answers is the one the
/// user is logged into, and the status shows up on their profile with the
/// game as an activity.
/// </summary>
internal static class DiscordPresence
{
    /// <summary>
    /// Starts the small presence process.
    /// </summary>
    public static void StartHelper()
    {
        // With no app id set, no helper starts, so neither the presence nor the uploads driven by
        // RunHelper's loop happen.
        if (string.IsNullOrEmpty(Settings.DiscordAppId)) return;
        try
        {
            // The helper is this same executable run with --discord, without a window, from the
            // game folder; Process.Start does not wait, and any start failure is swallowed.
            var psi = new System.Diagnostics.ProcessStartInfo(Paths.SelfExe, "--discord")
            {
                WorkingDirectory = Paths.GameDir,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            System.Diagnostics.Process.Start(psi);
        }
        catch { }
    }


    /// Helper process entry point: waits for the game, publishes the activity, ends when the game closes.
    public static void RunHelper()
    {
        // Only one copy: if the game is launched again while it's still
        // there, the new one simply closes.
        using var mutex = new System.Threading.Mutex(true, "MiveMexDiscord", out bool fresh);
        if (!fresh)
        {
            Log("zaten calisan bir yardimci var, cikiliyor");
            return;
        }

        Log("basladi, uygulama " + Settings.DiscordAppId + ", oyun " + Settings.GameExe);
        string gameName = System.IO.Path.GetFileNameWithoutExtension(Settings.GameExe);
        // Taken once, so the activity's elapsed timer keeps counting from the helper's start even
        // after a reconnect sends the activity again.
        long start = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // The game has two minutes to appear; once it has been seen, only its exit ends the loop.
        DateTime deadline = DateTime.Now.AddMinutes(2);
        bool seen = false;

        System.IO.Pipes.NamedPipeClientStream? pipe = null;
        try
        {
            while (true)
            {
                // Matches by file name without extension, so any process with that name counts,
                // not only one the launcher started.
                bool running = System.Diagnostics.Process.GetProcessesByName(gameName).Length > 0;
                if (running && !seen) Log("oyun bulundu");
                if (running) seen = true;
                else if (seen || DateTime.Now > deadline) break;

                if (running)
                {
                    // Reconnects only when there is no live pipe, so a connected session does not
                    // get the activity resent each pass; with Discord closed, Connect is retried
                    // every five seconds.
                    if (pipe == null || !pipe.IsConnected)
                    {
                        try { pipe?.Dispose(); } catch { }
                        pipe = Connect();
                        if (pipe == null)
                            Log("Discord bulunamadi (discord-ipc-0..9 baglanamadi)");
                        if (pipe != null && !SetActivity(pipe, start))
                        {
                            // The session gave no answer: it is tried again later.
                            try { pipe.Dispose(); } catch { }
                            pipe = null;
                        }
                    }
                }
                // Session end report: the launcher sends the game's log to the site.
                KapanmaRaporu.Kontrol();
                // The game's exit is noticed up to about five seconds late.
                System.Threading.Thread.Sleep(5000);
            }
        }
        catch (Exception ex) { Log("hata: " + ex.Message); }
        finally
        {
            Log("bitti (oyun kapandi ya da hic acilmadi)");
            // A last upload after the game has closed picks up log lines written at shutdown.
            KapanmaRaporu.Kontrol();
            try { pipe?.Dispose(); } catch { }
        }
    }


    /// Opens discord-ipc-0..9 and completes the handshake. An open pipe alone isn't enough: the handshake must be answered.
    static System.IO.Pipes.NamedPipeClientStream? Connect()
    {
        // Discord may listen on any of discord-ipc-0 to 9; the first pipe whose handshake gets a
        // reply is kept.
        for (int i = 0; i < 10; i++)
        {
            System.IO.Pipes.NamedPipeClientStream? pipe = null;
            try
            {
                pipe = new System.IO.Pipes.NamedPipeClientStream(".", "discord-ipc-" + i,
                    System.IO.Pipes.PipeDirection.InOut, System.IO.Pipes.PipeOptions.None);
                // 300 ms per pipe, so a full scan with no Discord costs about three seconds.
                pipe.Connect(300);

                // Handshake, opcode 0: a clean session that answers READY.
                Write(pipe, 0, "{\"v\":1,\"client_id\":\"" + Settings.DiscordAppId + "\"}");
                string? ready = Read(pipe);
                Log("discord-ipc-" + i + " baglandi, cevap: " + Kisa(ready));
                // Read gives null when the pipe closes or the header is bad; the next index is
                // then tried.
                if (ready == null) { pipe.Dispose(); continue; }
                return pipe;
            }
            catch (Exception ex)
            {
                // TimeoutException is the normal "nobody" outcome — not a line.
                if (ex is not TimeoutException) Log("discord-ipc-" + i + " hata: " + ex.Message);
                try { pipe?.Dispose(); } catch { }
            }
        }
        return null;
    }


    /// Publishes the activity on a finished handshake. false: the session is no good, try again.
    static bool SetActivity(System.IO.Pipes.NamedPipeClientStream p, long start)
    {
        string lang = Settings.Language;
        string url  = Settings.SiteUrl;
        // Built by concatenation: only the text fields pass through Esc, while pid, start and the
        // 32-hex-digit nonce need no escaping.
        string json =
            "{\"cmd\":\"SET_ACTIVITY\",\"nonce\":\"" + Guid.NewGuid().ToString("N") + "\"," +
            "\"args\":{\"pid\":" + System.Diagnostics.Process.GetCurrentProcess().Id + "," +
            "\"activity\":{" +
              "\"details\":\"" + Esc(lang == "tr" ? "Conquer Online 5165 Classic" : "Conquer Online 5165 Classic") + "\"," +
              "\"state\":\""   + Esc(lang == "tr" ? "Oyunda"   : "In game") + "\"," +
              "\"timestamps\":{\"start\":" + start + "}," +
              "\"assets\":{\"large_image\":\"logo\",\"large_text\":\"MiveMex\"}," +
              "\"buttons\":[{\"label\":\"" + Esc(lang == "tr" ? "Ücretsiz Oyna" : "Play Free") + "\",\"url\":\"" + Esc(url) + "\"}]" +
            "}}}";
        try
        {
            // Opcode 1 sends a command on the handshaken session. The reply is read only to see
            // that the session still answers; its content is logged, not checked.
            Write(p, 1, json);
            string? ok = Read(p);
            Log("SET_ACTIVITY cevap: " + Kisa(ok));
            return ok != null; // no answer: the session is gone
        }
        catch (Exception ex) { Log("SET_ACTIVITY hata: " + ex.Message); return false; }
    }


    static void Log(string mesaj)
    {
        try
        {
            System.IO.File.AppendAllText(
                System.IO.Path.Combine(Paths.Data, "discord-log.txt"),
                DateTime.Now.ToString("HH:mm:ss") + " " + mesaj + "\r\n");
        }
        catch { }
    }

    /// <summary>
    /// Cuts logged replies to 400 characters; null shows as (yok).
    /// </summary>
    static string Kisa(string? s) => s == null ? "(yok)" : (s.Length > 400 ? s.Substring(0, 400) : s);


    /// <summary>
    /// Backslashes are escaped before quotes, so the backslashes added for quotes are not doubled
    /// again; null becomes empty.
    /// </summary>
    static string Esc(string s) => (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");


    /// op(int32 LE) + length(int32 LE) + payload.
    static void Write(System.IO.Stream s, int op, string json)
    {
        // Example: a 30-byte payload with op 1 gives the header 01 00 00 00 1E 00 00 00 on a
        // little-endian machine.
        byte[] payload = System.Text.Encoding.UTF8.GetBytes(json);
        byte[] head = new byte[8];
        BitConverter.GetBytes(op).CopyTo(head, 0);
        BitConverter.GetBytes(payload.Length).CopyTo(head, 4);
        s.Write(head, 0, 8);
        s.Write(payload, 0, payload.Length);
        // Flushes the whole frame before the caller blocks in Read waiting for the reply.
        s.Flush();
    }


    /// Pipes may return partial reads; the 8-byte header and the payload are read in a loop.
    static string? Read(System.IO.Stream s)
    {
        byte[] head = new byte[8];
        if (!Fill(s, head)) return null;
        // The opcode in bytes 0 to 3 is ignored; only the length is used.
        int len = BitConverter.ToInt32(head, 4);
        // A negative length or one above 1 MiB counts as a broken frame, so a bad header never
        // allocates a huge buffer.
        if (len < 0 || len > 1024 * 1024) return null;
        byte[] payload = new byte[len];
        if (len > 0 && !Fill(s, payload)) return null;
        return System.Text.Encoding.UTF8.GetString(payload);
    }

    static bool Fill(System.IO.Stream s, byte[] buf)
    {
        int o = 0;
        while (o < buf.Length)
        {
            int n = s.Read(buf, o, buf.Length - o);
            // A zero read means the other side closed the pipe before the buffer was full.
            if (n <= 0) return false;
            o += n;
        }
        return true;
    }
}
