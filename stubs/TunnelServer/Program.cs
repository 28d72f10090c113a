// Stand-in for the remote wss tunnel server that each server in browser-access.json names. It
// listens with TLS on loopback, with a self-signed certificate made at start for localhost and
// 127.0.0.1, and prints that certificate's SHA-256 pin and a ready browser-access.json server
// entry. A WebSocket with the right Authorization Basic credentials is connected to the host and
// port in its query: the server sends the text frame READY, then binary frames carry the bytes
// both ways until either side ends.
// Usage: TunnelServer [port (0: any free one)] [username] [password]
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

int port = args.Length > 0 ? int.Parse(args[0]) : 0;
string username = args.Length > 1 ? args[1] : "tunnel";
string password = args.Length > 2 ? args[2] : Convert.ToHexString(RandomNumberGenerator.GetBytes(16));

using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256);
var names = new SubjectAlternativeNameBuilder();
names.AddDnsName("localhost");
names.AddIpAddress(IPAddress.Loopback);
request.CertificateExtensions.Add(names.Build());
using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));

var builder = WebApplication.CreateSlimBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, listen => listen.UseHttps(certificate)));
var app = builder.Build();
app.UseWebSockets();
string expected = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(username + ":" + password));
app.Run(async context =>
{
    if (!context.WebSockets.IsWebSocketRequest || context.Request.Headers.Authorization != expected)
    {
        context.Response.StatusCode = 401;
        return;
    }
    using var target = new TcpClient();
    try { await target.ConnectAsync(context.Request.Query["host"].ToString(), int.Parse(context.Request.Query["port"].ToString())); }
    catch
    {
        context.Response.StatusCode = 502;
        return;
    }
    using var socket = await context.WebSockets.AcceptWebSocketAsync();
    await socket.SendAsync("READY"u8.ToArray(), WebSocketMessageType.Text, true, default);
    var stream = target.GetStream();
    var toTarget = Task.Run(async () =>
    {
        var buffer = new byte[32 * 1024];
        while (true)
        {
            var received = await socket.ReceiveAsync(buffer, default);
            if (received.MessageType == WebSocketMessageType.Close) break;
            await stream.WriteAsync(buffer.AsMemory(0, received.Count));
        }
    });
    var fromTarget = Task.Run(async () =>
    {
        var buffer = new byte[32 * 1024];
        int read;
        while ((read = await stream.ReadAsync(buffer)) > 0)
            await socket.SendAsync(buffer.AsMemory(0, read), WebSocketMessageType.Binary, true, default);
    });
    // A closing handshake, not a cancelled receive, ends the socket: cancelling would abort it
    // and could drop frames that are still on their way.
    await Task.WhenAny(toTarget, fromTarget);
    try { await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, default); }
    catch { }
});
await app.StartAsync();

int bound = new Uri(app.Urls.First()).Port;
string pin = Convert.ToHexString(certificate.GetCertHash(HashAlgorithmName.SHA256));
Console.WriteLine("pin: " + pin);
Console.WriteLine(JsonSerializer.Serialize(new
{
    id = "local-tunnel",
    name = "Local tunnel",
    url = "wss://localhost:" + bound + "/",
    username,
    password,
    tlsCertSha256 = pin
}));
await app.WaitForShutdownAsync();
