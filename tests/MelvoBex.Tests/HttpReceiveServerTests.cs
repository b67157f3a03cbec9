/*
 * Sends real requests over loopback sockets to the HTTP receive server: day and archive uploads as
 * ZIP bodies, the info endpoint, refused requests with their status codes, rejected archives and
 * two uploads that overlap. Each test gets its own config with a free port, its own root folder
 * and the PIN 424242. The server starts in the constructor and is disposed after the test. The
 * server reads the config through a delegate. It reports finished uploads and progress through
 * callbacks, which fill the two lists under a lock.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using MelvoBex.Models;
using MelvoBex.Services;
using static MelvoBex.Tests.TestEnv;

namespace MelvoBex.Tests;

public sealed class HttpReceiveServerTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own port and folder.
    /// </summary>
    private readonly AppConfig _config = new() { Alias = "Test-PC", Pin = "424242", Port = FreePort(), RootDir = NewFolder() };
    private readonly List<ReceiveRecord> _received = new();
    private readonly List<double> _progress = new();
    private readonly HttpReceiveServer _server;

    public HttpReceiveServerTests()
    {
        _server = new HttpReceiveServer(() => _config, _ => { }, r => { lock (_received) _received.Add(r); },
            (p, _) => { lock (_progress) _progress.Add(p); });
        _server.Start();
    }

    public void Dispose() => _server.Dispose();

    [Fact]
    public async Task UploadDay_ExtractsUnderRoot_AndUploadArchive_UnderArchiv()
    {
        // The paths inside the ZIP already start with the folder name, and a day upload puts them
        // directly under the root. The response reports the file count, here 2.
        var (status, body) = await SendAsync(_config.Port, "POST", "/upload-day",
            Zip("260314_Bau/Hauptstr 5/a.jpg", "260314_Bau/Hauptstr 5/b.jpg"), headers: "X-TalteTro-Folder-Name: 260314_Bau");
        Assert.Equal(200, status);
        Assert.True(File.Exists(Path.Combine(_config.RootDir, "260314_Bau", "Hauptstr 5", "a.jpg")));
        Assert.Equal(2, JsonDocument.Parse(body).RootElement.GetProperty("files").GetInt32());

        (status, _) = await SendAsync(_config.Port, "POST", HttpReceiveServer.ApiPrefix + "/upload-archive/",
            Zip("Projekt/Gebiet/260314_Hauptstr 5/a.jpg"), headers: "X-TalteTro-Folder-Name: ../Projekt");
        // The prefixed path with a trailing slash is routed like the bare path, and an archive
        // upload lands under root/Archiv.
        Assert.Equal(200, status);
        Assert.True(File.Exists(Path.Combine(_config.RootDir, "Archiv", "Projekt", "Gebiet", "260314_Hauptstr 5", "a.jpg")));

        Assert.Equal(["day", "archive"], _received.Select(r => r.Kind));
        // The header value ../Projekt is cut down to its base name, Projekt, in the record.
        Assert.Equal("Projekt", _received[1].Folder);
        // Progress ends with -1, the value that closes the progress display after an upload.
        Assert.Equal(-1, _progress[^1]);
        // No temporary .upload_* files may be left in the root after a successful upload.
        Assert.Empty(Directory.GetFiles(_config.RootDir, ".upload_*"));
    }

    [Fact]
    public async Task Info_AnswersAliasAndBothInboxes()
    {
        var (status, body) = await SendAsync(_config.Port, "GET", "/info");
        var json = JsonDocument.Parse(body).RootElement;
        Assert.Equal(200, status);
        Assert.Equal("Test-PC", json.GetProperty("alias").GetString());
        // The day inbox is the root itself, and the archive inbox is its Archiv subfolder.
        Assert.Equal(_config.RootDir, json.GetProperty("dayInbox").GetString());
        Assert.Equal(Path.Combine(_config.RootDir, "Archiv"), json.GetProperty("archiveInbox").GetString());
    }

    [Fact]
    public async Task Requests_AreRefusedWithTheirCodes()
    {
        // A preflight OPTIONS request gets 204 without a PIN. The other requests with a missing or
        // wrong PIN get 401.
        Assert.Equal(204, (await SendAsync(_config.Port, "OPTIONS", "/upload-day", pin: null)).Status);
        Assert.Equal(401, (await SendAsync(_config.Port, "GET", "/info", pin: null)).Status);
        Assert.Equal(401, (await SendAsync(_config.Port, "POST", "/upload-day", Zip("a.jpg"), pin: "111111")).Status);
        // A GET on an upload path is answered 404, like an unknown path.
        Assert.Equal(404, (await SendAsync(_config.Port, "GET", "/upload-day")).Status);
        // An empty body is refused with 400.
        Assert.Equal(400, (await SendAsync(_config.Port, "POST", "/upload-day", [])).Status);
        // A declared length of 2147483649, which is 2^31 + 1, is refused with 413 on the header
        // alone; no body is passed here.
        Assert.Equal(413, (await SendAsync(_config.Port, "POST", "/upload-day", pin: "424242",
            headers: "Content-Length: 2147483649")).Status);
        // A body that is not a ZIP gets 400 with a message that mentions ZIP. None of the refusals
        // in this test reaches the receive callback.
        var (status, body) = await SendAsync(_config.Port, "POST", "/upload-day", "kein zip"u8.ToArray());
        Assert.Equal(400, status);
        Assert.Contains("ZIP", body);
        Assert.Empty(_received);
    }

    [Fact]
    public async Task RejectedZip_WritesNothing_AndEndsTheProgressDisplay()
    {
        // Three rejected archives: an empty one, one with a parent-directory entry next to a valid
        // entry, and one with an absolute path.
        foreach (var zip in new[] { Zip(), Zip("ok/a.jpg", "../evil.txt"), Zip("/abs.txt") })
        {
            lock (_progress) _progress.Clear();
            Assert.Equal(400, (await SendAsync(_config.Port, "POST", "/upload-day", zip)).Status);
            // A refused upload must also end with -1, so the progress display does not stay open.
            Assert.Equal(-1, _progress[^1]);
        }
        // The valid entry ok/a.jpg from the mixed archive is not written either, because the whole
        // archive is refused. Nothing reaches the root's parent folder.
        Assert.False(Directory.Exists(Path.Combine(_config.RootDir, "ok")));
        Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(_config.RootDir)!, "evil.txt")));
    }

    [Fact]
    public async Task OverlappingUploads_BothSucceed()
    {
        var zips = new[] { Zip("260101_A/o/a.jpg"), Zip("260101_B/o/b.jpg") };
        var clients = new List<TcpClient>();
        foreach (var zip in zips)
        {
            // Header and the first half of each body, so both uploads are open at once.
            var client = new TcpClient();
            await client.ConnectAsync(IPAddress.Loopback, _config.Port);
            await client.GetStream().WriteAsync(Head("POST", "/upload-day", zip.Length, "424242"));
            await client.GetStream().WriteAsync(zip.AsMemory(0, zip.Length / 2));
            clients.Add(client);
        }
        // The pause gives the server time to accept both requests while both bodies are only half
        // sent.
        await Task.Delay(300);
        for (var i = 0; i < 2; i++)
        {
            // Each client sends the rest of its body and reads until the server closes the
            // connection. A 200 for both shows that neither upload blocked or damaged the other.
            await clients[i].GetStream().WriteAsync(zips[i].AsMemory(zips[i].Length / 2));
            var (status, body) = Parse(await new StreamReader(clients[i].GetStream()).ReadToEndAsync());
            Assert.True(status == 200, body);
            clients[i].Dispose();
        }
        Assert.True(Directory.Exists(Path.Combine(_config.RootDir, "260101_A")));
        Assert.True(Directory.Exists(Path.Combine(_config.RootDir, "260101_B")));
    }
}
