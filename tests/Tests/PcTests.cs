using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using JalviLia;
using Sculpt.Music;
using Sculpt.Share;
using Sculpt.Video;
using StereoKit;
using Xunit;
using static Sculpt.Share.ShareProtocol;

namespace Tests;

/// <summary>The PC companion: pairing, its HTTP server, the panorama it draws and the credit line.</summary>
public sealed class PcTests : IDisposable
{
    const int W = 256, H = 128;
    readonly string dir = Directory.CreateTempSubdirectory("pc-").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    /// <summary>Another four-figure code than <paramref name="code"/>.</summary>
    static string Other(string code) => ((int.Parse(code) + 1) % 10000).ToString("0000");

    [Fact]
    public void ARightCodeGivesATokenThatSurvivesARestartAndAWrongOneIsRefused()
    {
        string file = Path.Combine(dir, "pairing.json");
        var pairing = new Pairing(file);

        Assert.Null(pairing.TryPair(Other(pairing.Code), "Quest"));
        string token = pairing.TryPair(pairing.Code, "Quest")!;

        Assert.True(pairing.Allowed(token));
        var restarted = new Pairing(file);
        Assert.True(restarted.Allowed(token));
        Assert.Equal(pairing.Id, restarted.Id);
        Assert.False(restarted.Allowed(NewToken()));
    }

    [Fact]
    public void FiveWrongCodesReRollTheCodeAndSaySo()
    {
        var pairing = new Pairing(Path.Combine(dir, "pairing.json"));
        var said = new List<string>();
        pairing.Said += said.Add;
        string first = pairing.Code;

        for (int i = 0; i < 4; i++) pairing.TryPair(Other(first), "Quest");
        Assert.Equal(first, pairing.Code);
        Assert.Empty(said);
        pairing.TryPair(Other(first), "Quest");
        string second = pairing.Code;
        for (int i = 0; i < 5; i++) pairing.TryPair(Other(second), "Quest");

        Assert.Equal([$"Five wrong pairing codes: the code is now {second}.", $"Five wrong pairing codes: the code is now {pairing.Code}."], said);
        Assert.NotEqual((first, first), (second, pairing.Code));   // one re-roll may land on the old code; two running is 1 in 10⁸
    }

    [Fact]
    public async Task TheServerPairsAHeadsetAndRefusesACallWithoutItsToken()
    {
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        int port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardOutput = true, UseShellExecute = false };
        foreach (var arg in new[] { Path.Combine(AppContext.BaseDirectory, "JalviLia.dll"), "--listen", $"http://127.0.0.1:{port}/" })
            start.ArgumentList.Add(arg);
        start.Environment["HOME"] = dir;   // its user folder is under the documents folder, which is home here
        start.Environment.Remove("XDG_CONFIG_HOME");
        using var program = Process.Start(start)!;
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            string code = (await program.StandardOutput.ReadLineAsync(timeout.Token))!.Split(' ')[^1];
            Assert.StartsWith("Listening on", await program.StandardOutput.ReadLineAsync(timeout.Token));
            using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/"), Timeout = TimeSpan.FromSeconds(5) };
            async Task<HttpResponseMessage> Pair(string c) =>
                await http.PostAsync("pair", new StringContent(ToJson(new PairRequest(c, "Quest")), Encoding.UTF8, "application/json"));

            Assert.Equal(HttpStatusCode.Forbidden, (await Pair(Other(code))).StatusCode);
            var paired = await Pair(code);
            Assert.Equal(HttpStatusCode.OK, paired.StatusCode);
            var reply = FromJson<PairReply>(await paired.Content.ReadAsStringAsync())!;

            Assert.Equal(HttpStatusCode.Unauthorized, (await http.GetAsync("jobs/x")).StatusCode);
            http.DefaultRequestHeaders.Add(TokenHeader, reply.Token);
            Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync("jobs/x")).StatusCode);   // past the token, no such job
        }
        finally
        {
            program.Kill(true);
            program.WaitForExit();
        }
    }

    [Fact]
    public void APanoramaSegmentLightsTheColumnOfItsDirectionAndNotTheBack()
    {
        var canvas = new PanoramaCanvas(W, H, new byte[W * H * 3]);
        var white = new Color32(255, 255, 255, 255);
        canvas.AddSegment(new Vec3(-0.1f, 0, -2), new Vec3(0.1f, 0, -2), white, white, 0.1f, 0.1f, 0);   // ahead
        canvas.AddSegment(new Vec3(-2, 0, -0.1f), new Vec3(-2, 0, 0.1f), white, white, 0.1f, 0.1f, 0);   // to the left
        var nv12 = new byte[W * H * 3 / 2];

        canvas.Render(nv12);

        byte Luma(int x, int y) => nv12[y * W + x];
        Assert.All(new[] { Luma(W / 2, H / 2), Luma(W / 4, H / 2) }, l => Assert.True(l > 200, $"lit: {l}"));
        Assert.All(new[] { Luma(0, H / 2), Luma(3 * W / 4, H / 2), Luma(W / 2, H / 4), Luma(W / 2, 3 * H / 4) }, l => Assert.Equal(16, l));
    }

    [Fact]
    public void CreditTextPaintsAboveTheHorizonAheadAndNowhereElse()
    {
        var rgb = new byte[W * H * 3];

        CreditText.Draw(rgb, W, H, "created using", 8, 0, 2, Vector3.One, 1);

        var changed = Enumerable.Range(0, W * H).Where(p => rgb[p * 3] != 0).Select(p => (x: p % W, y: p / W)).ToList();
        Assert.True(changed.Count(p => p.y < H / 2) > 50, $"{changed.Count} pixels painted");
        Assert.All(changed, p => Assert.True(Math.Abs(p.x - W / 2) < W / 6 && p.y > H / 2 - 16 && p.y < H / 2 + 6, $"painted at {p}"));
    }

    [Fact]
    public void ClientPathsAndNamesAreKeptInsideTheirFolder()
    {
        Assert.Equal("loops/a/b.wav", SafeRelative(@"loops\a/b.wav"));
        Assert.Equal("", SafeRelative(null));
        Assert.All(new[] { "..", "loops/../../etc", "./a", "C:/Windows", "a/b\tc" }, p => Assert.Null(SafeRelative(p)));

        Assert.Equal("passwd", SafeFileName("../../etc/passwd"));
        Assert.Equal("c.wav", SafeFileName(@"..\songs\c.wav"));
        Assert.Equal("what_ now_.wav", SafeFileName("what: now?.wav"));
        Assert.Equal("song", SafeFileName(" song.. "));
        Assert.Equal("file", SafeFileName("..."));
        Assert.Equal(120, SafeFileName(new string('x', 200) + ".wav").Length);
    }

    [Fact]
    public void FolderKindsAndTheirFileTypesAreChecked()
    {
        Assert.True(TryKind("renders", out var kind));
        Assert.Equal(Kind.Renders, kind);
        Assert.False(TryKind("99", out _));
        Assert.False(TryKind("Desktop", out _));

        Assert.True(Allowed(Kind.Samples, "kick.WAV"));
        Assert.False(Allowed(Kind.Samples, "kick.mp3"));
        Assert.True(Allowed(Kind.Renders, "song.mp4"));
        Assert.False(Allowed(Kind.Songs, "song.json.exe"));
        Assert.True(Allowed(Kind.Midi, "tune.midi"));
    }
}

[CollectionDefinition("Pc video", DisableParallelization = true)]
public sealed class PcVideoCollection;

/// <summary>A song made into a 360 MP4; the render sets the visuals' static look, so it runs alone.</summary>
[Collection("Pc video")]
public sealed class PcVideoTests : IDisposable
{
    readonly string dir = Directory.CreateTempSubdirectory("pc-video-").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    [Fact]
    public void ASongRendersToAnMp4WhosePictureAndWholeAmbisonicSoundReadBack()
    {
        string mp4 = Path.Combine(dir, "hello.mp4");
        Song song = SongFile.FromJson(SampleSongs.All[0].Json, "Hello");
        using var encoder = Encoders.Create("ffmpeg");

        var done = PcVideo.Render(SongExport.Copy(song), mp4, new SongExport.Options(), "Hello", encoder,
            width: 256, height: 128, fps: 4, maxSeconds: 1);

        var video = EncodedVideo.ReadMp4(mp4);
        Assert.Equal((256, 128, 4), (video.Width, video.Height, video.Count));
        Assert.Equal([mp4], Directory.GetFiles(dir));   // the temporary sound and picture are gone
        var decode = new ProcessStartInfo("ffmpeg") { RedirectStandardOutput = true, UseShellExecute = false };
        foreach (var arg in new[] { "-v", "error", "-i", mp4, "-map", "0:a", "-f", "f32le", "-" }) decode.ArgumentList.Add(arg);
        using var ffmpeg = Process.Start(decode)!;
        using var pcm = new MemoryStream();
        ffmpeg.StandardOutput.BaseStream.CopyTo(pcm);
        ffmpeg.WaitForExit();
        Assert.Equal(0, ffmpeg.ExitCode);
        Assert.InRange(pcm.Length / (4 * 4 * 48000.0), done.Seconds - 0.1, done.Seconds + 0.1);   // the whole song; four float channels, first order
    }
}
