/*
 * Runs a small HTTP/1.1 server on a raw TCP listener bound to every network interface, serving one
 * request per connection. Start binds the port and launches an accept loop, and each accepted
 * client is handled on its own pool task. The handler parses the request, answers CORS preflights,
 * checks a PIN header, then either returns server info or takes a ZIP upload. An upload is
 * streamed into a temporary file, checked for unsafe entry paths and extracted over the day or
 * archive directory. Results go to the log, the receive and the progress callbacks, and a JSON
 * reply goes back to the client.
 */
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using MelvoBex.Models;

namespace MelvoBex.Services;

/// <summary>Einfacher HTTP-Fileserver für Ablage-Empfangen.</summary>
public sealed class HttpReceiveServer : IDisposable
{
    /// <summary>
    /// Each route also matches without this prefix, so "/info" and "/taltetro-sync/v1/info" both
    /// reach the same handler.
    /// </summary>
    public const string ApiPrefix = "/taltetro-sync/v1";

    /// <summary>
    /// Called at Start for port and alias and again on every request, so PIN and target directory
    /// changes apply to the next request, while a port change needs another Start.
    /// </summary>
    private readonly Func<AppConfig> _getConfig;
    private readonly Action<string> _log;
    private readonly Action<ReceiveRecord>? _onReceived;
    /// <summary>
    /// Receives a fraction from 0 to 1 with a status text, or -1 to end the display; it is invoked
    /// from thread-pool tasks, not from the thread that called Start.
    /// </summary>
    private readonly Action<double, string>? _onTransferProgress;
    private TcpListener? _listener;
    private CancellationTokenSource? _cts;
    private Task? _loop;

    /// <summary>
    /// The listener is assigned only after it started without error, so a failed bind leaves this
    /// false.
    /// </summary>
    public bool IsRunning => _listener != null;

    public HttpReceiveServer(
        Func<AppConfig> getConfig,
        Action<string> log,
        Action<ReceiveRecord>? onReceived = null,
        Action<double, string>? onTransferProgress = null)
    {
        _getConfig = getConfig;
        _log = log;
        _onReceived = onReceived;
        _onTransferProgress = onTransferProgress;
    }

    public void Start()
    {
        // Stopping first releases any earlier listener, so calling Start twice does not fail on
        // its own port.
        Stop();
        var cfg = _getConfig();
        var listener = new TcpListener(IPAddress.Any, cfg.Port);
        try
        {
            listener.Start();
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(
                $"HTTP-Port {cfg.Port} konnte nicht geöffnet werden.\n" +
                $"Ist der Port schon belegt (andere Instanz)?\n{ex.Message}", ex);
        }

        _listener = listener;
        _cts = new CancellationTokenSource();
        var token = _cts.Token;

        // The loop task is not awaited; Stop ends it by cancelling the token and stopping the
        // listener.
        _loop = Task.Run(() => AcceptLoopAsync(token), token);
        _log($"Server gestartet auf Port {cfg.Port} · Alias „{cfg.Alias}“ (alle Netzwerke)");
    }

    public void Stop()
    {
        var wasRunning = _listener != null;
        // Cancel comes before the listener stops, so the pending accept exits through one of the
        // two break paths in the loop rather than being logged as an error.
        try { _cts?.Cancel(); } catch { /* ignore */ }
        try { _listener?.Stop(); } catch { /* ignore */ }
        _listener = null;
        _cts = null;
        _loop = null;
        if (wasRunning)
            _log("Server gestoppt");
    }

    public void Dispose() => Stop();

    private async Task AcceptLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested && _listener != null)
        {
            try
            {
                var client = await _listener.AcceptTcpClientAsync(ct);
                // Fire-and-forget, so clients are served in parallel; HandleClientAsync catches
                // its own exceptions so none go unobserved.
                _ = Task.Run(() => HandleClientAsync(client, ct), ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (ObjectDisposedException)
            {
                break;
            }
            catch (Exception ex)
            {
                // Any other accept failure is logged and the loop keeps accepting.
                if (!ct.IsCancellationRequested)
                    _log($"HTTP-Fehler: {ex.Message}");
            }
        }
    }

    private async Task HandleClientAsync(TcpClient client, CancellationToken ct)
    {
        // Disposing the client closes the connection after the single response, matching the
        // "Connection: close" header that every reply sends.
        using var _ = client;
        try
        {
            client.NoDelay = true;
            await using var stream = client.GetStream();
            var req = await HttpRequest.ReadAsync(stream, ct);
            // Nothing arrived or the request line was malformed; no reply is written and the
            // connection just closes.
            if (req == null)
                return;

            // Preflight is answered before the PIN check because a browser preflight does not
            // carry the custom PIN header.
            if (req.Method == "OPTIONS")
            {
                await HttpResponse.WriteAsync(stream, 204, null, cors: true);
                return;
            }

            // Trailing slashes are ignored, so "/info/" matches; a bare "/" becomes empty and
            // falls through to 404.
            var path = req.Path.TrimEnd('/');
            var cfg = _getConfig();

            // With an empty configured PIN every request fails here, because an empty header is
            // always rejected.
            if (!PinOk(req, cfg.Pin))
            {
                await HttpResponse.WriteJsonAsync(stream, 401,
                    new { ok = false, error = "PIN ungültig" });
                return;
            }

            if (req.Method == "GET" &&
                (path is $"{ApiPrefix}/info" or "/info"))
            {
                await HttpResponse.WriteJsonAsync(stream, 200, new
                {
                    ok = true,
                    service = "TalteTro Ablage Sync",
                    version = "1.0.0",
                    alias = cfg.Alias,
                    dayInbox = cfg.DayTargetDir,
                    archiveInbox = cfg.ArchiveTargetDir,
                });
                return;
            }

            if (req.Method == "POST" &&
                (path is $"{ApiPrefix}/upload-day" or "/upload-day"))
            {
                // The folder-name header only labels the log, record and reply; files are
                // extracted straight into the target root.
                await HandleUploadAsync(stream, req, cfg.DayTargetDir, "day",
                    AppConfig.SafeFolderName(req.GetHeader("X-TalteTro-Folder-Name")));
                return;
            }

            if (req.Method == "POST" &&
                (path is $"{ApiPrefix}/upload-archive" or "/upload-archive"))
            {
                await HandleUploadAsync(stream, req, cfg.ArchiveTargetDir, "archive",
                    AppConfig.SafeFolderName(req.GetHeader("X-TalteTro-Folder-Name")));
                return;
            }

            await HttpResponse.WriteJsonAsync(stream, 404, new { ok = false, error = "not found" });
        }
        catch (Exception ex)
        {
            // No reply is attempted here, for example after an oversized header; the client sees
            // the connection close.
            _log($"Request-Fehler: {ex.Message}");
        }
    }

    private async Task HandleUploadAsync(
        NetworkStream stream,
        HttpRequest req,
        string targetRoot,
        string kind,
        string folderHint)
    {
        // A missing or unparsable Content-Length yields 0, so uploads without that header, such as
        // chunked ones, are refused here.
        if (req.ContentLength <= 0)
        {
            await HttpResponse.WriteJsonAsync(stream, 400,
                new { ok = false, error = "leerer Upload" });
            return;
        }

        // The limit is 2 GiB; a body of exactly 2,147,483,648 bytes is still accepted.
        if (req.ContentLength > 2_147_483_648L)
        {
            await HttpResponse.WriteJsonAsync(stream, 413,
                new { ok = false, error = "Datei zu groß" });
            return;
        }

        Directory.CreateDirectory(targetRoot);
        // The temporary ZIP sits inside the target root and starts with a dot. Its name carries a
        // fresh GUID, so uploads served side by side never share it.
        var tmpZip = Path.Combine(targetRoot,
            $".upload_{DateTime.Now:yyyyMMdd_HHmmss}_{Guid.NewGuid():N}.zip");

        try
        {
            _onTransferProgress?.Invoke(0, $"Empfange {kind}: {folderHint}");
            await using (var fs = File.Create(tmpZip))
            {
                // Copies exactly ContentLength bytes from the socket, which is positioned right
                // after the header.
                await CopyExactAsync(req.Body, fs, req.ContentLength, (done, total) =>
                {
                    // For example, 524,288 of 1,048,576 bytes done gives 0.5.
                    var p = total <= 0 ? 0 : (double)done / total;
                    _onTransferProgress?.Invoke(p, $"Empfange {kind}: {FormatBytes(done)} / {FormatBytes(total)}");
                });
            }

            _onTransferProgress?.Invoke(1, "Entpacken …");

            // A file that is not a ZIP makes ZipArchive throw InvalidDataException, which the
            // first catch turns into a 400.
            using var zip = ZipFile.OpenRead(tmpZip);
            var names = zip.Entries.Select(e => e.FullName).ToList();
            if (names.Count == 0)
            {
                _onTransferProgress?.Invoke(-1, "");
                await HttpResponse.WriteJsonAsync(stream, 400,
                    new { ok = false, error = "ZIP leer" });
                return;
            }

            // Sicherheit: nur relative Pfade ohne ".."
            foreach (var n in names)
            {
                // Backslashes are normalized first so entries like "..\x" are caught too; only
                // whole ".." segments are rejected, so "a/b..c" passes.
                var norm = n.Replace('\\', '/');
                if (Path.IsPathRooted(norm) || norm.Split('/').Contains(".."))
                {
                    _onTransferProgress?.Invoke(-1, "");
                    await HttpResponse.WriteJsonAsync(stream, 400,
                        new { ok = false, error = "ungültiger ZIP-Pfad" });
                    return;
                }
            }

            // Konflikt-Zählung vor Überschreiben: lokal neuer als Datei im ZIP
            var conflicts = CountNewerLocalConflicts(zip, targetRoot);
            // Counting has to happen before this call, since extraction overwrites the local files
            // whose timestamps are compared.
            ZipFile.ExtractToDirectory(tmpZip, targetRoot, overwriteFiles: true);
            // Directory entries end in a slash and are skipped: "a/", "a/x.txt" and "a/y.txt" give
            // 2.
            var fileCount = names.Count(n => !n.EndsWith('/') && !n.EndsWith('\\'));
            if (conflicts > 0)
                _log($"Hinweis: {conflicts} Datei(en) am PC waren neuer und wurden überschrieben ({folderHint}).");
            _log($"Empfangen ({kind}): {folderHint} → {targetRoot} ({fileCount} Dateien)");
            var record = new ReceiveRecord
            {
                At = DateTime.Now,
                Kind = kind,
                Folder = folderHint,
                Path = targetRoot,
                Files = fileCount,
                Conflicts = conflicts,
            };
            _onReceived?.Invoke(record);
            // A progress value of -1 ends the progress display. It is sent on success, on both
            // rejections above and on both error paths.
            _onTransferProgress?.Invoke(-1, "");

            await HttpResponse.WriteJsonAsync(stream, 200, new
            {
                ok = true,
                destination = targetRoot,
                folder = folderHint,
                files = fileCount,
                conflicts,
                kind,
            });
        }
        catch (InvalidDataException)
        {
            // Raised by a corrupt or non-ZIP archive during opening or extraction.
            _onTransferProgress?.Invoke(-1, "");
            await HttpResponse.WriteJsonAsync(stream, 400,
                new { ok = false, error = "Keine gültige ZIP-Datei" });
        }
        catch (Exception ex)
        {
            _onTransferProgress?.Invoke(-1, "");
            _log($"Fehler: {ex.Message}");
            // An early disconnect surfaces here as the "Upload unvollständig"
            // EndOfStreamException; if writing this reply fails as well, HandleClientAsync logs
            // it.
            await HttpResponse.WriteJsonAsync(stream, 500,
                new { ok = false, error = ex.Message });
        }
        finally
        {
            try
            {
                // The archive opened in the try block is disposed when that block is left, before
                // this runs, so its handle does not block the delete.
                if (File.Exists(tmpZip))
                    File.Delete(tmpZip);
            }
            catch { /* ignore */ }
        }
    }

    /// <summary>Zählt ZIP-Einträge, bei denen die lokale Datei neuer ist.</summary>
    private static int CountNewerLocalConflicts(ZipArchive zip, string targetRoot)
    {
        var n = 0;
        foreach (var entry in zip.Entries)
        {
            // Directory entries have an empty Name and are not compared.
            if (string.IsNullOrEmpty(entry.Name))
                continue;
            var rel = entry.FullName.Replace('/', Path.DirectorySeparatorChar);
            var local = Path.Combine(targetRoot, rel);
            try
            {
                if (!File.Exists(local))
                    continue;
                var localTime = File.GetLastWriteTimeUtc(local);
                var zipTime = entry.LastWriteTime.UtcDateTime;
                // ZIP times have two-second resolution, so a local file counts only if it is more
                // than 2 s newer: 10:00:03 local against 10:00:00 counts, 10:00:02 does not.
                if (localTime > zipTime.AddSeconds(2))
                    n++;
            }
            catch { /* ignore */ }
        }
        return n;
    }

    private static bool PinOk(HttpRequest req, string pin)
    {
        // A missing header comes back as "", and both sides are trimmed so surrounding spaces do
        // not matter.
        var h = req.GetHeader("X-TalteTro-Pin").Trim();
        return !string.IsNullOrEmpty(h) && h == pin.Trim();
    }

    private static async Task CopyExactAsync(
        Stream source,
        Stream dest,
        long length,
        Action<long, long>? onProgress = null)
    {
        var buffer = new byte[81920];
        long remaining = length;
        long done = 0;
        long lastReport = 0;
        while (remaining > 0)
        {
            // Never requests more than what is left, so nothing past the declared body is read
            // from the socket.
            var toRead = (int)Math.Min(buffer.Length, remaining);
            var read = await source.ReadAsync(buffer.AsMemory(0, toRead));
            // A connection that ends before length bytes turns into an exception instead of a
            // truncated ZIP.
            if (read <= 0)
                throw new EndOfStreamException("Upload unvollständig");
            await dest.WriteAsync(buffer.AsMemory(0, read));
            remaining -= read;
            done += read;
            // Reports after at least 256 KiB more and always at the end; with 81,920-byte reads
            // the first report comes after four reads at 327,680 bytes.
            if (onProgress != null && (done - lastReport >= 256 * 1024 || remaining == 0))
            {
                lastReport = done;
                onProgress(done, length);
            }
        }
    }

    private static string FormatBytes(long bytes)
    {
        if (bytes < 1024) return $"{bytes} B";
        var kb = bytes / 1024.0;
        // Values under 1 MiB are shown in KB.
        if (kb < 1024) return $"{kb:0} KB";
        var mb = kb / 1024;
        // For example, 5,242,880 bytes gives "5.0 MB" and 157,286,400 bytes gives "150 MB".
        return mb < 100 ? $"{mb:0.0} MB" : $"{mb:0} MB";
    }

    // --- minimal HTTP/1.1 ---

    private sealed class HttpRequest
    {
        public string Method { get; init; } = "";
        public string Path { get; init; } = "";
        public Dictionary<string, string> Headers { get; init; } =
            new(StringComparer.OrdinalIgnoreCase);
        public long ContentLength { get; init; }
        public Stream Body { get; init; } = Stream.Null;

        public string GetHeader(string name) =>
            Headers.TryGetValue(name, out var v) ? v : "";

        public static async Task<HttpRequest?> ReadAsync(Stream stream, CancellationToken ct)
        {
            var headerBytes = await ReadUntilDoubleCrLfAsync(stream, ct);
            if (headerBytes.Length == 0)
                return null;

            var headerText = Encoding.ASCII.GetString(headerBytes);
            // RemoveEmptyEntries drops the blank line that ends the header block.
            var lines = headerText.Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
            if (lines.Length == 0)
                return null;

            // At most three parts are taken: method, target and version; the version is not
            // checked.
            var requestLine = lines[0].Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            if (requestLine.Length < 2)
                return null;

            var method = requestLine[0].ToUpperInvariant();
            var target = requestLine[1];
            var pathOnly = target;
            // The query string is dropped; the path is not URL-decoded.
            var q = target.IndexOf('?');
            if (q >= 0)
                pathOnly = target[..q];

            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (var i = 1; i < lines.Length; i++)
            {
                var line = lines[i];
                var colon = line.IndexOf(':');
                // Lines without a name before the colon are skipped; a repeated header keeps its
                // last value.
                if (colon <= 0)
                    continue;
                var key = line[..colon].Trim();
                var val = line[(colon + 1)..].Trim();
                headers[key] = val;
            }

            long contentLength = 0;
            // A negative parsed value stays negative and is later refused by the upload size
            // check.
            if (headers.TryGetValue("Content-Length", out var clStr) &&
                long.TryParse(clStr, out var cl))
                contentLength = cl;

            return new HttpRequest
            {
                Method = method,
                Path = pathOnly,
                Headers = headers,
                ContentLength = contentLength,
                Body = stream,
            };
        }

        /// <summary>
        /// Reads one byte at a time so no body bytes are pulled into the header buffer.
        /// </summary>
        private static async Task<byte[]> ReadUntilDoubleCrLfAsync(Stream stream, CancellationToken ct)
        {
            using var ms = new MemoryStream();
            var buf = new byte[1];
            byte[] endMark = "\r\n\r\n"u8.ToArray();
            var match = 0;
            while (match < 4)
            {
                var n = await stream.ReadAsync(buf.AsMemory(0, 1), ct);
                // The peer closed; whatever arrived is returned and parsed, possibly without the
                // final blank line.
                if (n <= 0)
                    break;
                ms.WriteByte(buf[0]);
                if (buf[0] == endMark[match])
                    match++;
                else
                    match = buf[0] == endMark[0] ? 1 : 0;

                // Headers over 64 KiB throw; HandleClientAsync logs this without replying.
                if (ms.Length > 64 * 1024)
                    throw new InvalidDataException("HTTP-Header zu groß");
            }

            return ms.ToArray();
        }
    }

    private static class HttpResponse
    {
        private static readonly Dictionary<int, string> Reasons = new()
        {
            [200] = "OK",
            [204] = "No Content",
            [400] = "Bad Request",
            [401] = "Unauthorized",
            [404] = "Not Found",
            [413] = "Payload Too Large",
            [500] = "Internal Server Error",
        };

        public static Task WriteJsonAsync(Stream stream, int code, object payload) =>
            WriteAsync(stream, code, Encoding.UTF8.GetBytes(JsonSerializer.Serialize(payload)),
                "application/json; charset=utf-8", cors: true);

        public static async Task WriteAsync(
            Stream stream,
            int code,
            byte[]? body,
            string? contentType = null,
            bool cors = false)
        {
            body ??= Array.Empty<byte>();
            // An unlisted code gets "OK" as its reason phrase.
            var reason = Reasons.GetValueOrDefault(code, "OK");
            var sb = new StringBuilder();
            sb.Append($"HTTP/1.1 {code} {reason}\r\n");
            // Each connection carries one request, so the client is told the server closes it
            // after this reply.
            sb.Append("Connection: close\r\n");
            if (cors)
            {
                sb.Append("Access-Control-Allow-Origin: *\r\n");
                sb.Append("Access-Control-Allow-Headers: Content-Type, X-TalteTro-Pin, X-TalteTro-Folder-Name\r\n");
                sb.Append("Access-Control-Allow-Methods: GET, POST, OPTIONS\r\n");
            }
            if (!string.IsNullOrEmpty(contentType))
                sb.Append($"Content-Type: {contentType}\r\n");
            // The length is always sent, 0 for 204 and other empty bodies, so clients need not
            // wait for the close.
            sb.Append($"Content-Length: {body.Length}\r\n");
            sb.Append("\r\n");

            var head = Encoding.ASCII.GetBytes(sb.ToString());
            await stream.WriteAsync(head);
            if (body.Length > 0)
                await stream.WriteAsync(body);
            await stream.FlushAsync();
        }
    }
}
