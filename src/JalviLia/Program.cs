using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using JalviLia;
using Sculpt;
using Sculpt.Music;
using Sculpt.Share;
using Sculpt.Video;
using static Sculpt.Share.ShareProtocol;

// Settings: --listen <prefix> (every interface by default), --ffmpeg <path to ffmpeg> (without it Media Foundation on Windows, else ffmpeg),
// --beacon <address> the beacon is sent to (the LAN's broadcast by default).
string Setting(string name, string fallback) => args.SkipWhile(a => a != name).Skip(1).FirstOrDefault() ?? fallback;
string listen = Setting("--listen", $"http://+:{HttpPort}/");
var beaconTo = new IPEndPoint(IPAddress.Parse(Setting("--beacon", IPAddress.Broadcast.ToString())), DiscoveryPort);
string? ffmpeg = OperatingSystem.IsWindows() && !args.Contains("--ffmpeg") ? null : Setting("--ffmpeg", "ffmpeg");
string renders = Folder(Kind.Renders);
// The shared folders, one a kind under the user folder.
string Folder(Kind k) => Path.Combine(PlatformPaths.UserFolder(), FolderName(k));
foreach (var k in Enum.GetValues<Kind>()) Directory.CreateDirectory(Folder(k));

var pairing = new Pairing(Path.Combine(PlatformPaths.UserFolder(), "pairing.json"));
pairing.Said += Console.WriteLine;
Console.WriteLine($"{Environment.MachineName}: pair a headset with the code {pairing.Code}");

var jobs = new ConcurrentDictionary<string, JobState>();
var http = new HttpListener();
http.Prefixes.Add(listen);
http.Start();
Console.WriteLine($"Listening on {listen}; type code, forget or headsets");

// The beacon: this PC announced on the LAN every few seconds while it runs (+ and * are the listener's wildcards, which Uri can't read).
byte[] beacon = Encoding.UTF8.GetBytes(ToJson(new Beacon(App, ShareProtocol.Version, pairing.Id, Environment.MachineName, new Uri(listen.Replace('+', 'h').Replace('*', 'h')).Port)));
_ = Task.Run(async () =>
{
    using var udp = new UdpClient { EnableBroadcast = true };
    while (true)
    {
        try { await udp.SendAsync(beacon, beaconTo); }
        catch (SocketException) { }   // no network just now
        await Task.Delay(3000);
    }
});

// Typed commands: a new pairing code, forget every headset, list the paired ones.
_ = Task.Run(() =>
{
    for (string? line; (line = Console.ReadLine()) is not null;)
    {
        string command = line.Trim().ToLowerInvariant();
        if (command == "code") pairing.NewCode();
        Console.WriteLine(command switch
        {
            "code" => $"Pair a headset with the code {pairing.Code}",
            "forget" => $"Forgot {pairing.ForgetAll()} paired headset(s).",
            "headsets" => string.Join(Environment.NewLine, pairing.Headsets.Select(h => $"{h.Device}, paired {h.Paired.ToLocalTime():g}").DefaultIfEmpty("No headset is paired.")),
            _ => "Type code (a new pairing code), forget (forget every paired headset) or headsets (list them).",
        });
    }
});

Console.CancelKeyPress += (_, e) => { e.Cancel = true; http.Stop(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => http.Stop();
while (http.IsListening)
{
    HttpListenerContext c;
    try { c = await http.GetContextAsync(); }
    catch (Exception) when (!http.IsListening) { break; }
    _ = Task.Run(() => Serve(c));
}

// GET /hello says who this is and POST /pair takes a PairRequest; every other call needs a paired headset's token:
// POST /render?name=… takes a song's JSON and starts a render job, GET /jobs/<id> says how it is going,
// POST /midi?name=… makes a MIDI file into a song, /files/<kind>/<path> lists, gives and takes the shared folders' files.
void Serve(HttpListenerContext c)
{
    (int status, object reply) answer;
    try { answer = Answer(c.Request); }
    catch (Exception e) { answer = (400, ToJson(new Problem(e.Message))); }
    // A file goes as it is, anything else as JSON.
    using Stream body = answer.reply is FileInfo file ? file.OpenRead() : new MemoryStream(Encoding.UTF8.GetBytes((string)answer.reply));
    c.Response.StatusCode = answer.status;
    c.Response.ContentType = answer.reply is FileInfo ? "application/octet-stream" : "application/json";
    c.Response.ContentLength64 = body.Length;
    body.CopyTo(c.Response.OutputStream);
    c.Response.Close();
}

(int, object) Answer(HttpListenerRequest q)
{
    string path = Uri.UnescapeDataString(q.Url!.AbsolutePath);
    string Body() => new StreamReader(q.InputStream).ReadToEnd();
    if (q.HttpMethod == "GET" && path == "/hello") return (200, ToJson(new Hello(App, ShareProtocol.Version, pairing.Id, Environment.MachineName)));
    if (q.HttpMethod == "POST" && path == "/pair")
        return FromJson<PairRequest>(Body()) is { } p && pairing.TryPair(p.Code, p.Device) is { } token
            ? (200, ToJson(new PairReply(token, pairing.Id, Environment.MachineName)))
            : (403, ToJson(new Problem("That isn't this PC's pairing code.")));
    if (!pairing.Allowed(q.Headers[TokenHeader] ?? "")) return (401, ToJson(new Problem("Pair with this PC first.")));
    if (q.HttpMethod == "POST" && path == "/render") return (202, ToJson(Render(Body(), q.QueryString["name"] ?? "song")));
    if (q.HttpMethod == "GET" && path.StartsWith("/jobs/") && jobs.TryGetValue(path["/jobs/".Length..], out var job)) return (200, ToJson(job));
    if (q.HttpMethod == "POST" && path == "/midi")
    {
        string name = q.QueryString["name"] ?? "song";
        using var midi = new MemoryStream();
        q.InputStream.CopyTo(midi);
        var made = MidiSong.Build([(name + ".mid", midi.ToArray())], name);
        return (200, ToJson(new MidiSongReply(name, made.Json, made.Summary)));
    }
    if (path.Split('/', 4) is ["", "files", var kind, ..] at && TryKind(kind, out var k)) return Files(q, k, SafeRelative(at.ElementAtOrDefault(3)));
    return (404, ToJson(new Problem("No such call.")));
}

// A shared folder's path: GET lists a folder or gives a file, POST ?name=<file> saves the body into the folder.
(int, object) Files(HttpListenerRequest q, Kind kind, string? relative)
{
    if (relative is null) return (400, ToJson(new Problem("That path leaves its folder.")));
    string full = Path.Combine(Folder(kind), relative);
    if (q.HttpMethod == "GET" && Directory.Exists(full))
        return (200, ToJson(new Listing(FolderName(kind), relative, new DirectoryInfo(full).EnumerateFileSystemInfos()
            .Where(f => f is DirectoryInfo || Allowed(kind, f.Name))
            .Select(f => new Entry(f.Name, f is DirectoryInfo, (f as FileInfo)?.Length ?? 0, Seconds(f), f.LastWriteTimeUtc)).ToList())));
    if (q.HttpMethod == "GET" && File.Exists(full) && Allowed(kind, full)) return (200, new FileInfo(full));
    if (q.HttpMethod != "POST") return (404, ToJson(new Problem("No such file or folder.")));
    string file = SafeFileName(q.QueryString["name"] ?? "");
    if (!Allowed(kind, file)) return (400, ToJson(new Problem($"{FolderName(kind)} takes only {string.Join(", ", Extensions(kind))} files.")));
    if (q.ContentLength64 > MaxFileBytes) return (413, ToJson(new Problem("That file is too big.")));
    Directory.CreateDirectory(full);
    using (var to = File.Create(Path.Combine(full, file))) q.InputStream.CopyTo(to);
    return (200, ToJson(new Saved(file)));
}

// A WAV's length in seconds, else (or one that can't be read) 0.
double Seconds(FileSystemInfo f)
{
    try { return f is FileInfo && f.Extension.Equals(".wav", StringComparison.OrdinalIgnoreCase) && Mov360.ReadWav(f.FullName) is var w ? (double)w.Frames / w.Rate : 0; }
    catch (Exception) { return 0; }
}

JobState Render(string json, string name)
{
    Song song = SongFile.FromJson(json, name);
    string id = NewToken()[..8], file = Path.Combine(renders, SafeFileName(name) + ".mp4");
    jobs[id] = new JobState(id, name, "running", 0, "", file, "");
    Task.Run(() =>
    {
        try
        {
            Pipeline.FillLibrarySounds(song);
            Directory.CreateDirectory(renders);
            using var encoder = Encoders.Create(ffmpeg);
            var done = PcVideo.Render(SongExport.Copy(song), file, new SongExport.Options(), name, encoder,
                (f, step) => jobs[id] = jobs[id] with { Fraction = f, Step = step });
            jobs[id] = jobs[id] with { State = "done", Fraction = 1, Seconds = done.Seconds };
        }
        catch (Exception e) { jobs[id] = jobs[id] with { State = "failed", Error = e.Message }; }
    });
    return jobs[id];
}
