/*
 * Drives the host's download messages end to end. Each test starts a Host, discards its first
 * reply (the ready message), sends JSON requests and reads replies until a terminal type. HLS
 * content is made with the bundled FFmpeg and served over loopback by Host.Serve. Results are
 * checked both in the reply fields and in the files left under the temp HOME's Downloads folder.
 */
using System.Text.Json;

public class DownloadTests
{
    [Fact]
    public void HlsStreamIsSavedAsMp4()
    {
        string folder = Directory.CreateTempSubdirectory("hls").FullName;
        // Three seconds of test pattern with a sine tone are cut into one-second VOD segments, so
        // clip.m3u8 lists several segments that the host must fetch and join.
        Host.Ffmpeg(folder, "-f", "lavfi", "-i", "testsrc=size=320x240:rate=10", "-f", "lavfi", "-i", "sine", "-t", "3",
            "-c:v", "libx264", "-c:a", "aac", "-f", "hls", "-hls_time", "1", "-hls_playlist_type", "vod", "clip.m3u8");
        int port = Host.FreePort();
        using var server = Host.Serve(folder, port);
        using var host = new Host();
        // Discards the ready message the host sends at startup; without this it would be read as
        // the reply to the download request below.
        host.Receive();
        host.Send(new { type = "download", id = Guid.NewGuid(), url = "http://127.0.0.1:" + port + "/clip.m3u8", label = "My clip.mp4", kind = "hls" });
        var replies = host.ReceiveUntil("downloadFinished");
        string file = replies[0].GetProperty("file").GetString()!;
        // The first reply is downloadStarted and already carries the chosen file name. The label's
        // .mp4 does not come before the hyphen, so "My clip.mp4" becomes a name that starts with
        // "My clip-".
        Assert.Equal("downloadStarted", Host.Type(replies[0]));
        Assert.StartsWith("My clip-", file);
        Assert.True(replies[^1].GetProperty("success").GetBoolean());
        Assert.Equal(file, replies[^1].GetProperty("file").GetString());
        // Exactly one file exists anywhere under Downloads, and its name is the one the replies
        // reported.
        Assert.Equal(file, Path.GetFileName(Assert.Single(host.Downloads())));
    }

    [Fact]
    public void BadDownloadsAreRefusedAndAMissingStreamFails()
    {
        int port = Host.FreePort();
        using var server = Host.Serve(Directory.CreateTempSubdirectory("empty").FullName, port);
        using var host = new Host();
        host.Receive();
        string id = Guid.NewGuid().ToString(), playlist = "http://127.0.0.1:" + port + "/clip.m3u8";
        // Each tuple breaks one rule: an id that is not a GUID, an ftp URL, and a kind other than
        // hls. Each is answered at once with a single downloadError.
        foreach (var (badId, url, kind) in new[] { ("not-a-guid", playlist, "hls"), (id, "ftp://127.0.0.1/clip.m3u8", "hls"), (id, playlist, "mp4") })
        {
            host.Send(new { type = "download", id = badId, url, label = "clip", kind });
            Assert.Equal("downloadError", Host.Type(host.Receive()));
        }
        // A valid request for a playlist that the server answers with 404 is accepted, so the
        // failure only arrives later as downloadFinished with success false.
        host.Send(new { type = "download", id, url = playlist, label = "clip", kind = "hls" });
        Assert.False(host.ReceiveUntil("downloadFinished")[^1].GetProperty("success").GetBoolean());
    }

    [Fact]
    public void OpenDownloadsStartsExplorerWithTheFolder()
    {
        using var host = new Host();
        host.Receive();
        string id = Guid.NewGuid().ToString();
        // A message whose id is not a GUID gets no reply, so the first reply is the second one's.
        host.Send(new { type = "openDownloads", id = "not-a-guid" });
        host.Send(new { type = "openDownloads", id });
        var reply = host.Receive();
        Assert.Equal("downloadsOpened", Host.Type(reply));
        Assert.Equal(id, reply.GetProperty("id").GetString());
        // Opening the folder leaves exactly one directory under Downloads in the temp HOME; its
        // full path is what explorer.exe must receive.
        string folder = Assert.Single(Directory.GetDirectories(Path.Combine(host.Home, "Downloads")));
        // The stand-in runs beside the host; wait until it has named the folder on stderr.
        SpinWait.SpinUntil(() => { lock (host.Errors) return host.Errors.ToString().Contains("explorer.exe: " + folder); }, TimeSpan.FromMinutes(1));
        lock (host.Errors) Assert.Contains("explorer.exe: " + folder, host.Errors.ToString());
    }
}
