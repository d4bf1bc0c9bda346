using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NordeLia.Tests;

/// An HTTP listener on 127.0.0.1 that plays the site: it keeps each posted form and answers
/// with Status.
sealed class Site : IDisposable
{
    readonly HttpListener listener = new();
    public readonly List<Dictionary<string, string>> Posts = new();
    public HttpStatusCode Status = HttpStatusCode.OK;
    public string Url { get; }

    public Site()
    {
        // Binding port 0 lets the OS pick a free port; the probe is stopped so that HttpListener
        // can take that port.
        var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        listener.Prefixes.Add(Url + "/");
        listener.Start();
        // Each body is split on '&' and then '=', and both sides are URL-decoded, so
        // "metin=a%0D%0A" is stored as metin = "a\r\n".
        Task.Run(() =>
        {
            while (listener.IsListening)
            {
                var c = listener.GetContext();
                var form = new Dictionary<string, string>();
                foreach (var pair in new StreamReader(c.Request.InputStream).ReadToEnd().Split('&'))
                {
                    var kv = pair.Split('=');
                    form[WebUtility.UrlDecode(kv[0])] = WebUtility.UrlDecode(kv[1]);
                }
                form["path"] = c.Request.Url.AbsolutePath;
                Posts.Add(form);
                // Status is read when each request is answered, so a test can change it between
                // Kontrol calls.
                c.Response.StatusCode = (int)Status;
                c.Response.Close();
            }
        });
    }

    public void Dispose() => listener.Close();
}

public class KapanmaRaporuTests : IDisposable
{
    readonly Site site = new();
    readonly string log;

    public KapanmaRaporuTests()
    {
        Paths.GameDir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        // Data shares the fresh folder, so no test sees files another test left there.
        Paths.Data = Paths.GameDir;
        Settings.SiteUrl = site.Url;
        log = Path.Combine(Directory.CreateDirectory(Path.Combine(Paths.GameDir, "SilentLog")).FullName, "SilentLog.log");
    }

    public void Dispose() => site.Dispose();

    [Fact]
    public void Sends_the_new_part_once_with_the_user_name_hidden()
    {
        File.WriteAllText(log, "basladi\r\nC:\\Users\\ayse\\AppData\\oyun.ini\r\n");
        // The second call finds nothing new and posts nothing; the third posts only the appended
        // line, giving two posts in all.
        KapanmaRaporu.Kontrol();
        KapanmaRaporu.Kontrol();
        File.AppendAllText(log, "kapandi\r\n");
        KapanmaRaporu.Kontrol();

        Assert.Equal(2, site.Posts.Count);
        Assert.Equal("/api/launcher/kapanma", site.Posts[0]["path"]);
        Assert.Equal("sv yok", site.Posts[0]["surum"]);
        Assert.Equal("basladi\r\nC:\\Users\\*\\AppData\\oyun.ini\r\n", site.Posts[0]["metin"]);
        Assert.Equal("kapandi\r\n", site.Posts[1]["metin"]);
    }

    [Fact]
    public void Sends_only_the_last_4000_bytes_with_the_SilentVault_version()
    {
        string vault = Path.Combine(Paths.GameDir, "SilentVault.dll");
        File.WriteAllBytes(vault, new byte[10]);
        // The log is 5000 bytes, and only its last 4000 are expected. The version field is "sv",
        // the DLL's write time and its size (10); with no DLL it is "sv yok".
        File.WriteAllText(log, new string('a', 1000) + new string('b', 4000));
        KapanmaRaporu.Kontrol();
        Assert.Equal(new string('b', 4000), site.Posts[0]["metin"]);
        Assert.Equal("sv " + File.GetLastWriteTime(vault).ToString("yyyy-MM-dd HH:mm") + " 10", site.Posts[0]["surum"]);
    }

    [Fact]
    public void Sends_the_same_part_again_after_a_failed_post()
    {
        File.WriteAllText(log, "bir\r\n");
        // After a 500 answer the same text is posted again, and a third call posts nothing more.
        site.Status = HttpStatusCode.InternalServerError;
        KapanmaRaporu.Kontrol();
        site.Status = HttpStatusCode.OK;
        KapanmaRaporu.Kontrol();
        KapanmaRaporu.Kontrol();

        Assert.Equal(new[] { "bir\r\n", "bir\r\n" }, site.Posts.ConvertAll(p => p["metin"]));
    }

    [Fact]
    public void Sends_a_shorter_log_from_its_start()
    {
        File.WriteAllText(log, "eski uzun oturum\r\n");
        KapanmaRaporu.Kontrol();
        // The new log is shorter than what was already sent, so it is expected in full.
        File.WriteAllText(log, "yeni\r\n");
        KapanmaRaporu.Kontrol();

        Assert.Equal("yeni\r\n", site.Posts[1]["metin"]);
    }
}
