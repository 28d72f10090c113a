/*
 * Runs as a browser extension's native messaging host: it reads length-prefixed JSON commands on
 * standard input and writes length-prefixed JSON replies on standard output. For each configured
 * remote server it opens a password-protected HTTP proxy on a loopback port, and each proxied
 * connection is carried over its own WSS connection to that server. Other commands save HLS or
 * DASH streams with FFmpeg or hand media work to LinkExtractor, using the same local proxies.
 * Replies come from the command loop and from background tasks at the same time, so every reply
 * goes through Send, which serializes the writes.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

internal static class Program
{
    /// <summary>
    /// Standard input and output carry the native messaging frames, so nothing else in the process
    /// may write to the console.
    /// </summary>
    private static readonly Stream Input = Console.OpenStandardInput();
    private static readonly Stream Output = Console.OpenStandardOutput();
    /// <summary>
    /// Allows one writer at a time, so a 4-byte length prefix and its JSON body from one reply are
    /// never interleaved with another reply.
    /// </summary>
    private static readonly SemaphoreSlim WriteGate = new(1, 1);
    /// <summary>
    /// Cancelled when Main exits; the command loop, every accept loop and every proxied connection
    /// watch this token.
    /// </summary>
    private static readonly CancellationTokenSource Stop = new();
    private static readonly string Origin = "chrome-extension://EXTENSION_ID_PLACEHOLDER/";
    private static readonly string User = "sentinel-chrome";
    /// <summary>
    /// Made fresh for each process run: 24 random bytes give 48 hex characters, and the extension
    /// learns them only from the "ready" message.
    /// </summary>
    private static readonly string LocalPassword = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
    private static readonly List<ProxyRoute> Routes = [];
    /// <summary>
    /// Maps each route id to the loopback port its listener was given, for example "germany-direct"
    /// to 54321; a repeated id keeps only the last port.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, int> PortMap = [];

    private static IReadOnlyList<LinkExtractor.RouteOption> MediaRoutes()
    {
        return Routes
            .Select(r => new LinkExtractor.RouteOption(r.Config.id, "http://" + Uri.EscapeDataString(User) + ":" + Uri.EscapeDataString(LocalPassword) +
                "@127.0.0.1:" + PortMap[r.Config.id]))
            .ToArray();
    }

    /// <summary>
    /// Returns 1 when started without the expected origin argument, 0 after a normal end of the
    /// command loop, and 2 after a startup or loop failure.
    /// </summary>
    private static async Task<int> Main(string[] args)
    {
        // Native messaging passes the extension origin. Reject direct execution.
        if (!args.Any(s => s.StartsWith("chrome-extension://", StringComparison.OrdinalIgnoreCase) && s.TrimEnd('/') + "/" == Origin))
            return 1;

        try
        {
            string configFile = Path.Combine(AppContext.BaseDirectory, "browser-access.json");
            // A missing config file gives an empty server list, so the host still reports "ready"
            // but with no proxies.
            AccessConfig? config = File.Exists(configFile)
                ? JsonSerializer.Deserialize<AccessConfig>(await File.ReadAllTextAsync(configFile))
                : new AccessConfig([]);
            if (config?.servers is null) throw new InvalidDataException("Invalid browser-access.json configuration");

            foreach (var c in config.servers)
            {
                if (c.id.Length > 24 || !Uri.TryCreate(c.url, UriKind.Absolute, out var serverUri)
                    || serverUri.Scheme != "wss" || string.IsNullOrWhiteSpace(c.password))
                    throw new InvalidDataException("Invalid secure server configuration");
                // This id is accepted only for one exact host and port, and only with a pin of
                // exactly 64 hex characters, which is a SHA-256 hash.
                if (c.id == "germany-direct" && (serverUri.Host != "203.0.113.24" || serverUri.Port != 8447 ||
                    c.tlsCertSha256 is null || c.tlsCertSha256.Length != 64 || !Regex.IsMatch(c.tlsCertSha256, "^[0-9a-fA-F]{64}$")))
                    throw new InvalidDataException("Direct Germany requires a pinned German TLS endpoint");
                // Port 0 lets the operating system pick a free port, which is then read back from
                // LocalEndpoint.
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start(100);
                var route = new ProxyRoute(c, listener);
                Routes.Add(route);
                PortMap[c.id] = ((IPEndPoint)listener.LocalEndpoint).Port;
                // Accepting starts at once, while later routes are still being set up.
                _ = Task.Run(() => AcceptLoop(route));
            }

            // Tells the extension every route's port and the local proxy credentials it must send
            // as Basic auth.
            await Send(new
            {
                type = "ready",
                servers = Routes.Select(route => new { id = route.Config.id, name = route.Config.name, port = PortMap[route.Config.id] }).ToArray(),
                username = User,
                password = LocalPassword
            });

            await ReadMessages();
            return 0;
        }
        catch (Exception ex)
        {
            await Send(new { type = "error", message = ex.Message });
            return 2;
        }
        finally
        {
            // Cancelling Stop and stopping the listeners makes each AcceptLoop throw
            // OperationCanceledException or ObjectDisposedException, and either one ends that
            // loop.
            Stop.Cancel();
            foreach (var route in Routes) route.Listener.Stop();
        }
    }

    /// <summary>
    /// Handles one framed command at a time until input ends, a "stop" command arrives or Stop is
    /// cancelled; long jobs run on background tasks so the next command can be read.
    /// </summary>
    private static async Task ReadMessages()
    {
        while (!Stop.IsCancellationRequested)
        {
            try
            {
                var header = new byte[4];
                await Input.ReadExactlyAsync(header, Stop.Token);
                // The 4-byte prefix is read in the machine's native byte order, the same order
                // Send uses to write it.
                int length = BitConverter.ToInt32(header);
                // 2 bytes is the smallest JSON object ("{}"). Anything outside 2..16384 is read and
                // dropped, so the next header starts where it should, and gets an error reply.
                if (length is < 2 or > 16 * 1024)
                {
                    // For example, a length of 20000 is drained as 16384 bytes and then 3616; a
                    // negative length drains nothing.
                    for (int left = length; left > 0; left -= 16 * 1024)
                        await Input.ReadExactlyAsync(new byte[Math.Min(left, 16 * 1024)], Stop.Token);
                    throw new InvalidDataException("Native message exceeds size limit");
                }
                var body = new byte[length];
                await Input.ReadExactlyAsync(body, Stop.Token);
                using var doc = JsonDocument.Parse(body);
                // A missing or non-string type becomes "", which matches no branch, so the message
                // is ignored.
                string type = doc.RootElement.TryGetProperty("type", out var value) ? value.GetString() ?? "" : "";
                if (type == "status")
                    await Send(new
                    {
                        type = "ready",
                        servers = Routes.Select(r => new { id = r.Config.id, name = r.Config.name, port = PortMap[r.Config.id] }).ToArray(),
                        username = User,
                        password = LocalPassword
                    });
                else if (type == "download")
                {
                    // GetProperty throws when a field is missing; the outer catch turns that into
                    // a generic "error" reply.
                    string id = doc.RootElement.GetProperty("id").GetString() ?? "";
                    string url = doc.RootElement.GetProperty("url").GetString() ?? "";
                    string label = doc.RootElement.GetProperty("label").GetString() ?? "";
                    string kind = doc.RootElement.GetProperty("kind").GetString() ?? "";
                    try { await StartMediaDownloadAsync(id, url, label, kind); }
                    catch (Exception ex) { await Send(new { type = "downloadError", id, message = ex.Message }); }
                }
                else if (type == "extract")
                {
                    string id = doc.RootElement.GetProperty("id").GetString() ?? "";
                    string url = doc.RootElement.GetProperty("url").GetString() ?? "";
                    string chosen = doc.RootElement.TryGetProperty("route", out var choice) && choice.ValueKind == JsonValueKind.String
                        ? choice.GetString() ?? "auto"
                        : "auto";
                    // Commands whose id is not a GUID are dropped without any reply, because
                    // replies are matched to requests by that id.
                    if (!Guid.TryParse(id, out _)) continue;
                    // The route list is captured here, before the background task starts.
                    var available = MediaRoutes();
                    _ = Task.Run(async () =>
                    {
                        try { await Send(new { type = "extractResult", id, result = await LinkExtractor.Inspect(url, chosen, available) }); }
                        catch (Exception ex) { await Send(new { type = "extractError", id, message = ex.Message }); }
                    });
                }
                else if (type == "downloadLink")
                {
                    var jobId = doc.RootElement.GetProperty("id").GetString() ?? "";
                    var direct = doc.RootElement.GetProperty("url").GetString() ?? "";
                    var selectedFormat = doc.RootElement.GetProperty("format").GetString() ?? "";
                    // Unlike "extract", which defaults to "auto", a download with no route given
                    // goes "direct".
                    var chosenRoute = doc.RootElement.TryGetProperty("route", out var route) && route.ValueKind == JsonValueKind.String
                        ? route.GetString() ?? "direct"
                        : "direct";
                    // Only a JSON true turns merging on; a missing field, false or a string such
                    // as "true" all leave it off.
                    bool mergeAudio = doc.RootElement.TryGetProperty("mergeAudio", out var choice) &&
                        choice.ValueKind == JsonValueKind.True;
                    if (!Guid.TryParse(jobId, out _)) continue;
                    var available = MediaRoutes();
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            // Validate runs inside the task, so a rejected URL is reported as a
                            // failed "downloadFinished" rather than stopping the command loop.
                            LinkExtractor.Validate(direct);
                            await Send(new { type = "downloadStarted", id = jobId,
                                message = "Selected quality is downloading through " + chosenRoute + "." });
                            var result = await LinkExtractor.Download(jobId, direct, selectedFormat,
                                mergeAudio, chosenRoute, available,
                                progress => Send(new { type = "downloadProgress", id = jobId, progress }));
                            await Send(new { type = "downloadFinished", id = jobId, success = true, result });
                        }
                        catch (Exception ex) { await Send(new { type = "downloadFinished", id = jobId, success = false, message = ex.Message }); }
                    });
                }
                else if (type == "openDownloads")
                {
                    string id = doc.RootElement.TryGetProperty("id", out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
                    if (!Guid.TryParse(id, out _)) continue;
                    try
                    {
                        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                            "Downloads", "Sentinel Videos");
                        Directory.CreateDirectory(folder);
                        // The folder is passed through ArgumentList, so a profile path that
                        // contains spaces is handed over as one argument.
                        Process.Start(new ProcessStartInfo("explorer.exe") { UseShellExecute = true, ArgumentList = { folder } });
                        await Send(new { type = "downloadsOpened", id });
                    }
                    catch (Exception ex) { await Send(new { type = "extractError", id, message = ex.Message }); }
                }
                else if (type == "stop") break;
            }
            catch (EndOfStreamException) { break; }
            catch (OperationCanceledException) { break; }
            catch (Exception ex) { await Send(new { type = "error", message = ex.Message }); }
        }
    }

    /// <summary>
    /// Checks the request, starts FFmpeg and returns once the "downloadStarted" reply is sent; a
    /// background task then reads FFmpeg's output and later reports "downloadFinished".
    /// </summary>
    private static async Task StartMediaDownloadAsync(string id, string url, string label, string kind)
    {
        // The URL must be absolute http or https and at most 7800 characters, and the id must be a
        // GUID, so that id[..8] below always has eight characters.
        if (id.Length > 90 || !Guid.TryParse(id, out _) || url.Length > 7800 ||
            !Uri.TryCreate(url, UriKind.Absolute, out var mediaUri) ||
            (mediaUri.Scheme != Uri.UriSchemeHttp && mediaUri.Scheme != Uri.UriSchemeHttps))
            throw new InvalidDataException("Invalid media download address");
        if (kind is not "hls" and not "dash")
            throw new InvalidDataException("Only HLS and DASH need the streaming helper");

        string ffmpeg = Path.Combine(AppContext.BaseDirectory, "Tools", "ffmpeg.exe");
        if (!File.Exists(ffmpeg)) throw new FileNotFoundException("FFmpeg was not installed with Sentinel Browser. Re-run the installer.");

        // Characters that are not allowed in file names and control characters become underscores,
        // for example "a/b:c" becomes "a_b_c".
        string safeName = new(label.Select(ch => Path.GetInvalidFileNameChars().Contains(ch) || char.IsControl(ch) ? '_' : ch).ToArray());
        // Surrounding dots and spaces are trimmed after replacement, and the name is then cut to
        // 100 characters.
        safeName = safeName.Trim().Trim('.');
        if (safeName.Length > 100) safeName = safeName[..100];
        // This strips a trailing extension from the label, for example "clip.mp4" becomes "clip";
        // a dot followed by more title text, as in "Dr. Who", is kept.
        // A label that becomes blank falls back to "Sentinel Video".
        if (Path.GetExtension(safeName) is { Length: <= 5 } extension && extension.Skip(1).All(char.IsLetterOrDigit))
            safeName = Path.GetFileNameWithoutExtension(safeName);
        if (string.IsNullOrWhiteSpace(safeName)) safeName = "Sentinel Video";
        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "Sentinel Videos");
        Directory.CreateDirectory(folder);
        // Names follow "<label>-yyyyMMdd-HHmmss-<first 8 id characters>.mp4" in UTC, so two saves
        // of the same label in the same second still differ by id.
        string target = Path.Combine(folder, safeName + "-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + id[..8] + ".mp4");

        var info = new ProcessStartInfo(ffmpeg)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardError = true,
            WorkingDirectory = folder
        };
        // -n stops FFmpeg from overwriting an existing file, "-c copy" remuxes the stream without
        // re-encoding, and "-progress pipe:2" writes key=value progress lines to standard error,
        // which is the only stream redirected.
        foreach (string arg in new[] { "-hide_banner", "-loglevel", "error", "-nostdin", "-n", "-stats_period", "0.7", "-progress", "pipe:2",
            "-i", url, "-c", "copy", "-movflags", "+faststart", target })
            info.ArgumentList.Add(arg);

        // Only standard error is redirected, and it is read until it closes, so FFmpeg cannot
        // stall on a full error pipe.
        var ff = Process.Start(info) ?? throw new IOException("Could not start FFmpeg.");
        await Send(new { type = "downloadStarted", id, message = "Saving stream to Downloads\\Sentinel Videos", file = Path.GetFileName(target) });
        _ = Task.Run(async () =>
        {
            try
            {
                // Starting at -1000 makes the first total_size line pass the 750 ms check at once,
                // since 0 - (-1000) is 1000.
                long latest = -1000;
                var watch = Stopwatch.StartNew();
                while (await ff.StandardError.ReadLineAsync() is { } line)
                {
                    // Reports are rate-limited to one every 750 ms or more; total_size lines that
                    // arrive in between are skipped.
                    if (line.StartsWith("total_size=", StringComparison.Ordinal) && watch.ElapsedMilliseconds - latest >= 750)
                    {
                        // A value that does not parse leaves bytes at 0, which is shown as
                        // "Unknown"; for example, 5242880 bytes is shown as "5.0 MiB".
                        long.TryParse(line["total_size=".Length..], out long bytes);
                        var progress = new
                        {
                            step = "downloading",
                            percent = (double?)null,
                            loaded = bytes > 0 ? (bytes / 1048576.0).ToString("0.0") + " MiB" : "Unknown",
                            total = "Unknown",
                            speed = "Unknown",
                            remaining = "Unknown"
                        };
                        await Send(new { type = "downloadProgress", id, progress });
                        latest = watch.ElapsedMilliseconds;
                    }
                }
                await ff.WaitForExitAsync();
                // Any nonzero FFmpeg exit code, including one caused by -n finding an existing
                // file, is reported with the same generic failure message.
                await Send(new { type = "downloadFinished", id, success = ff.ExitCode == 0,
                    file = Path.GetFileName(target), message = ff.ExitCode == 0 ? "" : "Stream could not be saved. It may require authorization or DRM." });
            }
            catch { }
            finally { ff.Dispose(); }
        });
    }

    /// <summary>
    /// Writes one native messaging frame: the byte count of the UTF-8 JSON as a 4-byte native-order
    /// integer, then the bytes. Serializing happens before the gate is taken, so the lock is held
    /// only for the writes.
    /// </summary>
    private static async Task Send(object value)
    {
        var data = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value));
        await WriteGate.WaitAsync();
        try
        {
            await Output.WriteAsync(BitConverter.GetBytes(data.Length));
            await Output.WriteAsync(data);
            await Output.FlushAsync();
        }
        finally { WriteGate.Release(); }
    }

    /// <summary>
    /// Hands each accepted client to its own task, so one slow client does not block the others;
    /// other accept errors are retried after a 200 ms pause.
    /// </summary>
    private static async Task AcceptLoop(ProxyRoute route)
    {
        while (!Stop.IsCancellationRequested)
        {
            try
            {
                var socket = await route.Listener.AcceptTcpClientAsync(Stop.Token);
                _ = Task.Run(() => ServeConnection(socket, route));
            }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            catch { await Task.Delay(200); }
        }
    }

    /// <summary>
    /// Runs one proxy request: it reads the request headers, checks the local credentials, allows
    /// only a CONNECT to port 443 or a plain-http GET, HEAD or POST to port 80, opens a WSS
    /// connection to the route, then copies bytes both ways until either side ends.
    /// </summary>
    private static async Task ServeConnection(TcpClient client, ProxyRoute route)
    {
        using var _ = client;
        using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(Stop.Token);
        var ct = lifetime.Token;
        var tcp = client.GetStream();
        try
        {
            string header = await ReadHeader(tcp, ct);
            var lines = header.Split("\r\n");
            var request = lines[0].Split(' ');
            if (request.Length < 3)
            {
                await Fail(tcp, 400, ct);
                return;
            }

            // For this user and a 48-character password the credentials are 64 bytes, which Base64
            // turns into 88 characters, so expected is 94 characters long.
            string expected = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(User + ":" + LocalPassword));
            var provided = lines.FirstOrDefault(x => x.StartsWith("Proxy-Authorization:", StringComparison.OrdinalIgnoreCase))
                ?.Split(':', 2)[1].Trim() ?? "";
            // The provided value is padded or cut to the expected length so the constant-time
            // compare sees arrays of equal length; the separate length check then rejects headers
            // that were longer or shorter.
            if (!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(expected), Encoding.ASCII.GetBytes(provided.PadRight(expected.Length)[..expected.Length])) ||
                provided.Length != expected.Length)
            {
                await Fail(tcp, 407, ct);
                return;
            }

            bool tunnel;
            string target;
            int port;
            string? initialHttp = null;
            if (request[0] == "CONNECT")
            {
                tunnel = true;
                // A target such as "example.com:443" splits into two parts; an IPv6 literal splits
                // into more and is refused with 403.
                var parts = request[1].Split(':');
                if (parts.Length != 2 || !int.TryParse(parts[1], out port) || port != 443)
                {
                    await Fail(tcp, 403, ct);
                    return;
                }
                target = parts[0];
            }
            else
            {
                // A non-CONNECT request must use an absolute http URI, as browsers send to a
                // proxy; https is reachable only through CONNECT.
                if (!Uri.TryCreate(request[1], UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttp ||
                    (request[0] != "GET" && request[0] != "HEAD" && request[0] != "POST"))
                {
                    await Fail(tcp, 405, ct);
                    return;
                }
                tunnel = false;
                target = uri.Host;
                port = uri.IsDefaultPort ? 80 : uri.Port;
                if (port != 80)
                {
                    await Fail(tcp, 403, ct);
                    return;
                }
                var forwarded = lines.Where(x => !x.StartsWith("Proxy-Authorization:", StringComparison.OrdinalIgnoreCase)
                    && !x.StartsWith("Proxy-Connection:", StringComparison.OrdinalIgnoreCase)
                    && !x.StartsWith("Connection:", StringComparison.OrdinalIgnoreCase)).ToList();
                forwarded[0] = request[0] + " " + uri.PathAndQuery + " " + request[2];
                // The header text ends in "\r\n\r\n", so splitting it leaves two empty trailing
                // entries; inserting at Count - 2 puts "Connection: close" after the last real
                // header and keeps the blank line that ends the headers.
                forwarded.Insert(forwarded.Count - 2, "Connection: close");
                initialHttp = string.Join("\r\n", forwarded);
            }

            // Only letters, digits, dots and hyphens are allowed, 1 to 253 characters with no
            // empty label, so the host can be put into the server query string as it is.
            if (!Regex.IsMatch(target, "^[a-z0-9.-]{1,253}$", RegexOptions.IgnoreCase) || target.Contains(".."))
            {
                await Fail(tcp, 403, ct);
                return;
            }

            using var ws = new ClientWebSocket();
            // The remote server gets its own per-route credentials, which are separate from the
            // local proxy password.
            ws.Options.SetRequestHeader("Authorization", "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(route.Config.username + ":" + route.Config.password)));
            ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(25);
            if (!string.IsNullOrWhiteSpace(route.Config.tlsCertSha256))
            {
                var expectedPin = Convert.FromHexString(route.Config.tlsCertSha256);
                // With a pin set, a certificate is accepted when the host name matches, the
                // current time is inside its validity period, and the SHA-256 hash of the
                // certificate equals the pin; other chain errors do not reject it.
                ws.Options.RemoteCertificateValidationCallback = (_, certificate, _, errors) =>
                {
                    if (certificate is null || errors.HasFlag(System.Net.Security.SslPolicyErrors.RemoteCertificateNameMismatch)) return false;
                    using var certificate2 = new X509Certificate2(certificate);
                    DateTime now = DateTime.UtcNow;
                    if (now < certificate2.NotBefore.ToUniversalTime() || now > certificate2.NotAfter.ToUniversalTime()) return false;
                    return CryptographicOperations.FixedTimeEquals(
                        certificate2.GetCertHash(HashAlgorithmName.SHA256), expectedPin);
                };
            }
            var serverUri = new Uri(route.Config.url + "?host=" + Uri.EscapeDataString(target) + "&port=" + port);
            // A single 15-second deadline covers both the WebSocket handshake and the wait for the
            // READY message.
            using var connectDeadline = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            await ws.ConnectAsync(serverUri, connectDeadline.Token);
            var ready = new byte[32];
            var readyResult = await ws.ReceiveAsync(new ArraySegment<byte>(ready), connectDeadline.Token);
            // The server must answer with the text message "READY" before any client bytes are
            // sent or the 200 reply is written.
            if (readyResult.MessageType != WebSocketMessageType.Text || Encoding.UTF8.GetString(ready, 0, readyResult.Count) != "READY")
                throw new IOException("Remote route did not confirm readiness");
            if (tunnel) await WriteText(tcp, "HTTP/1.1 200 Connection Established\r\n\r\n", ct);
            else await ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(initialHttp!)), WebSocketMessageType.Binary, true, ct);

            using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, Stop.Token);
            var toWs = PumpTcpToWs(tcp, ws, linked.Token);
            var toTcp = PumpWsToTcp(ws, tcp, linked.Token);
            // When either direction ends, the other is cancelled, and the using blocks then close
            // the WebSocket and the client.
            await Task.WhenAny(toWs, toTcp);
            linked.Cancel();
        }
        catch
        {
            // A 502 is written only while the socket still reports a connection; errors from
            // writing it are ignored.
            if (client.Connected)
                try { await Fail(tcp, 502, CancellationToken.None); }
                catch { }
        }
    }

    /// <summary>
    /// Reads one byte at a time so that nothing past the blank line is consumed and any body stays
    /// in the stream for the pump; headers are capped at 16 KiB.
    /// </summary>
    private static async Task<string> ReadHeader(Stream stream, CancellationToken ct)
    {
        var result = new List<byte>(2048);
        var one = new byte[1];
        while (result.Count < 16 * 1024)
        {
            if (await stream.ReadAsync(one, ct) != 1) throw new EndOfStreamException();
            result.Add(one[0]);
            int n = result.Count;
            // 13 and 10 are CR and LF, so this is the "\r\n\r\n" that ends the header block.
            if (n >= 4 && result[n - 4] == 13 && result[n - 3] == 10 && result[n - 2] == 13 && result[n - 1] == 10)
                return Encoding.ASCII.GetString(result.ToArray());
        }
        throw new InvalidDataException("HTTP request headers too large");
    }

    private static async Task PumpTcpToWs(Stream tcp, ClientWebSocket ws, CancellationToken ct)
    {
        var buffer = new byte[32 * 1024];
        while (!ct.IsCancellationRequested && ws.State == WebSocketState.Open)
        {
            int read = await tcp.ReadAsync(buffer, ct);
            if (read == 0) break;
            await ws.SendAsync(new ArraySegment<byte>(buffer, 0, read), WebSocketMessageType.Binary, true, ct);
        }
    }

    /// <summary>
    /// Only binary frame data is written to the client; text frames are dropped and a close frame
    /// ends the pump.
    /// </summary>
    private static async Task PumpWsToTcp(ClientWebSocket ws, Stream tcp, CancellationToken ct)
    {
        var buffer = new byte[32 * 1024];
        while (!ct.IsCancellationRequested && ws.State == WebSocketState.Open)
        {
            var result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
            if (result.MessageType == WebSocketMessageType.Close) break;
            if (result.MessageType == WebSocketMessageType.Binary)
                await tcp.WriteAsync(buffer.AsMemory(0, result.Count), ct);
        }
    }

    private static Task WriteText(Stream s, string value, CancellationToken ct) => s.WriteAsync(Encoding.ASCII.GetBytes(value), ct).AsTask();
    /// <summary>
    /// Sends an empty response that closes the connection; 407 also includes Proxy-Authenticate so
    /// the browser retries with the local credentials.
    /// </summary>
    private static async Task Fail(Stream stream, int status, CancellationToken ct)
    {
        string reason = status == 407 ? "Proxy Authentication Required" : status == 403 ? "Forbidden" :
            status == 400 ? "Bad Request" : status == 405 ? "Method Not Allowed" : "Bad Gateway";
        string body = "HTTP/1.1 " + status + " " + reason + "\r\nConnection: close\r\nContent-Length: 0\r\n" +
            (status == 407 ? "Proxy-Authenticate: Basic realm=\"Sentinel Browser\"\r\n" : "") + "\r\n";
        await WriteText(stream, body, ct);
    }

    /// <summary>
    /// The property names are lowercase to match the JSON keys in browser-access.json;
    /// tlsCertSha256 is an optional 64-hex-character certificate pin.
    /// </summary>
    private sealed record RouteConfig(
        string id,
        string name,
        string url,
        string username,
        string password,
        string? tlsCertSha256 = null);
    private sealed record AccessConfig(List<RouteConfig> servers);
    /// <summary>
    /// Links a route's configuration with the loopback listener that serves it.
    /// </summary>
    private sealed record ProxyRoute(RouteConfig Config, TcpListener Listener);
}
