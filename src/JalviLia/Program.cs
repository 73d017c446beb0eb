using System.Collections.Concurrent;
using System.Net;
using System.Text;
using JalviLia;
using Sculpt;
using Sculpt.Music;
using static Sculpt.Share.ShareProtocol;

// Settings: --listen <prefix> (every interface by default), --ffmpeg <path to ffmpeg> (without it Media Foundation on Windows, else ffmpeg).
string Setting(string name, string fallback) => args.SkipWhile(a => a != name).Skip(1).FirstOrDefault() ?? fallback;
string listen = Setting("--listen", $"http://+:{HttpPort}/");
string? ffmpeg = OperatingSystem.IsWindows() && !args.Contains("--ffmpeg") ? null : Setting("--ffmpeg", "ffmpeg");
string renders = Path.Combine(PlatformPaths.UserFolder(), FolderName(Kind.Renders));

var pairing = new Pairing(Path.Combine(PlatformPaths.UserFolder(), "pairing.json"));
pairing.Said += Console.WriteLine;
Console.WriteLine($"{Environment.MachineName}: pair a headset with the code {pairing.Code}");

var jobs = new ConcurrentDictionary<string, JobState>();
var http = new HttpListener();
http.Prefixes.Add(listen);
http.Start();
Console.WriteLine($"Listening on {listen}");
Console.CancelKeyPress += (_, e) => { e.Cancel = true; http.Stop(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => http.Stop();
while (http.IsListening)
{
    HttpListenerContext c;
    try { c = await http.GetContextAsync(); }
    catch (Exception) when (!http.IsListening) { break; }
    _ = Task.Run(() => Serve(c));
}

// POST /pair takes a PairRequest; every other call needs a paired headset's token: POST /render?name=…
// takes a song's JSON and starts a render job, GET /jobs/<id> says how it is going.
void Serve(HttpListenerContext c)
{
    (int status, string reply) answer;
    try { answer = Answer(c.Request); }
    catch (Exception e) { answer = (400, ToJson(new Problem(e.Message))); }
    byte[] body = Encoding.UTF8.GetBytes(answer.reply);
    c.Response.StatusCode = answer.status;
    c.Response.ContentType = "application/json";
    c.Response.OutputStream.Write(body);
    c.Response.Close();
}

(int, string) Answer(HttpListenerRequest q)
{
    string body = new StreamReader(q.InputStream).ReadToEnd(), path = q.Url!.AbsolutePath;
    if (q.HttpMethod == "POST" && path == "/pair")
        return FromJson<PairRequest>(body) is { } p && pairing.TryPair(p.Code, p.Device) is { } token
            ? (200, ToJson(new PairReply(token, pairing.Id, Environment.MachineName)))
            : (403, ToJson(new Problem("That isn't this PC's pairing code.")));
    if (!pairing.Allowed(q.Headers[TokenHeader] ?? "")) return (401, ToJson(new Problem("Pair with this PC first.")));
    if (q.HttpMethod == "POST" && path == "/render") return (202, ToJson(Render(body, q.QueryString["name"] ?? "song")));
    if (q.HttpMethod == "GET" && path.StartsWith("/jobs/") && jobs.TryGetValue(path["/jobs/".Length..], out var job)) return (200, ToJson(job));
    return (404, ToJson(new Problem("No such call.")));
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
