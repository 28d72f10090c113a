/*
 * Checks the host's messaging one request at a time. It covers the ready message at startup and on
 * status, the exit codes without an origin and after stop, and recovery after bad frames. It also
 * runs extract and downloadLink requests against pages and DASH content served over loopback. Each
 * test makes its own Host and reads or discards the first reply before sending anything.
 */
using System.Text;
using System.Text.Json;

public class MessagingTests
{
    [Fact]
    public void ReadyAtStartAndAgainOnStatus()
    {
        using var host = new Host();
        var ready = host.Receive();
        Assert.Equal("ready", Host.Type(ready));
        // With no browser-access.json the host lists no servers, yet still sends a 48-character
        // password.
        Assert.Equal(0, ready.GetProperty("servers").GetArrayLength());
        Assert.Equal(48, ready.GetProperty("password").GetString()!.Length);
        host.Send(new { type = "status" });
        // Comparing raw text shows that status repeats the startup message exactly, password
        // included, so the password stays the same while the host runs.
        Assert.Equal(ready.GetRawText(), host.Receive().GetRawText());
    }

    [Fact]
    public void WithoutTheOriginTheHostExitsOneSilently()
    {
        using var host = new Host(origin: false);
        Assert.Equal(1, host.Exit());
        // Output is read only after the host has exited, so an empty string means no frame was
        // ever written.
        Assert.Equal("", host.Process.StandardOutput.ReadToEnd());
    }

    [Fact]
    public void StopEndsTheHostWithZero()
    {
        using var host = new Host();
        host.Receive();
        host.Send(new { type = "stop" });
        Assert.Equal(0, host.Exit());
    }

    [Fact]
    public void BadFramesAreAnsweredErrorAndReadingGoesOn()
    {
        using var host = new Host();
        host.Receive();
        // A well-formed status request padded past 16 KiB is answered with error, so the limit is
        // on frame length, not on content.
        var tooLong = Encoding.UTF8.GetBytes("{\"type\":\"status\",\"pad\":\"" + new string('x', 16 * 1024) + "\"}");
        host.SendRaw([.. BitConverter.GetBytes(tooLong.Length), .. tooLong]);
        Assert.Equal("error", Host.Type(host.Receive()));
        var badJson = Encoding.UTF8.GetBytes("{nope");
        host.SendRaw([.. BitConverter.GetBytes(badJson.Length), .. badJson]);
        Assert.Equal("error", Host.Type(host.Receive()));
        // After two bad frames a normal status still gets ready. This shows the host consumed each
        // bad body and kept the stream in step.
        host.Send(new { type = "status" });
        Assert.Equal("ready", Host.Type(host.Receive()));
    }

    [Fact]
    public void ExtractFindsBothQualitiesAndRefusesAnUnknownRoute()
    {
        int port = Host.FreePort();
        using var server = Host.Serve(Host.VideoPage(), port);
        using var host = new Host();
        host.Receive();
        string id = Guid.NewGuid().ToString();
        host.Send(new { type = "extract", id, url = "http://127.0.0.1:" + port + "/index.html" });
        var reply = host.Receive();
        Assert.Equal("extractResult", Host.Type(reply));
        var result = reply.GetProperty("result");
        Assert.Equal("direct", result.GetProperty("route").GetString());
        // The formats are sorted before comparing because their order in the reply is not checked;
        // the ids are the source labels from Host.VideoPage.
        Assert.Equal(["360p", "720p"], result.GetProperty("formats").EnumerateArray().Select(f => f.GetProperty("format_id").GetString()).Order());

        // The same id is sent again, and the error reply echoes it so that it can be matched to
        // its request.
        host.Send(new { type = "extract", id, url = "http://127.0.0.1:" + port + "/index.html", route = "nowhere" });
        reply = host.Receive();
        Assert.Equal("extractError", Host.Type(reply));
        Assert.Equal(id, reply.GetProperty("id").GetString());
        // A page that yt-dlp can't read is answered with its last error line.
        host.Send(new { type = "extract", id, url = "http://127.0.0.1:" + port + "/missing.html" });
        Assert.StartsWith("ERROR", host.Receive().GetProperty("message").GetString());
    }

    [Fact]
    public void DownloadLinkMergesTheChosenVideoWithAudio()
    {
        string folder = Directory.CreateTempSubdirectory("dash").FullName;
        // The -map and -adaptation_sets options put video and audio in separate adaptation sets,
        // so no single representation holds both streams.
        Host.Ffmpeg(folder, "-f", "lavfi", "-i", "testsrc=size=320x240:rate=10", "-f", "lavfi", "-i", "sine", "-t", "2",
            "-c:v", "libx264", "-c:a", "aac", "-map", "0:v", "-map", "1:a", "-f", "dash", "-adaptation_sets", "id=0,streams=v id=1,streams=a", "clip.mpd");
        int port = Host.FreePort();
        using var server = Host.Serve(folder, port);
        using var host = new Host();
        host.Receive();
        // Format 9 names no representation in this manifest. The request is still accepted, but it
        // finishes with success false and an ERROR message.
        host.Send(new { type = "downloadLink", id = Guid.NewGuid(), url = "http://127.0.0.1:" + port + "/clip.mpd", format = "9" });
        var failed = host.ReceiveUntil("downloadFinished")[^1];
        Assert.False(failed.GetProperty("success").GetBoolean());
        Assert.StartsWith("ERROR", failed.GetProperty("message").GetString());
        // Representation 0 is the video-only stream of the manifest made above.
        host.Send(new { type = "downloadLink", id = Guid.NewGuid(), url = "http://127.0.0.1:" + port + "/clip.mpd", format = "0", mergeAudio = true });
        var replies = host.ReceiveUntil("downloadFinished");
        // At least one downloadProgress must arrive before downloadFinished.
        Assert.Contains(replies, r => Host.Type(r) == "downloadProgress");
        Assert.True(replies[^1].GetProperty("success").GetBoolean(), replies[^1].GetRawText());
        string saved = Assert.Single(host.Downloads());
        // On success the result field holds the saved file's name, without its folder.
        Assert.Equal(replies[^1].GetProperty("result").GetString(), Path.GetFileName(saved));
        // FFmpeg given only an input lists that file's streams, which shows both the h264 video
        // and the merged aac audio.
        string streams = Host.Ffmpeg(folder, "-i", saved);
        Assert.Contains("Video: h264", streams);
        Assert.Contains("Audio: aac", streams);
    }
}
