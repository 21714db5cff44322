using System.IO.Pipes;
using System.Text;
namespace CrossDisk;

/// <summary>
/// A detected volume, as the service reports it. <see cref="Letter"/> is
/// null if the volume is not mounted.
/// </summary>
public sealed record MacVolume(
    string Disk, string Format, long Offset, long Size,
    string Volume, string Name, bool Encrypted, char? Letter,
    bool Writable = false, string Note = "")
{
    /// <summary>
    /// Disk and volume ids joined with '|' give one identity for a volume, for telling volumes
    /// apart across refreshes.
    /// </summary>
    public string Key => Disk + "|" + Volume;
}

/// <summary>
/// The engine. It talks to the service over one named pipe, one request per
/// connection, in lines of tab-separated fields.
/// </summary>
public static class Engine
{
    public static void Log(string line)
    {
        // Logging must never throw into its caller, so every error while writing is swallowed.
        try
        {
            Directory.CreateDirectory(LogDir);
            File.AppendAllText(Path.Combine(LogDir, "crossdisk.log"),
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {line}\r\n");
        }
        catch { }
    }

    /// <summary>Where crossdisk.log is written.</summary>
    static readonly string LogDir = Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.ApplicationData), "NorneNo", "CrossDisk", "logs");

    /// <summary>Whether the service could be reached the last time it was asked.</summary>
    public static bool ServiceAnswers { get; private set; } = true;

    /// <summary>One question, one answer, over the service's pipe.</summary>
    static async Task<string> Ask(string request)
    {
        using var pipe = new NamedPipeClientStream(".", "CrossDiskService",
            PipeDirection.InOut, PipeOptions.Asynchronous);
        try { await pipe.ConnectAsync(3000); }
        catch (Exception)
        {
            // ServiceAnswers records only the result of connecting, not whether the reply was
            // good.
            ServiceAnswers = false;
            throw new InvalidOperationException(Localizer.Translate("no_service"));
        }
        ServiceAnswers = true;
        var b = new UTF8Encoding(false).GetBytes(request + "\n");
        await pipe.WriteAsync(b);
        await pipe.FlushAsync();
        using var reader = new StreamReader(pipe, new UTF8Encoding(false));
        // The service closes its end after answering, so reading to the end yields the whole
        // reply.
        return await reader.ReadToEndAsync();
    }

    public static string ListError { get; private set; }

    /// <summary>Every volume on every disk, as the service reports it. If the service
    /// cannot be asked or refuses, the list is empty and <see cref="ListError"/> says why.</summary>
    public static async Task<List<MacVolume>> List()
    {
        var all = new List<MacVolume>();
        ListError = null;
        string text;
        try { text = await Ask("LIST"); }
        catch (Exception e) { Log("list: " + e.Message); ListError = e.Message; return all; }
        if (text.StartsWith("ERR "))
        {
            ListError = text[4..].Trim();
            Log("list: " + ListError);
            return all;
        }

        foreach (var raw in text.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var f = raw.TrimEnd('\r').Split('\t');
            // Lines with fewer than seven fields or a non-numeric offset or size are skipped, not
            // failed on, so one bad line never empties the list.
            if (f.Length < 7 || !long.TryParse(f[2], out var off) || !long.TryParse(f[3], out var size))
                continue;
            var name = f[5];
            bool enc = name.EndsWith(" (encrypted)");
            // The " (encrypted)" suffix is stripped from the name and kept as the Encrypted flag
            // instead.
            if (enc) name = name[..^" (encrypted)".Length];
            all.Add(new MacVolume(f[0], f[1], off, size, f[4], name, enc,
                f[6].Length == 1 && f[6] != "-" ? f[6][0] : null,
                f.Length > 7 && f[7] == "rw",
                f.Length > 8 ? f[8] : ""));
        }
        return all;
    }

    /// <summary>A free drive letter, tried from M to Z and then from L back to D.</summary>
    static char? FreeLetter()
    {
        // Drive names look like "C:\", so their first character, upper-cased, is the letter in
        // use.
        var used = DriveInfo.GetDrives().Select(d => char.ToUpperInvariant(d.Name[0])).ToHashSet();
        foreach (var c in "MNOPQRSTUVWXYZLKJIHGFED")
            if (!used.Contains(c))
                return c;
        return null;
    }

    /// <summary>The volume mounted. Returns its drive letter, whether it really is
    /// writable, and the service's note about it.</summary>
    public static async Task<(char Letter, bool Writable, string Note)> Mount(MacVolume v, bool write,
        string password = null)
    {
        char? letter = FreeLetter();
        if (letter == null) throw new InvalidOperationException(Localizer.Translate("no_letter"));
        // Picking the letter here, before asking, means another drive could take it first; the
        // service's reply then says which letter it really used.
        // The password travels base64-encoded so a tab or newline in it cannot split the request's
        // fields; with no password the field is left out altogether.
        var pw = password == null ? "" : "\t" + Convert.ToBase64String(Encoding.UTF8.GetBytes(password));
        var text = await Ask($"MOUNT\t{v.Disk}\t{v.Volume}\t{letter}\t{(write ? "rw" : "ro")}{pw}");
        text = text.Trim();
        if (!text.StartsWith("OK "))
            throw new InvalidOperationException(text.StartsWith("ERR ") ? text[4..] : text);
        Log($"mounted {v.Name} ({v.Format}): {text[3..]}");
        // The reply reads "OK X rw note" or "OK X ro note": the letter is at index 3, the mode
        // starts at 5 and any note at 8. For "OK M rw hint", rest is "rw hint" and the note is
        // "hint".
        var rest = text.Length > 5 ? text[5..] : "";
        var writable = rest.StartsWith("rw");
        // The letter is taken from the reply, not the one asked for, and writable comes from the
        // reply too, since a write request may still end up read-only.
        return (text[3], writable, rest.Length > 3 ? rest[3..] : "");
    }

    /// <summary>The service's hint about a volume, or "" if there is none or the
    /// service could not be asked.</summary>
    public static async Task<string> Hint(MacVolume v)
    {
        try
        {
            var text = (await Ask($"HINT\t{v.Disk}\t{v.Volume}")).Trim();
            return text.StartsWith("OK ") ? text[3..].Trim() : "";
        }
        catch { return ""; }
    }

    public static async Task Eject(MacVolume v)
    {
        // Unmounted volumes have nothing to eject, so this returns without asking the service.
        if (v.Letter is not char letter) return;
        var text = (await Ask($"UNMOUNT\t{letter}")).Trim();
        if (text != "OK") throw new InvalidOperationException(text.StartsWith("ERR ") ? text[4..] : text);
        Log($"ejected {v.Name} from {letter}:");
    }

    /// <summary>The licence state, or "unknown" if the service could not be asked.</summary>
    public static async Task<LicenceInfo> Licence()
    {
        try { return LicenceInfo.Parse((await Ask("LICENCE")).Trim()); }
        catch (Exception e) { Log("licence: " + e.Message); return new LicenceInfo("unknown", 0, 0, "", "", 0, false); }
    }

    /// <summary>One licence action, and whether it worked: on success the new licence
    /// info, otherwise the reason it was refused.</summary>
    public static async Task<(LicenceInfo info, string refused)> LicenceAction(string request)
    {
        string text;
        try { text = (await Ask(request)).Trim(); }
        catch (Exception e) { return (null, e.Message); }
        return text.StartsWith("OK ")
            ? (LicenceInfo.Parse(text[3..]), null)
            : (null, text.StartsWith("ERR ") ? text[4..].Trim() : text);
    }

    /// <summary>Whether the Dokan driver is installed.</summary>
    public static bool DokanInstalled =>
        File.Exists(Path.Combine(Environment.SystemDirectory, "dokan2.dll"));
}

/// <summary>The licence, as the service reports it.</summary>
public sealed record LicenceInfo(string State, int DaysLeft, long TrialEnds, string Key, string Name,
    long CheckBy, bool Allowed)
{
    public static LicenceInfo Parse(string line)
    {
        var f = line.Split('\t');
        // Fewer than seven fields gives the "unknown" state; numbers that fail to parse become 0.
        if (f.Length < 7)
            return new LicenceInfo("unknown", 0, 0, "", "", 0, false);
        int.TryParse(f[1], out var days);
        long.TryParse(f[2], out var ends);
        long.TryParse(f[5], out var checkBy);
        return new LicenceInfo(f[0], days, ends, f[3], f[4], checkBy, f[6] == "1");
    }
}
