/*
 * Uploads the part of the game's SilentLog.log written since the last successful upload, cut to
 * its last 4000 bytes and with user names hidden in paths, as a form post to the site. The byte
 * length already sent is kept in silentlog-gonderilen.txt. A lock stops concurrent calls in one
 * process from sending the same range twice. Every error is swallowed, so Kontrol can be called as
 * often as needed.
 */
using System;
using System.Collections.Generic;

namespace NordeLia;

/// <summary>
/// Sends the game's session end log (SilentLog.log) to the site.
///
/// What it sends is the log file's tail from where the last successful send
/// ended, plus the date and size of SilentVault.dll.
/// </summary>
internal static class KapanmaRaporu
{
    static string Dosya => System.IO.Path.Combine(Paths.GameDir, "SilentLog", "SilentLog.log");
    static string Durum => System.IO.Path.Combine(Paths.Data, "silentlog-gonderilen.txt");
    static readonly object Kilit = new();

    public static void Kontrol()
    {
        lock (Kilit)
        {
            try
            {
                var fi = new System.IO.FileInfo(Dosya);
                if (!fi.Exists) return;
                long son = 0;
                // A missing or unreadable status file leaves son at 0, so the whole tail is sent.
                try { long.TryParse(System.IO.File.ReadAllText(Durum).Trim(), out son); } catch { }
                // The file was reset: start again from the beginning.
                if (fi.Length < son) son = 0;
                if (fi.Length == son) return;

                // Never larger than 4000 bytes: the end of the log is what matters.
                long baslangic = Math.Max(son, fi.Length - 4000);
                string metin;
                using (var fs = new System.IO.FileStream(Dosya, System.IO.FileMode.Open,
                    System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite | System.IO.FileShare.Delete))
                {
                    fs.Seek(baslangic, System.IO.SeekOrigin.Begin);
                    // Sized from the length measured earlier; if the file shrank meanwhile, the
                    // loop stops at its end and only o bytes are decoded.
                    byte[] buf = new byte[fi.Length - baslangic];
                    int o = 0, n;
                    while (o < buf.Length && (n = fs.Read(buf, o, buf.Length - o)) > 0) o += n;
                    // Encoding.Default on .NET Framework is the system's ANSI code page.
                    metin = System.Text.Encoding.Default.GetString(buf, 0, o);
                }

                // Drop the Windows login name from paths.
                metin = System.Text.RegularExpressions.Regex.Replace(metin,
                    @"([A-Za-z]:\\Users\\)[^\\\r\n]+", "$1*", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

                using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(10) };
                var form = new System.Net.Http.FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["surum"] = Surum(),
                    ["metin"] = metin
                });
                // Blocks the calling thread for up to ten seconds.
                var r = http.PostAsync(Settings.SiteUrl + "/api/launcher/kapanma", form)
                    .GetAwaiter().GetResult();
                if (r.IsSuccessStatusCode)
                    System.IO.File.WriteAllText(Durum, fi.Length.ToString());
                // If it fails, son stays: the same part goes up next time — a line is never left out
            }
            catch { }
        }
    }


    /// Date and size of SilentVault.dll, to tell its versions apart.
    static string Surum()
    {
        try
        {
            var o = new System.IO.FileInfo(System.IO.Path.Combine(Paths.GameDir, "SilentVault.dll"));
            // Example: sv 2024-01-31 18:05 123456, or sv yok when the file is absent.
            return o.Exists ? "sv " + o.LastWriteTime.ToString("yyyy-MM-dd HH:mm") + " " + o.Length : "sv yok";
        }
        catch { return ""; }
    }
}
