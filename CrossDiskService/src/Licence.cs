/*
 * Decides whether the product may run on this machine by combining signed trial or licence
 * documents with clock checks. Documents come from the licensing server through Post. They are
 * verified and decoded by the external mount executable in Parse, and Install stores them under
 * the common application data folder as trial.json or licence.json. Get reads those files under
 * Gate and combines them with in-memory trial timing to build a Status. Run polls on a timer and
 * calls CheckNow, which routes to Activate or AskTrial by state; OneRequest keeps server calls one
 * at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace CrossDisk;

/// Trial and licence, enforced here. States: none, trial, trialChecking, trialExpired,
/// trialOffline, licensed, clockBack, checkNeeded.
public static class Licence
{
    private const string Api = "https://api.licensing.example";
    /// <summary>
    /// Fallback validity window for documents without checkBy: 2,592,000 seconds is 30 days after
    /// issue.
    /// </summary>
    private const long OfflineSeconds = 2_592_000;

    private static readonly string Dir = Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData),
        "CrossDisk", "licence");
    private static readonly string Exe = Path.Combine(System.AppContext.BaseDirectory, "crossdisk-mount.exe");
    private static readonly HttpClient Http = new() { Timeout = System.TimeSpan.FromSeconds(20) };
    /// <summary>
    /// Gate guards the licence files, the nonce list and the in-memory trial fields.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly SemaphoreSlim OneRequest = new(1, 1);
    /// <summary>
    /// Pending request nonces, at most four. A trial document is accepted only if its nonce can be
    /// removed from here.
    /// </summary>
    private static readonly List<string> Nonces = new();

    public static string Version { get; set; } = "0";
    public static System.Action<string> Log { get; set; } = _ => { };

    public sealed record Status(string State, int DaysLeft, long TrialEnds,
                                string Key, string Name, long CheckBy)
    {
        /// <summary>
        /// Only these two states let the product run; checkNeeded and clockBack are refused like
        /// the rest.
        /// </summary>
        public bool Allowed => State is "trial" or "licensed";
        /// <summary>
        /// Tab-separated single line with seven fields. Tabs and newlines in Name become spaces so
        /// the field count holds, and Allowed is written as 1 or 0.
        /// </summary>
        public string Line =>
            $"{State}\t{DaysLeft}\t{TrialEnds}\t{Key}\t" +
            $"{Name.Replace('\t', ' ').Replace('\n', ' ')}\t{CheckBy}\t{(Allowed ? 1 : 0)}";
    }

    private sealed record Doc(string Type, string Key, string Name,
                              long Issued, long TrialEnds, long CheckBy, string Nonce);

    private static long Now => System.DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    /// <summary>
    /// Seconds since system start. Unlike Now, it does not move when the wall clock is changed,
    /// which the trial countdown relies on.
    /// </summary>
    private static long Steady => System.Environment.TickCount64 / 1000;

    /// <summary>
    /// Runs the mount executable with one argument and optionally feeds input on stdin as UTF-8
    /// without a byte order mark. It returns the exit code and trimmed output; the code is -1 if
    /// the process is still running after 15 seconds.
    /// </summary>
    private static (int Code, string Out, string Err) Engine(string arg, string? input = null)
    {
        using var p = Process.Start(new ProcessStartInfo(Exe)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
            RedirectStandardInput = input != null,
            StandardOutputEncoding = System.Text.Encoding.UTF8,
            ArgumentList = { arg },
        })!;
        if (input != null)
        {
            var b = new System.Text.UTF8Encoding(false).GetBytes(input);
            p.StandardInput.BaseStream.Write(b, 0, b.Length);
            p.StandardInput.Close();
        }
        // Both pipes are drained asynchronously before waiting, so a full stdout or stderr buffer
        // cannot stall the child.
        var so = p.StandardOutput.ReadToEndAsync(); var se = p.StandardError.ReadToEndAsync();
        p.WaitForExit(15_000);
        return (p.HasExited ? p.ExitCode : -1, so.Result.Trim(), se.Result.Trim());
    }

    public static string Machine
    {
        get
        {
            if (_machine != null) return _machine;
            var (c, o, e) = Engine("--machine-id");
            // Only a 32-character result from a successful run is cached. A failure leaves
            // _machine null, so the next access tries again.
            if (c == 0 && o.Length == 32) return _machine = o;
            Log("machine id: " + e);   // no ID, no licence
            return "";
        }
    }
    private static string? _machine;

    private static Doc? Parse(string documentJson, out string? error)
    {
        // Default error. Early null returns for a wrong version, product or type leave it as
        // "format".
        error = "format";
        if (Machine == "") { error = "machine"; return null; }
        // The engine checks the signature and prints the decoded document as JSON. A nonzero exit
        // maps to "signature" only when stderr mentions it.
        var (code, json, err) = Engine("--licence-check", documentJson);
        if (code != 0) { error = err.Contains("signature") ? "signature" : "format"; return null; }
        try
        {
            var v = JsonNode.Parse(json)!.AsObject();
            // Missing or non-integer fields read as 0.
            long Num(string k) => v[k] is JsonValue x && x.TryGetValue<long>(out var n) ? n : 0;
            if (v["v"]?.GetValue<int>() != 1 || (string?)v["product"] != "crossdisk") return null;
            var type = (string?)v["type"] ?? "";
            if (type is not ("trial" or "full")) return null;
            // binding
            if ((string?)v["machine"] != Machine || (string?)v["os"] != "win") { error = "machine"; return null; }
            // Full licences must list win among comma-separated platforms: "mac,win" passes, "mac"
            // gives wrong_platform.
            if (type == "full" && !((string?)v["platforms"] ?? "").Split(',').Contains("win"))
            { error = "wrong_platform"; return null; }
            var issued = Num("issued");
            var checkBy = Num("checkBy");
            // When checkBy is absent or 0, the deadline becomes issued plus 30 days; issued
            // 1,000,000 gives checkBy 3,592,000.
            return new Doc(type,
                (string?)v["key"] ?? "", (string?)v["name"] ?? "",
                issued, Num("trialEnds"),
                checkBy > 0 ? checkBy : issued + OfflineSeconds,
                (string?)v["nonce"] ?? "");
        }
        catch { return null; }
    }

    // ---- storage --------------------------------------------------------------

    private static string Read(string name)
    {
        // Any read failure, including a missing file, gives an empty string, which Load treats as
        // no document.
        try { return File.ReadAllText(Path.Combine(Dir, name)); } catch { return ""; }
    }
    private static void Write(string name, string text)
    {
        Directory.CreateDirectory(Dir);
        var path = Path.Combine(Dir, name);
        // Writing to a temp file and moving it over the target means readers see the old or the
        // new text, never a partial write.
        File.WriteAllText(path + ".tmp", text);
        File.Move(path + ".tmp", path, true);
    }
    /// <summary>
    /// Every load re-verifies through Parse, so a file that fails verification counts as absent.
    /// </summary>
    private static Doc? Load(string name) =>
        Read(name) is { Length: > 0 } t ? Parse(t, out _) : null;
    /// <summary>
    /// Keeps the latest observed time in "seen" and only moves it forward. Write failures are
    /// ignored.
    /// </summary>
    private static void NoteTime(long t)
    {
        // Unparsable or missing content gives 0, so any time replaces it.
        long.TryParse(Read("seen"), out var seen);
        if (t > seen)
            try { Write("seen", t.ToString()); } catch { }
    }

    // ---- query ----------------------------------------------------------------

    public static Status Get()
    {
        lock (Gate)
        {
            var now = Now;
            // A full licence takes precedence over any trial file.
            if (Load("licence.json") is { Type: "full" } lic)
            {
                // Keys longer than 16 characters keep only their first nine and last six
                // characters; shorter keys are shown whole.
                var key = lic.Key.Length > 16
                    ? lic.Key[..9] + "-*****-*****" + lic.Key[^6..] : lic.Key;
                long.TryParse(Read("seen"), out var seen);
                // The clock counts as set back when it is more than a day behind the last seen
                // time or the issue time. With seen 200,000 and now 100,000, 186,400 < 200,000
                // gives clockBack.
                if ((seen > 0 && now + 86_400 < seen) || now + 86_400 < lic.Issued)
                    return new(State: "clockBack", DaysLeft: 0, TrialEnds: 0, Key: key,
                               Name: lic.Name, CheckBy: lic.CheckBy);
                // Past the deadline, the licence needs a server refresh before it counts again.
                if (now > lic.CheckBy)
                    return new(State: "checkNeeded", DaysLeft: 0, TrialEnds: 0, Key: key,
                               Name: lic.Name, CheckBy: lic.CheckBy);
                // Only a healthy licensed result advances the seen watermark.
                NoteTime(now);
                return new(State: "licensed", DaysLeft: 0, TrialEnds: 0, Key: key,
                           Name: lic.Name, CheckBy: lic.CheckBy);
            }

            var tr = Load("trial.json");
            if (tr is { Type: "trial" })
            {
                // A trial whose end is not after its issue time is expired outright.
                if (tr.TrialEnds <= tr.Issued)
                    return new(State: "trialExpired", DaysLeft: 0, TrialEnds: tr.TrialEnds,
                               Key: "", Name: "", CheckBy: 0);
                // The trial file alone grants nothing until a trial has been installed in this
                // process. Until then, the state reflects whether the last trial request failed.
                if (!_trialOk)
                    return new(State: _trialFailed ? "trialOffline" : "trialChecking",
                               DaysLeft: 0, TrialEnds: tr.TrialEnds, Key: "", Name: "", CheckBy: 0);
                // Trial time is the server's issue time plus steady seconds since install, so
                // changing the wall clock cannot extend it.
                var elapsed = _trialIssued + Math.Max(0, Steady - _trialAt);
                // DaysLeft rounds up: 86,401 seconds left gives 2 days, and 1 second left gives 1.
                return elapsed < _trialEnds
                    ? new(State: "trial", DaysLeft: (int)((_trialEnds - elapsed + 86_399) / 86_400),
                          TrialEnds: _trialEnds, Key: "", Name: "", CheckBy: 0)
                    : new(State: "trialExpired", DaysLeft: 0, TrialEnds: _trialEnds,
                          Key: "", Name: "", CheckBy: 0);
            }
            return new(State: _trialFailed ? "trialOffline" : "none",
                       DaysLeft: 0, TrialEnds: 0, Key: "", Name: "", CheckBy: 0);
        }
    }

    // ---- install --------------------------------------------------------------

    private static string? Install(JsonNode document)
    {
        var json = document.ToJsonString();
        // Parse runs before taking Gate because it launches a process that may take seconds.
        var doc = Parse(json, out var error);
        if (doc == null) return error;
        lock (Gate)
        {
            if (doc.Type == "trial")
            {
                // A trial reply must carry a nonce this process issued and still holds. Removing
                // it makes each nonce usable once.
                if (doc.Nonce.Length == 0 || !Nonces.Remove(doc.Nonce)) return "nonce";
                _trialOk = true; _trialFailed = false;
                // Anchors trial timing to Steady at install; Get reads these fields.
                _trialIssued = doc.Issued; _trialEnds = doc.TrialEnds; _trialAt = Steady;
                Write("trial.json", json);
            }
            else
            {
                Write("licence.json", json);
                // Resets seen to the issue time, so clockBack is judged from this document onward.
                Write("seen", doc.Issued.ToString());
            }
        }
        // Null means success; otherwise an error code string is returned.
        return null;
    }
    private static bool _trialOk, _trialFailed;
    private static long _trialIssued, _trialEnds, _trialAt;

    private static string NewNonce()
    {
        var n = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        // With four already pending, the oldest is dropped, so a late reply to that request is
        // refused.
        lock (Gate) { if (Nonces.Count >= 4) Nonces.RemoveAt(0); Nonces.Add(n); }
        return n;
    }

    private static async Task<JsonObject?> Post(string path, object body)
    {
        try
        {
            // The body is parsed whatever the HTTP status. Network errors, timeouts and bad JSON
            // are logged and become null.
            using var resp = await Http.PostAsync(Api + path,
                new StringContent(JsonSerializer.Serialize(body), System.Text.Encoding.UTF8,
                                  "application/json"));
            return JsonNode.Parse(await resp.Content.ReadAsStringAsync()) as JsonObject;
        }
        catch (System.Exception e) { Log($"licence {path}: {e.GetType().Name} {e.Message}"); return null; }
    }

    // ---- public actions -------------------------------------------------------

    /// Start a trial, if this machine has none.
    public static async Task<string?> AskTrial()
    {
        if (Machine == "") return "machine";
        await OneRequest.WaitAsync();
        try
        {
            var v = await Post("/v1/trial", new
            {
                machine = Machine, os = "win", app = Version, nonce = NewNonce(),
            });
            // No reply gives network; a document is installed; otherwise the server's error string
            // or "server" is returned.
            var r = v == null ? "network" : v["document"] is JsonNode doc ? Install(doc) : (string?)v["error"] ?? "server";
            // After a failure, trialOffline shows only when no trial was installed earlier in this
            // process.
            if (r != null) lock (Gate) { _trialFailed = !_trialOk; }
            return r;
        }
        finally { OneRequest.Release(); }
    }

    /// Give this machine a key, or re-check the one it has.
    public static async Task<string?> Activate(string key, bool refresh)
    {
        if (Machine == "") return "machine";
        // A refresh ignores the passed key and resends the stored full key.
        if (refresh) key = FullKey();
        if (key.Trim().Length == 0) return "invalid_key";
        await OneRequest.WaitAsync();
        try
        {
            var v = await Post("/v1/activate", new
            {
                key = key.Trim(), machine = Machine, os = "win", app = Version,
                refresh, nonce = NewNonce(),
            });
            if (v == null) return "network";
            if (v["error"] is JsonNode e)
            {
                var kind = (string?)e ?? "server";
                // the server says this key is finished here: drop it, so we tell
                // once rather than every day
                if (refresh && kind is "revoked" or "deactivated" or "invalid_key")
                { RemoveKey(); Log("licence: key removed, " + kind); }
                return kind;
            }
            // Success installs the new document, which carries a fresh checkBy.
            return v["document"] is JsonNode doc ? Install(doc) : "server";
        }
        finally { OneRequest.Release(); }
    }
    /// <summary>
    /// Empty when no licence file verifies.
    /// </summary>
    private static string FullKey() => Load("licence.json")?.Key ?? "";
    private static void RemoveKey()
    {
        lock (Gate) { try { File.Delete(Path.Combine(Dir, "licence.json")); } catch { } }
    }

    public static async Task<string?> Deactivate()
    {
        var key = FullKey();
        // Having nothing to deactivate counts as success.
        if (key.Length == 0) return null;
        await OneRequest.WaitAsync();
        try
        {
            var v = await Post("/v1/deactivate", new { key, machine = Machine });
            if (v == null) return "network";
            // The local file is removed only on an explicit ok of true.
            if (v["ok"]?.GetValue<bool>() != true) return (string?)v["error"] ?? "server";
            RemoveKey();
            return null;
        }
        finally { OneRequest.Release(); }
    }

    /// Check now, whatever state we are in (only escalates on the server's word)
    public static async Task<string?> CheckNow()
    {
        var s = Get();
        // Licence states refresh the stored key, trial-related states ask for a trial, and any
        // other state does nothing.
        if (s.State is "licensed" or "checkNeeded" or "clockBack")
            return await Activate("", true);
        if (s.State is "none" or "trialChecking" or "trialOffline" or "trial" or "trialExpired")
            return await AskTrial();
        return null;
    }

    /// The periodic worker.
    public static async Task Run(CancellationToken stop)
    {
        var lastKeyCheck = System.DateTime.MinValue;
        // Initial three-second delay; cancelling during it ends the worker.
        try { await Task.Delay(System.TimeSpan.FromSeconds(3), stop); } catch { return; }
        while (!stop.IsCancellationRequested)
        {
            var wait = System.TimeSpan.FromMinutes(30);
            try
            {
                var s = Get();
                // A licensed machine is rechecked at most once per 24 hours; every other state is
                // handled on each pass.
                if (!(s.State == "licensed" && System.DateTime.UtcNow - lastKeyCheck < System.TimeSpan.FromHours(24)))
                {
                    // An expired trial skips the server and waits six hours.
                    if (s.State == "trialExpired") wait = System.TimeSpan.FromHours(6);
                    else
                    {
                        var err = await CheckNow();
                        // Only a successful check from a licence state records the check time.
                        if (err == null && s.State is "licensed" or "checkNeeded" or "clockBack")
                            lastKeyCheck = System.DateTime.UtcNow;
                        // A network failure retries after five minutes instead of thirty.
                        if (err == "network") wait = System.TimeSpan.FromMinutes(5);
                        var n = Get();
                        if (n.State != s.State) Log($"licence: {s.State} -> {n.State}{(err != null ? $" ({err})" : "")}");
                    }
                }
            }
            catch (System.Exception e) { Log("licence: " + e.Message); wait = System.TimeSpan.FromMinutes(5); }
            // Cancellation during the wait ends the loop.
            try { await Task.Delay(wait, stop); } catch { break; }
        }
    }
}
