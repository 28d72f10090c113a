/*
 * Exercises the proxy ports the host opens for each configured server, using the tunnel process
 * built under build/tunnel. Tunnel is shared by every test in the class as a fixture. It starts
 * that process with the argument 0 and parses the first JSON line it prints into a ready server
 * entry; With copies that entry with one field changed. Each test writes a config, reads the
 * host's ready message for the listening ports and Basic credentials, then speaks raw HTTP to
 * those ports. The targets on ports 80 and 443 are served on loopback inside the test itself.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

/// <summary>The wss tunnel stand-in (build/tunnel), and its ready browser-access.json entry.</summary>
public sealed class Tunnel : IDisposable
{
    public readonly Process Process;
    public readonly Dictionary<string, string> Entry;

    public Tunnel()
    {
        Process = Process.Start(new ProcessStartInfo(Path.Combine(Host.Root, "build", "tunnel", "TunnelServer"), "0") { RedirectStandardOutput = true })!;
        string line;
        // Lines before the first one starting with '{' are skipped. If the output ends first,
        // ReadLine returns null and the fixture fails with an IOException.
        do line = Process.StandardOutput.ReadLine() ?? throw new IOException("the tunnel stand-in did not start");
        while (!line.StartsWith('{'));
        Entry = JsonSerializer.Deserialize<Dictionary<string, string>>(line)!;
    }

    /// <summary>
    /// Each call builds a new dictionary, so changing the copy never alters Entry, which other
    /// tests share.
    /// </summary>
    public Dictionary<string, string> With(string key, string value) => new(Entry) { [key] = value };

    public void Dispose()
    {
        Process.Kill();
        Process.Dispose();
    }
}

public class ProxyTests(Tunnel tunnel) : IClassFixture<Tunnel>
{
    /// <summary>
    /// Serializes to {"servers":[...]} with one array element per entry given, in the order given.
    /// </summary>
    private static string Config(params object[] servers) => JsonSerializer.Serialize(new { servers });

    /// <summary>The servers' proxy ports, and the Proxy-Authorization the host wants.</summary>
    private static (int[] Ports, string Auth) Ready(Host host)
    {
        var ready = host.Receive();
        // The tests index these ports by the entry's position in the config. The header value is
        // Basic followed by base64 of username:password.
        return (ready.GetProperty("servers").EnumerateArray().Select(s => s.GetProperty("port").GetInt32()).ToArray(), "Basic " +
            Convert.ToBase64String(Encoding.UTF8.GetBytes(ready.GetProperty("username").GetString() + ":" + ready.GetProperty("password").GetString())));
    }

    /// <summary>Sends a request to a proxy port and reads until the connection ends.</summary>
    private static string Through(int port, string request)
    {
        using var client = new TcpClient("127.0.0.1", port);
        // The extra CRLF ends the header block started by the request text; ReadToEnd then waits
        // until the proxy closes the connection.
        client.GetStream().Write(Encoding.ASCII.GetBytes(request + "\r\n"));
        return new StreamReader(client.GetStream()).ReadToEnd();
    }

    private static string Get(string url, string auth) => "GET " + url + " HTTP/1.1\r\nHost: 127.0.0.1\r\nProxy-Authorization: " + auth + "\r\n";

    [Fact]
    public void HttpGetIsTunnelledToPort80()
    {
        string folder = Directory.CreateTempSubdirectory("web").FullName;
        File.WriteAllText(Path.Combine(folder, "hello.txt"), "hello through the tunnel");
        // The file is served on port 80 because the GET URL carries no port and the request must
        // reach it through the tunnel.
        using var web = Host.Serve(folder, 80);
        using var host = new Host(Config(tunnel.Entry));
        var (ports, auth) = Ready(host);
        string reply = Through(ports[0], Get("http://127.0.0.1/hello.txt", auth));
        Assert.StartsWith("HTTP/1.1 200", reply);
        Assert.Contains("hello through the tunnel", reply);
    }

    [Fact]
    public void ConnectTo443CarriesBytesBothWays()
    {
        var echo = new TcpListener(IPAddress.Loopback, 443);
        echo.Start();
        try
        {
            _ = Task.Run(async () =>
            {
                using var peer = await echo.AcceptTcpClientAsync();
                // Copying the stream into itself echoes every byte back, for the single connection
                // accepted.
                await peer.GetStream().CopyToAsync(peer.GetStream());
            });
            using var host = new Host(Config(tunnel.Entry));
            var (ports, auth) = Ready(host);
            using var client = new TcpClient("127.0.0.1", ports[0]);
            var stream = client.GetStream();
            stream.Write(Encoding.ASCII.GetBytes("CONNECT localhost:443 HTTP/1.1\r\nHost: localhost:443\r\nProxy-Authorization: " + auth + "\r\n\r\n"));
            // The buffer is exactly as long as the expected answer, so the read stops before any
            // tunnelled bytes.
            var answer = new byte["HTTP/1.1 200 Connection Established\r\n\r\n".Length];
            stream.ReadExactly(answer);
            Assert.Equal("HTTP/1.1 200 Connection Established\r\n\r\n", Encoding.ASCII.GetString(answer));
            stream.Write("ping"u8);
            var back = new byte[4];
            stream.ReadExactly(back);
            Assert.Equal("ping", Encoding.ASCII.GetString(back));
        }
        finally { echo.Stop(); }
    }

    [Fact]
    public void ExtractThroughAServerRoute()
    {
        using var web = Host.Serve(Host.VideoPage(), 80);
        using var host = new Host(Config(tunnel.Entry));
        host.Receive();
        // Setting route to the server's id sends extraction through that server, and the reply
        // names the route that was used.
        host.Send(new { type = "extract", id = Guid.NewGuid(), url = "http://127.0.0.1/index.html", route = tunnel.Entry["id"] });
        var result = host.Receive().GetProperty("result");
        Assert.Equal(tunnel.Entry["id"], result.GetProperty("route").GetString());
        Assert.Equal(2, result.GetProperty("formats").GetArrayLength());
    }

    [Fact]
    public void RefusalsAnswer407And403And502()
    {
        var refused = tunnel.With("id", "refused");
        // The second entry gets a wrong password, and its proxy port, ports[1], is the one that
        // answers 502 below.
        refused["password"] = "wrong";
        using var host = new Host(Config(tunnel.Entry, refused));
        var (ports, auth) = Ready(host);
        // Credentials other than the host's are answered with 407.
        Assert.StartsWith("HTTP/1.1 407", Through(ports[0], Get("http://127.0.0.1/", "Basic d3Jvbmc6d3Jvbmc=")));
        // A CONNECT to a port other than 443 is answered with 403, even with valid credentials.
        Assert.StartsWith("HTTP/1.1 403", Through(ports[0], "CONNECT localhost:8443 HTTP/1.1\r\nProxy-Authorization: " + auth + "\r\n"));
        Assert.StartsWith("HTTP/1.1 502", Through(ports[1], Get("http://127.0.0.1/", auth)));
    }

    [Fact]
    public void BadServerEntriesAreAnsweredErrorWithExit2()
    {
        // Each config breaks one rule: an id of 25 characters, an https url, a blank password, the
        // id germany-direct, and a JSON null in place of an object.
        foreach (string config in new[]
        {
            Config(tunnel.With("id", new string('x', 25))),
            Config(tunnel.With("url", "https://localhost:8443/")),
            Config(tunnel.With("password", " ")),
            // The pinned endpoint's address is not used: the check refuses before connecting.
            Config(tunnel.With("id", "germany-direct")),
            "null"
        })
        {
            using var host = new Host(config);
            // A bad config gets a single error frame and exit code 2, so the ready message is
            // never sent.
            Assert.Equal("error", Host.Type(host.Receive()));
            Assert.Equal(2, host.Exit());
        }
    }
}
