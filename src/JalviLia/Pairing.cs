using System.Text.Json;
using Sculpt.Share;

namespace JalviLia;

/// <summary>
/// Pairing with a headset: once a headset has typed the host's code in, the token it gets
/// back is good from then on, so the code doesn't need re-typing every session. The set of
/// paired headsets lives in a small JSON file, together with <see cref="Id"/>, the host's
/// own identity.
/// </summary>
public sealed class Pairing
{
    /// <summary>A headset paired with this host.</summary>
    /// <param name="Token">The secret the headset presents from then on.</param>
    /// <param name="Device">What the headset called itself when it paired.</param>
    /// <param name="Paired">When.</param>
    public sealed record Headset(string Token, string Device, DateTime Paired);

    /// <summary>The JSON file's shape.</summary>
    private sealed record Store(string Id, List<Headset> Headsets);

    private readonly string path;
    private Store store;
    private int wrong;

    /// <param name="path">The JSON file paired headsets are stored in.</param>
    public Pairing(string path)
    {
        this.path = path;
        // A missing or unreadable file starts a fresh identity with no headsets; saving at once
        // keeps that identity stable across runs.
        store = Load() ?? new Store(Guid.NewGuid().ToString("N"), []);
        Save();
    }

    /// <summary>
    /// The six-figure code a headset needs to pair. Re-rolled after five wrong tries (a
    /// <see cref="Said"/> note then tells the user so).
    /// </summary>
    public string Code { get; private set; } = ShareProtocol.NewCode();

    /// <summary>This host's identity.</summary>
    public string Id => store.Id;

    /// <summary>Something for the tool's log (a changed code, a save that didn't stick).</summary>
    public event Action<string>? Said;

    private readonly object gate = new();

    /// <summary>The paired headsets, oldest first.</summary>
    public IReadOnlyList<Headset> Headsets
    {
        // A copy is returned so callers can enumerate it while pairing changes the list under the
        // lock.
        get { lock (gate) return store.Headsets.ToList(); }
    }

    /// <summary>Did this host pair with a headset bearing this token?</summary>
    public bool Allowed(string token)
    {
        // An empty token never matches, even if an entry has stored one.
        if (string.IsNullOrEmpty(token)) return false;
        lock (gate) return store.Headsets.Any(h => h.Token == token);
    }

    /// <summary>The headset behind <paramref name="token"/>, by the name it gave. Null for
    /// an unpaired one.</summary>
    public string? DeviceOf(string token)
    {
        lock (gate) return store.Headsets.FirstOrDefault(h => h.Token == token)?.Device;
    }

    /// <summary>
    /// The headset has typed a code in. Right → it's paired and gets a fresh token; wrong →
    /// null, with a new code and a note once the fifth in a row lands.
    /// </summary>
    public string? TryPair(string code, string device)
    {
        lock (gate)
        {
            // Only surrounding whitespace is forgiven; the comparison is otherwise exact.
            if (code.Trim() != Code)
            {
                // The counter is shared by all headsets, so five wrong codes from any mix of them
                // re-roll the code.
                if (++wrong >= 5)
                {
                    wrong = 0;
                    Code = ShareProtocol.NewCode();
                    // Said is raised inside the lock, so handlers must not call back into this
                    // object from another thread and wait for it.
                    Said?.Invoke("Five wrong pairing codes: the code is now " + Code + ".");
                }
                return null;
            }
            // A right code resets the count but keeps the same code, so further headsets can pair
            // with it.
            wrong = 0;
            var token = ShareProtocol.NewToken();
            // Each pairing adds a new entry, so one device pairing twice holds two valid tokens.
            store.Headsets.Add(new(token, string.IsNullOrWhiteSpace(device) ? "headset" : device.Trim(), DateTime.UtcNow));
            Save();
            return token;
        }
    }

    /// <summary>Starts a fresh code.</summary>
    public void NewCode()
    {
        lock (gate) { Code = ShareProtocol.NewCode(); wrong = 0; }
    }

    /// <summary>Forgets every paired headset (and its tokens). Returns how many.</summary>
    public int ForgetAll()
    {
        // The code is left unchanged, so a headset that knows it can pair again.
        lock (gate) { var n = store.Headsets.Count; store.Headsets.Clear(); Save(); return n; }
    }

    private Store? Load()
    {
        // A file that parses to null also reads as unpaired.
        try { return File.Exists(path) ? ShareProtocol.FromJson<Store>(File.ReadAllText(path)) : null; }
        catch { return null; /* a damaged file reads as unpaired, which is the safe direction */ }
    }

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // A failed save leaves the in-memory set in place; it holds only until the process
            // ends.
            File.WriteAllText(path, ShareProtocol.ToJson(store));
        }
        catch (Exception e)
        {
            Said?.Invoke("Couldn't save the paired headsets: " + e.Message);
        }
    }
}
