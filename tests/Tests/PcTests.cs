/*
 * Tests the PC companion in two ways. Some tests call Pairing, PanoramaCanvas, CreditText and the
 * ShareProtocol helpers directly. Others launch JalviLia.dll as a child process on a loopback port
 * and drive it over HTTP, standard input and output, and UDP. Start launches the process and reads
 * the pairing code from its first output line, and Paired then adds the token to the client. Each
 * test runs in its own temporary folder, which is both the process's working and home folder.
 * Dispose kills every launched process tree before deleting that folder. The Ffmpeg helper is also
 * used by PcVideoTests, which runs in a collection that does not run in parallel.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using JalviLia;
using ObtaRen.Audio;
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
    /// <summary>
    /// A 2:1 canvas, as for an equirectangular picture; the panorama test expects column W/2 to be
    /// straight ahead and W/4 to be on the left.
    /// </summary>
    const int W = 256, H = 128;
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own folder.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("pc-").FullName;
    /// <summary>
    /// Every process Start launches, kept so Dispose can end them.
    /// </summary>
    readonly List<Process> programs = [];

    public void Dispose()
    {
        // Kill(true) ends the whole tree, including any ffmpeg a render started; waiting for exit
        // lets the folder be deleted once nothing runs in it.
        foreach (var program in programs) { program.Kill(true); program.WaitForExit(); }
        Directory.Delete(dir, true);
    }

    /// <summary>Another four-figure code than <paramref name="code"/>.</summary>
    static string Other(string code) => ((int.Parse(code) + 1) % 10000).ToString("0000");

    /// <summary>The server started as the README says, in this test's folder on a free port: the process, the code it shows and a client for it.</summary>
    async Task<(Process program, string code, HttpClient http)> Start(params string[] settings)
    {
        // Binding to port 0 makes the system choose a free port; the listener is stopped so the
        // server can take that port.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        int port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        // The settings are appended after the --listen URL, so a test can add flags such as
        // --ffmpeg or --beacon.
        var start = new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "JalviLia.dll"), "--listen", $"http://127.0.0.1:{port}/", .. settings])
            { WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardInput = true, UseShellExecute = false };
        start.Environment["HOME"] = dir;   // its user folder is under the documents folder, which is home here
        // With XDG_CONFIG_HOME unset, configuration paths fall back to ones under HOME, which
        // keeps them inside this test's folder.
        start.Environment.Remove("XDG_CONFIG_HOME");
        var program = Process.Start(start)!;
        // The process is recorded before any read, so Dispose still kills it if a read below times
        // out.
        programs.Add(program);
        // The token bounds both reads; ReadLineAsync throws when it fires, instead of hanging on a
        // server that never speaks.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        // The pairing code is the last space-separated word of the first line, e.g. "... 4821"
        // gives "4821".
        string code = (await program.StandardOutput.ReadLineAsync(timeout.Token))!.Split(' ')[^1];
        // The second line must start with "Listening on", so requests are only sent once the
        // server is up.
        Assert.StartsWith("Listening on", await program.StandardOutput.ReadLineAsync(timeout.Token));
        return (program, code, new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/"), Timeout = TimeSpan.FromSeconds(5) });
    }

    /// <summary>
    /// Returns the raw response so tests can check the status code; the device name is always
    /// "Quest".
    /// </summary>
    static async Task<HttpResponseMessage> Pair(HttpClient http, string code) =>
        await http.PostAsync("pair", new StringContent(ToJson(new PairRequest(code, "Quest")), Encoding.UTF8, "application/json"));

    /// <summary>
    /// Awaits the call and parses its body as T with ShareProtocol's JSON settings.
    /// </summary>
    static async Task<T> Read<T>(Task<HttpResponseMessage> call) => FromJson<T>(await (await call).Content.ReadAsStringAsync())!;

    /// <summary>The server started and paired with: the client carries the token.</summary>
    async Task<HttpClient> Paired(params string[] settings)
    {
        var (_, code, http) = await Start(settings);
        // From here on, every request from this client carries the token in TokenHeader.
        http.DefaultRequestHeaders.Add(TokenHeader, (await Read<PairReply>(Pair(http, code))).Token);
        return http;
    }

    /// <summary>What ffmpeg writes to its output for these arguments.</summary>
    internal static byte[] Ffmpeg(params string[] args)
    {
        // Uses the ffmpeg on PATH; only standard output is captured.
        using var ffmpeg = Process.Start(new ProcessStartInfo("ffmpeg", args) { RedirectStandardOutput = true, UseShellExecute = false })!;
        using var output = new MemoryStream();
        // All output is read before WaitForExit, so a full pipe cannot stall ffmpeg while the test
        // waits on it.
        ffmpeg.StandardOutput.BaseStream.CopyTo(output);
        ffmpeg.WaitForExit();
        Assert.Equal(0, ffmpeg.ExitCode);
        return output.ToArray();
    }

    [Fact]
    public void ARightCodeGivesATokenThatSurvivesARestartAndAWrongOneIsRefused()
    {
        string file = Path.Combine(dir, "pairing.json");
        var pairing = new Pairing(file);

        // A wrong code gives no token.
        Assert.Null(pairing.TryPair(Other(pairing.Code), "Quest"));
        string token = pairing.TryPair(pairing.Code, "Quest")!;

        Assert.True(pairing.Allowed(token));
        // A second Pairing over the same file stands for a restart; the token and Id must come
        // back from the file.
        var restarted = new Pairing(file);
        Assert.True(restarted.Allowed(token));
        Assert.Equal(pairing.Id, restarted.Id);
        // A freshly made token that was never issued is refused.
        Assert.False(restarted.Allowed(NewToken()));
    }

    [Fact]
    public void FiveWrongCodesReRollTheCodeAndSaySo()
    {
        var pairing = new Pairing(Path.Combine(dir, "pairing.json"));
        var said = new List<string>();
        pairing.Said += said.Add;
        string first = pairing.Code;

        // Four misses leave the code and say nothing.
        for (int i = 0; i < 4; i++) pairing.TryPair(Other(first), "Quest");
        Assert.Equal(first, pairing.Code);
        Assert.Empty(said);
        // The fifth miss re-rolls the code and raises Said once.
        pairing.TryPair(Other(first), "Quest");
        string second = pairing.Code;
        // The count starts again for the new code, so five more misses re-roll it a second time.
        for (int i = 0; i < 5; i++) pairing.TryPair(Other(second), "Quest");

        Assert.Equal([$"Five wrong pairing codes: the code is now {second}.", $"Five wrong pairing codes: the code is now {pairing.Code}."], said);
        Assert.NotEqual((first, first), (second, pairing.Code));   // one re-roll may land on the old code; two running is 1 in 10⁸
    }

    [Fact]
    public async Task TheServerPairsAHeadsetAndRefusesACallWithoutItsToken()
    {
        var (_, code, http) = await Start();

        // A wrong code is Forbidden, not Unauthorized.
        Assert.Equal(HttpStatusCode.Forbidden, (await Pair(http, Other(code))).StatusCode);
        var paired = await Pair(http, code);
        Assert.Equal(HttpStatusCode.OK, paired.StatusCode);
        var reply = FromJson<PairReply>(await paired.Content.ReadAsStringAsync())!;

        // Without the token header any job request is Unauthorized, before the job id is looked
        // at.
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.GetAsync("jobs/x")).StatusCode);
        http.DefaultRequestHeaders.Add(TokenHeader, reply.Token);
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync("jobs/x")).StatusCode);   // past the token, no such job
    }

    [Fact]
    public async Task TypedCommandsMakeANewCodeListTheHeadsetsAndForgetThem()
    {
        var (program, code, http) = await Start();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        // Writes a command to the server's standard input and takes the next output line as its
        // answer, so each command must print exactly one line or later answers fall out of step.
        async Task<string> Type(string command)
        {
            program.StandardInput.WriteLine(command);
            return (await program.StandardOutput.ReadLineAsync(timeout.Token))!;
        }
        http.DefaultRequestHeaders.Add(TokenHeader, (await Read<PairReply>(Pair(http, code))).Token);

        // The listing names the device given at pairing.
        Assert.StartsWith("Quest, paired ", await Type("headsets"));
        // The "code" command prints the new code as its last word.
        string fresh = (await Type("code")).Split(' ')[^1];
        Assert.Equal(HttpStatusCode.OK, (await Pair(http, fresh)).StatusCode);
        // Two headsets are counted: the pairing above and the one with the fresh code.
        Assert.Equal("Forgot 2 paired headset(s).", await Type("forget"));
        Assert.Equal("No headset is paired.", await Type("headsets"));
        // Forgetting invalidates tokens already handed out.
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.GetAsync("jobs/x")).StatusCode);
        Assert.Equal(fresh == code ? HttpStatusCode.OK : HttpStatusCode.Forbidden, (await Pair(http, code)).StatusCode);   // the old code, unless the new one drew it again
    }

    [Fact]
    public async Task TheServerAnswersHelloWithoutATokenAndSendsItsBeaconToTheDiscoveryPort()
    {
        using var udp = new UdpClient();
        // ReuseAddress lets this socket share the discovery port with another listener on the
        // machine.
        udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        // The socket is bound before the server starts, so no early beacon is missed.
        udp.Client.Bind(new IPEndPoint(IPAddress.Loopback, DiscoveryPort));
        // --beacon gives the address the server sends its beacons to.
        var (_, code, http) = await Start("--beacon", "127.0.0.1");
        int port = http.BaseAddress!.Port;

        // Hello is fetched with no token header.
        var hello = FromJson<Hello>(await http.GetStringAsync("hello"))!;
        var paired = await Read<PairReply>(Pair(http, code));
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        Beacon beacon;
        do beacon = FromJson<Beacon>(Encoding.UTF8.GetString((await udp.ReceiveAsync(timeout.Token)).Buffer))!;
        while (beacon.Port != port);   // another server on this machine may be announcing itself too

        // Hello carries the same id and name that pairing returned.
        Assert.Equal(new Hello(App, ShareProtocol.Version, paired.Id, paired.Name), hello);
        Assert.Equal(new Beacon(App, ShareProtocol.Version, paired.Id, paired.Name, port), beacon);
    }

    [Fact]
    public async Task AnUploadIsListedWithItsLengthAndDownloadedTheSameAndAStrayPathAWrongTypeAndAStrangerAreRefused()
    {
        var http = await Paired();
        string wav = Path.Combine(dir, "take.wav");
        // A 1.5 s tone at 48 kHz, so the listing's Seconds can be checked.
        Wav.WriteSampler24(wav, Tones.Sung(220, 1.5), 48000, 57, null, 0);
        byte[] bytes = File.ReadAllBytes(wav);

        // "%3F" decodes to '?', which the server replaces with '_'.
        Assert.Equal("a_take.wav", (await Read<Saved>(http.PostAsync("files/Samples/loops?name=a%3Ftake.wav", new ByteArrayContent(bytes)))).Name);
        var item = Assert.Single(FromJson<Listing>(await http.GetStringAsync("files/Samples/loops"))!.Items);
        Assert.Equal(("a_take.wav", false, bytes.LongLength, 1.5), (item.Name, item.Folder, item.Size, item.Seconds));
        Assert.Equal(bytes, await http.GetByteArrayAsync("files/Samples/loops/a_take.wav"));
        // The kind is matched without regard to case, and a subfolder is listed as a folder with
        // zero seconds.
        Assert.Contains(FromJson<Listing>(await http.GetStringAsync("files/samples"))!.Items, e => e is { Name: "loops", Folder: true, Seconds: 0 });

        // "%2F" smuggles a slash, so the decoded path climbs out of Songs; it is refused as
        // BadRequest.
        Assert.Equal(HttpStatusCode.BadRequest, (await http.GetAsync("files/Songs/..%2Fpairing.json")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await http.PostAsync("files/Samples?name=take.mp3", new ByteArrayContent(bytes))).StatusCode);
        // The refused upload left no file behind.
        Assert.DoesNotContain(FromJson<Listing>(await http.GetStringAsync("files/Samples"))!.Items, e => !e.Folder);
        http.DefaultRequestHeaders.Remove(TokenHeader);
        // The same download without the token is Unauthorized.
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.GetAsync("files/Samples/loops/a_take.wav")).StatusCode);
    }

    [Fact]
    public async Task AMidiFileSentIsMadeIntoASong()
    {
        var http = await Paired();

        var reply = await Read<MidiSongReply>(http.PostAsync("midi?name=Band", new ByteArrayContent(SongMidiTests.Band)));

        // The same bytes built directly must give the same name, JSON and summary the server
        // replied with.
        var made = MidiSong.Build([("Band.mid", SongMidiTests.Band)], "Band");
        Assert.Equal(new MidiSongReply("Band", made.Json, made.Summary), reply);
    }

    /// <summary>One bar of the library's tone, behind the listener, where nothing but the song's lines is drawn.</summary>
    const string Behind = """
        {"Version":1,"Bpm":240,"KeyRoot":0,"Scale":"MajorPentatonic","Snap":true,"SnapBeats":0.5,
         "MeterTop":2,"MeterBottom":4,"FadeInSec":0,"FadeOutSec":0,"Sounds":{},
         "Tracks":[
          {"IsClick":true,"Name":"Click","SoundName":"","SoundId":null,"Octave":4,"Mute":true,"Solo":false,"Volume":0.6,"Place":[0,-0.95,-1],"Bars":1,"Notes":[]},
          {"IsClick":false,"Name":"Tone","SoundName":"midi:basic Tone","SoundId":null,"Octave":4,"Mute":false,"Solo":false,"Volume":0.8,"Place":[0,0,1.2]}],
         "Sections":[{"Name":"Main","Colour":0,"Lanes":[{"Bars":1,"Notes":[{"Beat":0,"Midi":60,"Velocity":0.8,"Length":2}]}]}],
         "Chain":[0],"Edit":0,"PitchShortNotes":true}
        """;

    /// <summary>
    /// The fake ffmpeg below is a shell script made executable with Unix file modes, so this test
    /// cannot run on Windows.
    /// </summary>
    [Fact, System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
    public async Task ASongNamingLibrarySoundsRendersWithSoundAndLinesAndIsServedFromRenders()
    {
        // An ffmpeg that keeps the ambisonic pass the video's sound is made from, which is done when ffmpeg starts.
        string ffmpeg = Path.Combine(dir, "ffmpeg"), sound = Path.Combine(dir, "sound.wav");
        // "for last; do :; done" leaves the final argument, the output path, in last; stripping
        // ".video.tmp.mp4" gives the stem of the sibling sound file to copy. The braces are
        // doubled for C# interpolation, and exec hands over to the real ffmpeg.
        File.WriteAllText(ffmpeg, $"#!/bin/sh\nfor last; do :; done\ncp \"${{last%.video.tmp.mp4}}.sound.tmp.wav\" '{sound}'\nexec ffmpeg \"$@\"\n");
        // Owner read, write and execute, so the server can run the script.
        File.SetUnixFileMode(ffmpeg, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var http = await Paired("--ffmpeg", ffmpeg);

        // The render answers with a job at once; its state is polled until it leaves "running".
        var job = await Read<JobState>(http.PostAsync("render?name=Behind", new StringContent(Behind)));
        using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(3));
        while (job.State == "running")
        {
            // Task.Delay throws once the three-minute token fires, ending a render that never
            // finishes.
            await Task.Delay(500, timeout.Token);
            job = FromJson<JobState>(await http.GetStringAsync($"jobs/{job.Id}"))!;
        }

        Assert.Equal("done", job.State);
        byte[] omni = Ffmpeg("-v", "error", "-i", sound, "-af", "pan=mono|c0=c0", "-f", "f32le", "-");   // W: behind, the others cancel it in a mix
        // Peak of the float samples (four bytes each) must pass 0.01.
        Assert.True(Enumerable.Range(0, omni.Length / 4).Max(i => Math.Abs(BitConverter.ToSingle(omni, i * 4))) > 0.01f, "the sound is silent");
        var listed = Assert.Single(FromJson<Listing>(await http.GetStringAsync("files/Renders"))!.Items);
        string mp4 = Path.Combine(dir, "Behind.mp4");
        File.WriteAllBytes(mp4, await http.GetByteArrayAsync("files/Renders/Behind.mp4"));
        // The listed size must equal the size of the file actually downloaded.
        Assert.Equal(("Behind.mp4", new FileInfo(mp4).Length), (listed.Name, listed.Size));
        // Behind, about the horizon, the first frame has only the background; the song's lines come after.
        const int w = 960, h = 480;
        // One grey byte per pixel, all frames back to back, so frame f starts at f·w·h.
        byte[] grey = Ffmpeg("-v", "error", "-i", mp4, "-vf", $"scale={w}:{h}", "-f", "rawvideo", "-pix_fmt", "gray", "-");
        // Rows h·3/8 to h·5/8 (180 to 299) around the horizon, and columns −60 to 59 wrapped by (x
        // + w) % w, i.e. 900–959 and 0–59, around the picture's left and right edge.
        int Brightest(int frame) => (from y in Enumerable.Range(h * 3 / 8, h / 4) from x in Enumerable.Range(-w / 16, w / 8)
                                     select grey[frame * w * h + y * w + (x + w) % w]).Max();
        // The frame count is grey.Length / (w·h); some later frame must be at least 30 levels
        // brighter there than frame 0.
        Assert.InRange(Enumerable.Range(1, grey.Length / (w * h) - 1).Max(Brightest), Brightest(0) + 30, 255);
    }

    [Fact]
    public void APanoramaSegmentLightsTheColumnOfItsDirectionAndNotTheBack()
    {
        // The canvas draws into an all-black RGB buffer.
        var canvas = new PanoramaCanvas(W, H, new byte[W * H * 3]);
        var white = new Color32(255, 255, 255, 255);
        // z = −2 puts this segment straight ahead.
        canvas.AddSegment(new Vec3(-0.1f, 0, -2), new Vec3(0.1f, 0, -2), white, white, 0.1f, 0.1f, 0);   // ahead
        // x = −2 puts this segment to the left.
        canvas.AddSegment(new Vec3(-2, 0, -0.1f), new Vec3(-2, 0, 0.1f), white, white, 0.1f, 0.1f, 0);   // to the left
        // NV12: a W·H luma plane followed by W·H/2 bytes of interleaved chroma.
        var nv12 = new byte[W * H * 3 / 2];

        canvas.Render(nv12);

        // The luma plane comes first, row by row.
        byte Luma(int x, int y) => nv12[y * W + x];
        Assert.All(new[] { Luma(W / 2, H / 2), Luma(W / 4, H / 2) }, l => Assert.True(l > 200, $"lit: {l}"));
        // 16 is black in video-range luma; the back (column 0), the right (3W/4), and points above
        // and below ahead stay unlit.
        Assert.All(new[] { Luma(0, H / 2), Luma(3 * W / 4, H / 2), Luma(W / 2, H / 4), Luma(W / 2, 3 * H / 4) }, l => Assert.Equal(16, l));
    }

    [Fact]
    public void CreditTextPaintsAboveTheHorizonAheadAndNowhereElse()
    {
        var rgb = new byte[W * H * 3];

        CreditText.Draw(rgb, W, H, "created using", 8, 0, 2, Vector3.One, 1);

        // A pixel counts as painted if its red byte is no longer zero.
        var changed = Enumerable.Range(0, W * H).Where(p => rgb[p * 3] != 0).Select(p => (x: p % W, y: p / W)).ToList();
        // More than 50 painted pixels must lie above the horizon row H/2 = 64.
        Assert.True(changed.Count(p => p.y < H / 2) > 50, $"{changed.Count} pixels painted");
        // With W = 256 and H = 128, painted pixels must lie in columns 86 to 170 and rows 49 to
        // 69.
        Assert.All(changed, p => Assert.True(Math.Abs(p.x - W / 2) < W / 6 && p.y > H / 2 - 16 && p.y < H / 2 + 6, $"painted at {p}"));
    }

    [Fact]
    public void ClientPathsAndNamesAreKeptInsideTheirFolder()
    {
        // Backslashes become slashes.
        Assert.Equal("loops/a/b.wav", SafeRelative(@"loops\a/b.wav"));
        // No path means the folder itself.
        Assert.Equal("", SafeRelative(null));
        // Parent and dot segments, drive letters and control characters all give null.
        Assert.All(new[] { "..", "loops/../../etc", "./a", "C:/Windows", "a/b\tc" }, p => Assert.Null(SafeRelative(p)));

        // Only the last path component is kept.
        Assert.Equal("passwd", SafeFileName("../../etc/passwd"));
        Assert.Equal("c.wav", SafeFileName(@"..\songs\c.wav"));
        // ':' and '?' each become '_'.
        Assert.Equal("what_ now_.wav", SafeFileName("what: now?.wav"));
        // Surrounding spaces and trailing dots are trimmed.
        Assert.Equal("song", SafeFileName(" song.. "));
        // A name of only dots falls back to "file".
        Assert.Equal("file", SafeFileName("..."));
        // A 204-character name is cut to 120 characters.
        Assert.Equal(120, SafeFileName(new string('x', 200) + ".wav").Length);
    }

    [Fact]
    public void FolderKindsAndTheirFileTypesAreChecked()
    {
        // Kinds are matched without regard to case.
        Assert.True(TryKind("renders", out var kind));
        Assert.Equal(Kind.Renders, kind);
        // A number that could name an enum value is still refused.
        Assert.False(TryKind("99", out _));
        Assert.False(TryKind("Desktop", out _));

        // Extensions are matched without regard to case.
        Assert.True(Allowed(Kind.Samples, "kick.WAV"));
        Assert.False(Allowed(Kind.Samples, "kick.mp3"));
        Assert.True(Allowed(Kind.Renders, "song.mp4"));
        // Only the last extension counts.
        Assert.False(Allowed(Kind.Songs, "song.json.exe"));
        Assert.True(Allowed(Kind.Midi, "tune.midi"));
    }
}

/// <summary>
/// Tests in this collection do not run in parallel with any other collection.
/// </summary>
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

        // 256×128 at 4 fps, with the picture limited to one second.
        var done = PcVideo.Render(SongExport.Copy(song), mp4, new SongExport.Options(), "Hello", encoder,
            width: 256, height: 128, fps: 4, maxSeconds: 1);

        var video = EncodedVideo.ReadMp4(mp4);
        // Four frames: four per second for one second.
        Assert.Equal((256, 128, 4), (video.Width, video.Height, video.Count));
        Assert.Equal([mp4], Directory.GetFiles(dir));   // the temporary sound and picture are gone
        byte[] pcm = PcTests.Ffmpeg("-v", "error", "-i", mp4, "-map", "0:a", "-f", "f32le", "-");
        // Bytes / (4 bytes × 4 channels × 48000) gives seconds of sound; it must be within 0.1 s
        // of the length Render reported.
        Assert.InRange(pcm.Length / (4 * 4 * 48000.0), done.Seconds - 0.1, done.Seconds + 0.1);   // the whole song; four float channels, first order
    }
}
