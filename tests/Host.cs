/*
 * Test harness for the native messaging host, plus helpers the tests share. A Host copies the
 * built host into a fresh temp folder and starts it with redirected streams. It exchanges
 * length-prefixed JSON frames: Send writes a 4-byte length followed by UTF-8 JSON, and Receive
 * reads the same shape back. Stderr is collected into Errors on a background thread, so every read
 * of Errors must lock it. Static helpers run the bundled FFmpeg, serve a folder over loopback
 * HTTP, pick a free port and write a sample video page; Dispose kills the process tree and deletes
 * the temp folder.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The built host started as the browser starts it: a copy of build/host with its Tools/, the
/// origin argument, HOME in a temp folder, the explorer.exe stand-in first on PATH, and native
/// messaging frames on stdin and stdout.
/// </summary>
internal sealed class Host : IDisposable
{
    /// <summary>
    /// Resolved once per run by walking up from the test binaries to the folder that holds stubs.
    /// </summary>
    public static readonly string Root = FindRoot();
    public readonly string Folder = Directory.CreateTempSubdirectory("host").FullName;
    public readonly Process Process;
    public readonly StringBuilder Errors = new();
    public string Home => Path.Combine(Folder, "home");

    public Host(string? config = null, bool origin = true)
    {
        string built = Path.Combine(Root, "build", "host");
        // browser-access.json is skipped so that each test controls the server config; only the
        // config argument can create it in the copy.
        foreach (string file in Directory.GetFiles(built).Where(f => Path.GetFileName(f) != "browser-access.json"))
            File.Copy(file, Path.Combine(Folder, Path.GetFileName(file)));
        // Tools is linked rather than copied, so every Host uses the same bundled executables
        // without copying them again.
        Directory.CreateSymbolicLink(Path.Combine(Folder, "Tools"), Path.Combine(built, "Tools"));
        Directory.CreateDirectory(Home);
        if (config is not null) File.WriteAllText(Path.Combine(Folder, "browser-access.json"), config);
        var info = new ProcessStartInfo(Path.Combine(Folder, "NativeMessagingHost"))
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
        };
        // The host takes the calling extension's origin as its argument; origin: false leaves it
        // out so a test can check the host's exit code without it.
        if (origin) info.ArgumentList.Add("chrome-extension://EXTENSION_ID_PLACEHOLDER/");
        info.Environment["HOME"] = Home;
        // stubs/bin is put first so its explorer.exe is found before any other; the colon
        // separator is the Unix PATH form.
        info.Environment["PATH"] = Path.Combine(Root, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH");
        Process = Process.Start(info)!;
        // The handler is attached before BeginErrorReadLine so that no line is missed. It runs on
        // a pool thread, which is why it takes the lock.
        Process.ErrorDataReceived += (_, e) => { lock (Errors) Errors.AppendLine(e.Data); };
        Process.BeginErrorReadLine();
    }

    public void SendRaw(byte[] frame)
    {
        Process.StandardInput.BaseStream.Write(frame);
        Process.StandardInput.BaseStream.Flush();
    }

    public void Send(object message)
    {
        var body = JsonSerializer.SerializeToUtf8Bytes(message);
        // BitConverter writes the length in the machine's byte order, which is the order native
        // messaging frames use.
        SendRaw([.. BitConverter.GetBytes(body.Length), .. body]);
    }

    /// <summary>The next reply; a hang guard, not a timing check, fails a host that never answers.</summary>
    public JsonElement Receive()
    {
        // The read runs on a task so that a host which never answers fails the Assert below
        // instead of blocking the test run.
        var read = Task.Run(() =>
        {
            var header = new byte[4];
            Process.StandardOutput.BaseStream.ReadExactly(header);
            // The header is decoded in the same native order that Send uses. For example, a 6-byte
            // body has the header 06 00 00 00 on a little-endian machine.
            var body = new byte[BitConverter.ToInt32(header)];
            Process.StandardOutput.BaseStream.ReadExactly(body);
            // Clone gives an element that stays valid apart from its JsonDocument, so callers can
            // keep replies after this method returns.
            return JsonDocument.Parse(body).RootElement.Clone();
        });
        Assert.True(read.Wait(TimeSpan.FromMinutes(3)), "the host did not answer");
        return read.Result;
    }

    public static string Type(JsonElement message) => message.GetProperty("type").GetString()!;

    /// <summary>Replies up to and including the first of one of the given types.</summary>
    public List<JsonElement> ReceiveUntil(params string[] types)
    {
        var replies = new List<JsonElement>();
        // The do-while always reads at least one reply. With no types given, Contains is always
        // false, so reading goes on until the guard in Receive fails.
        do replies.Add(Receive());
        while (!types.Contains(Type(replies[^1])));
        return replies;
    }

    public int Exit()
    {
        // The exit code is read only after the wait has succeeded, since it is not available while
        // the process runs.
        Assert.True(Process.WaitForExit(TimeSpan.FromMinutes(1)), "the host did not exit");
        return Process.ExitCode;
    }

    /// <summary>
    /// A missing Downloads folder counts as no downloads; files in subfolders are included.
    /// </summary>
    public string[] Downloads() => Directory.Exists(Path.Combine(Home, "Downloads"))
        ? Directory.GetFiles(Path.Combine(Home, "Downloads"), "*", SearchOption.AllDirectories) : [];

    public void Dispose()
    {
        // Kill(true) ends the whole process tree, so tools the host started are stopped before the
        // folder is deleted.
        if (!Process.HasExited) Process.Kill(true);
        Process.Dispose();
        Directory.Delete(Folder, true);
    }

    /// <summary>Runs the Tools/ FFmpeg in a folder and returns what it wrote to stderr.</summary>
    public static string Ffmpeg(string folder, params string[] args)
    {
        var info = new ProcessStartInfo(Path.Combine(Root, "build", "host", "Tools", "ffmpeg.exe")) { WorkingDirectory = folder, RedirectStandardError = true };
        // -hide_banner, -nostdin and -y go before the caller's arguments: no banner in the
        // returned text, no reading from input, and existing outputs are overwritten.
        foreach (string arg in new[] { "-hide_banner", "-nostdin", "-y" }.Concat(args)) info.ArgumentList.Add(arg);
        using var ffmpeg = Process.Start(info)!;
        // Stderr is read to the end before WaitForExit so a full pipe cannot stall FFmpeg. When it
        // is called with only -i, this text is the stream listing that tests search.
        string errors = ffmpeg.StandardError.ReadToEnd();
        ffmpeg.WaitForExit();
        return errors;
    }

    /// <summary>Serves a folder's files on a loopback port; other paths answer 404.</summary>
    public static HttpListener Serve(string folder, int port)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                // The URL path, with its leading slash removed, is resolved inside folder, so
                // /clip.m3u8 maps to folder/clip.m3u8.
                string file = Path.Combine(folder, context.Request.Url!.AbsolutePath.TrimStart('/'));
                if (File.Exists(file)) await context.Response.OutputStream.WriteAsync(await File.ReadAllBytesAsync(file));
                else context.Response.StatusCode = 404;
                context.Response.Close();
            }
        });
        return listener;
    }

    public static int FreePort()
    {
        // Port 0 lets the system pick an unused loopback port. The probe is stopped right away so
        // the caller can bind that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>A page with a &lt;video&gt; holding two qualities, in a new temp folder.</summary>
    public static string VideoPage()
    {
        string folder = Directory.CreateTempSubdirectory("page").FullName;
        // Two sources labelled 720p and 360p, which the extract tests expect back as format ids.
        File.WriteAllText(Path.Combine(folder, "index.html"), "<html><head><title>Clip</title></head><body><video controls>" +
            "<source src=\"high.mp4\" type=\"video/mp4\" res=\"720\" label=\"720p\">" +
            "<source src=\"low.mp4\" type=\"video/mp4\" res=\"360\" label=\"360p\"></video></body></html>");
        return folder;
    }

    private static string FindRoot()
    {
        var folder = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(folder.FullName, "stubs"))) folder = folder.Parent!;
        return folder.FullName;
    }
}
