/*
 * Runs a local request server: clients send one tab-separated line on the "CrossDiskService" pipe
 * and get back one "OK ..." or "ERR ..." text reply. Handle checks each request and either runs
 * the crossdisk-mount engine as a short command through Engine, or starts it as a long-lived mount
 * process through Mount. Live mounts are tracked in the shared Mounted dictionary, keyed by disk
 * and volume and always used under a lock, because each connection is answered on its own task.
 * Unmount and UnmountAll stop these processes and remove their entries.
 */
using System.IO.Pipes;
using System.Text;
using System.Text.RegularExpressions;

namespace CrossDisk;

/// <summary>
/// LocalSystem mounter. It starts the engine, which does the mounting.
/// </summary>
public static class Server
{
    /// <summary>
    /// Engine executable next to the service's own binaries; both Engine and Mount start it.
    /// </summary>
    static readonly string Exe = Path.Combine(AppContext.BaseDirectory, "crossdisk-mount.exe");
    /// <summary>
    /// Machine-wide application data folder, so the log path does not depend on the account running
    /// the service.
    /// </summary>
    static readonly string LogFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CrossDisk", "service.log");

    /// <summary>
    /// Appends a timestamped line and swallows any failure, so logging can never throw into request
    /// handling.
    /// </summary>
    static void Log(string line)
    {
        try
        {
            // Created on every call, so logging still works if the folder is removed while the
            // service runs.
            Directory.CreateDirectory(Path.GetDirectoryName(LogFile)!);
            File.AppendAllText(LogFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {line}\r\n");
        }
        catch { }
    }

    /// <summary>
    /// Accept loop that creates a fresh pipe instance for each client, because a server stream
    /// serves only one connection; it ends when stop is cancelled.
    /// </summary>
    public static async Task Run(CancellationToken stop)
    {
        // Licence gets the same log sink and version before any request can reach it.
        Licence.Log = Log;
        // Informational version with any "+..." suffix cut off, e.g. "1.2.3+abc" becomes "1.2.3";
        // "0" when the attribute is absent.
        Licence.Version = (System.Reflection.Assembly.GetExecutingAssembly()
            .GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false)
            .FirstOrDefault() is System.Reflection.AssemblyInformationalVersionAttribute v ? v.InformationalVersion : "0").Split('+')[0];
        Log("service started " + Licence.Version);

        // The GUI runs as the interactive user, not as administrator, so the pipe
        // must allow that account through. Off Windows there are no ACLs: the pipe is a local
        // socket, which no network logon reaches.
        PipeSecurity? acl = null;
        if (OperatingSystem.IsWindows())
        {
            // The interactive user gets only ReadWrite, which is enough to send a request and read
            // the reply.
            acl = new PipeSecurity();
            acl.AddAccessRule(new PipeAccessRule(
                new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.InteractiveSid, null),
                PipeAccessRights.ReadWrite, System.Security.AccessControl.AccessControlType.Allow));
            acl.AddAccessRule(new PipeAccessRule(
                new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.LocalSystemSid, null),
                PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
            acl.AddAccessRule(new PipeAccessRule(
                new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid, null),
                PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
            // Network logons must not be able to mount – the service is a local door.
            acl.AddAccessRule(new PipeAccessRule(
                new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.NetworkSid, null),
                PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Deny));
        }

        while (!stop.IsCancellationRequested)
        {
            // -1 allows the maximum number of instances, so the next client can connect while
            // earlier ones are still being answered; 4096 and 65536 are the in and out buffer
            // sizes.
            var pipe = OperatingSystem.IsWindows()
                ? NamedPipeServerStreamAcl.Create("CrossDiskService", PipeDirection.InOut, -1,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 4096, 65536, acl)
                : new NamedPipeServerStream("CrossDiskService", PipeDirection.InOut, -1,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 4096, 65536);
            try
            {
                // Cancelling stop ends this wait with OperationCanceledException, which is treated
                // as shutdown, not as an error.
                await pipe.WaitForConnectionAsync(stop);
            }
            catch (OperationCanceledException) { pipe.Dispose(); break; }
            catch (Exception ex)
            {
                pipe.Dispose();
                Log("pipe: " + ex.Message);
                // Pause before retrying, so a lasting failure does not spin and flood the log.
                await Task.Delay(1000);
                continue;
            }
            // Fire-and-forget so the loop returns to listening at once; this task owns the pipe
            // and disposes it.
            _ = Task.Run(async () =>
            {
                try
                {
                    using (pipe)
                    {
                        // Reads exactly one line; a client silent for 5 seconds causes a
                        // TimeoutException, logged below. End of stream becomes "", which Handle
                        // answers as an unknown request.
                        var line = await new StreamReader(pipe, new UTF8Encoding(false), false, 1024, true)
                            .ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(5)) ?? "";
                        var reply = await Handle(line);
                        var bytes = new UTF8Encoding(false).GetBytes(reply);
                        await pipe.WriteAsync(bytes);
                        await pipe.FlushAsync();
                        // Blocks until the client has read the reply, so the reply is not cut off
                        // when the pipe is disposed.
                        pipe.WaitForPipeDrain();
                    }
                }
                catch (Exception ex) { Log("request: " + ex.Message); }
            });
        }
        Log("service stopping");
    }

    /// <summary>Launches the engine and waits for it, taking its output as it goes.</summary>
    static async Task<(int code, string stdout, string stderr)> Engine(params string[] args)
    {
        var psi = new System.Diagnostics.ProcessStartInfo(Exe)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
            // The engine writes UTF-8; the default reader would decode it
            // as a Windows code page.
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
        };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = System.Diagnostics.Process.Start(psi)!;
        // Both streams are read while waiting for exit; reading them one after the other could
        // stall if the engine filled the other pipe's buffer.
        var o = p.StandardOutput.ReadToEndAsync();
        var e = p.StandardError.ReadToEndAsync();
        await p.WaitForExitAsync();
        return (p.ExitCode, await o, await e);
    }

    /// <summary>
    /// One live mount per "disk|volume" key, e.g. "\\.\PhysicalDrive1|2", holding the letter, the
    /// running engine process, whether the engine reported read-write, and a note for the client.
    /// </summary>
    static readonly Dictionary<string, (char letter, System.Diagnostics.Process proc, bool writable, string note)> Mounted = new();

    /// <summary>
    /// Returns the letter only while the engine process is still running; otherwise it drops the
    /// stale entry, so an engine that ended counts as unmounted.
    /// </summary>
    static char? LetterOf(string key)
    {
        lock (Mounted)
        {
            if (Mounted.TryGetValue(key, out var m) && !m.proc.HasExited) return m.letter;
            Mounted.Remove(key);
            return null;
        }
    }

    /// <summary>
    /// Every case checks the field count as well as the verb, so malformed requests fall to
    /// default. Any exception becomes "ERR message" with newlines flattened, which keeps the reply
    /// on one line.
    /// </summary>
    static async Task<string> Handle(string line)
    {
        try
        {
            var t = line.Split('\t');
            switch (t[0])
            {
                case "HINT" when t.Length == 3:
                    // Only strings like \\.\PhysicalDrive0 and numbers of up to three digits get
                    // through to the engine's argument list.
                    if (!Regex.IsMatch(t[1], @"^\\\\\.\\PhysicalDrive\d{1,3}$") || !Regex.IsMatch(t[2], @"^\d{1,3}$"))
                        return "ERR bad request\n";
                    var (hc, ho, he) = await Engine("--hint", t[1], t[2]);
                    // Multi-line engine output is joined with spaces, e.g. "a\nb" gives "OK a b".
                    return hc == 0 ? "OK " + ho.Trim().Replace('\n', ' ') + "\n" : "ERR " + he.Trim().Replace('\n', ' ') + "\n";

                case "LIST" when t.Length == 1:
                    // The *engine* is the one that carries the native decryption –
                    // never decide locked-or-not by reading the partition ourselves.
                    var (code, outText, errText) = await Engine("--list");
                    if (code != 0)
                    {
                        // Exit code as eight hex digits, e.g. -1 shows as 0xFFFFFFFF.
                        Log($"engine --list failed: code 0x{code:X8} {errText.Trim()}");
                        return $"ERR the disk engine did not start (code 0x{code:X8})\n";
                    }
                    var sb = new StringBuilder();
                    // Each row with at least six cells is passed through, with three columns
                    // added: the letter or "-", "rw"/"ro" or "-", and the note or an empty cell.
                    // Cells 0 and 4 form the same key that Mount builds.
                    foreach (var row in outText.Split('\n', StringSplitOptions.RemoveEmptyEntries))
                    {
                        var cells = row.TrimEnd('\r').Split('\t');
                        if (cells.Length < 6) continue;
                        var key = cells[0] + "|" + cells[4];   // disk + volume, not the letter
                        // LetterOf runs first so dead entries are removed; if the entry vanished
                        // before the second lookup, have is false and the row shows "-".
                        var l = LetterOf(key);
                        bool have; (char letter, System.Diagnostics.Process proc, bool writable, string note) mm;
                        lock (Mounted) have = Mounted.TryGetValue(key, out mm!);
                        sb.Append(row.TrimEnd('\r')).Append('\t')
                          .Append(l is null ? "-" : l.ToString()).Append('\t')
                          .Append(l is null || !have ? "-" : mm.writable ? "rw" : "ro").Append('\t')
                          .Append(l is null || !have ? "" : mm.note).Append('\n');
                    }
                    return sb.ToString();

                // Four fields default to read-only, a fifth chooses "rw" or "ro", and a sixth
                // carries a base64 UTF-8 password, so tabs or newlines in it cannot break the
                // framing. Bad base64 throws and is answered as ERR.
                case "MOUNT" when t.Length == 4:
                    return await Mount(t[1], t[2], t[3], false);
                case "MOUNT" when t.Length == 5 && (t[4] == "rw" || t[4] == "ro"):
                    return await Mount(t[1], t[2], t[3], t[4] == "rw");
                case "MOUNT" when t.Length == 6 && (t[4] == "rw" || t[4] == "ro"):
                    return await Mount(t[1], t[2], t[3], t[4] == "rw", Encoding.UTF8.GetString(Convert.FromBase64String(t[5])));

                case "UNMOUNT" when t.Length == 2:
                    return await Unmount(t[1]);

                case "LICENCE" when t.Length == 1:
                    return Licence.Get().Line + "\n";

                case "LICENCE_CHECK" when t.Length == 1:
                    return Answer(await Licence.CheckNow());

                case "ACTIVATE" when t.Length == 2 && t[1].Length <= 64:
                    // t[1] is user input: errors come from the server, never from it.
                    return Answer(await Licence.Activate(t[1], false));

                case "DEACTIVATE" when t.Length == 1:
                    return Answer(await Licence.Deactivate());

                default:
                    return "ERR unknown request\n";
            }
        }
        catch (Exception ex)
        {
            Log("handle: " + ex);
            return "ERR " + ex.Message.Replace('\n', ' ') + "\n";
        }
    }

    /// <summary>
    /// A null error means success, and the reply carries the current licence line.
    /// </summary>
    static string Answer(string? error) =>
        error is null ? "OK " + Licence.Get().Line + "\n" : "ERR " + error + "\n";

    /// <summary>
    /// Validates the request, reuses a live mount for the same key, refuses an occupied letter and
    /// may lower write access because of the licence. It then starts the engine as a long-running
    /// process that stays in Mounted until it is unmounted.
    /// </summary>
    static async Task<string> Mount(string disk, string volume, string letter, bool write, string? password = null)
    {
        if (!Regex.IsMatch(disk, @"^\\\\\.\\PhysicalDrive\d{1,3}$")) return "ERR bad disk\n";
        // "-" means no --volume argument is passed.
        if (!Regex.IsMatch(volume, @"^(-|\d{1,3})$")) return "ERR bad volume\n";
        // The range excludes A to C.
        if (!Regex.IsMatch(letter, @"^[D-Z]$")) return "ERR bad letter\n";

        var key = disk + "|" + volume;      // not the letter
        // An existing mount reports its own letter, not the requested one, and no second engine is
        // started.
        if (LetterOf(key) is char existing)
        {
            lock (Mounted)
                return Mounted.TryGetValue(key, out var m)
                    ? $"OK {existing} {(m.writable ? "rw" : "ro")} {m.note}".TrimEnd() + "\n"
                    : $"OK {existing} ro\n";
        }
        // Any drive already at that letter blocks the mount, not only one mounted here.
        if (Directory.Exists(letter + @":\")) return "ERR the letter is in use\n";

        var licenceNote = "";
        if (write)
        {
            var li = Licence.Get();
            // Mid-session activation and expiry should take effect now.
            if (!li.Allowed && li.State != "trialExpired") { await Licence.CheckNow(); li = Licence.Get(); }
            if (!li.Allowed)
            {
                // Write is quietly lowered to read-only, and the client learns why through the
                // note "licence:<state>".
                write = false;
                licenceNote = "licence:" + li.State;
                Log("write refused: licence " + li.State);
            }
        }

        var psi = new System.Diagnostics.ProcessStartInfo(Exe)
        {
            UseShellExecute = false,
            CreateNoWindow = true,              // no window in session 0
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            StandardErrorEncoding = Encoding.UTF8,
            RedirectStandardInput = password != null,
        };
        psi.ArgumentList.Add(disk);
        psi.ArgumentList.Add(letter);
        if (volume != "-") { psi.ArgumentList.Add("--volume"); psi.ArgumentList.Add(volume); }
        if (write) { psi.ArgumentList.Add("--write"); psi.ArgumentList.Add("--write-real-disk"); }
        // The password goes through stdin, never through the argument list.
        if (password != null) psi.ArgumentList.Add("--password-stdin");
        var p = System.Diagnostics.Process.Start(psi)!;
        if (password != null)
        {
            // UTF-8 without a BOM plus a newline; closing stdin lets the engine see the end of
            // input.
            var bytes = new UTF8Encoding(false).GetBytes(password + "\n");
            p.StandardInput.BaseStream.Write(bytes, 0, bytes.Length);
            p.StandardInput.Close();
        }

        var err = new StringBuilder();
        var said = new StringBuilder();
        // Handlers run on pool threads while this method polls, hence the locks. Stderr lines are
        // collected and logged; stdout lines are only collected.
        p.ErrorDataReceived += (_, e) => { if (e.Data is not null) { lock (err) err.AppendLine(e.Data); Log("engine: " + e.Data); } };
        p.BeginErrorReadLine();
        p.OutputDataReceived += (_, e) => { if (e.Data is not null) lock (said) said.AppendLine(e.Data); };
        p.BeginOutputReadLine();

        // The drive letter appears once the engine has the volume up.
        for (var i = 0; i < 100; i++)
        {
            // Polls every 100 ms, up to 100 times, about 10 seconds. If the engine exits first,
            // its stderr joined on one line (or "exit N") is the error. If the letter never shows
            // up, the still-running process is recorded as mounted anyway.
            await Task.Delay(100);
            if (p.HasExited)
            {
                string e; lock (err) e = err.ToString().Trim().Replace("\r", "").Replace('\n', ' ');
                using (p) return "ERR " + (e.Length > 0 ? e : "exit " + p.ExitCode) + "\n";
            }
            if (Directory.Exists(letter + @":\")) break;
        }
        // Read-write is decided by the engine's own output, not by what was requested.
        bool rw; lock (said) rw = said.ToString().Contains("(read and write)");
        var note = "";
        // The licence note wins; otherwise the reason comes from the stderr line after "mounted
        // for reading only:", with tabs replaced because the note travels in a tab-separated LIST
        // row.
        if (licenceNote.Length > 0) note = licenceNote;
        else if (write && !rw)
        {
            string e; lock (err) e = err.ToString();
            note = e.Split('\n').Select(x => x.Trim())
                .FirstOrDefault(x => x.StartsWith("mounted for reading only:"))?["mounted for reading only:".Length..].Trim()
                .Replace('\t', ' ') ?? "";
        }
        // The process is kept, not disposed; this entry owns it until Unmount or UnmountAll.
        lock (Mounted) Mounted[key] = (letter[0], p, rw, note);
        Log($"mounted {key} at {letter}: {(rw ? "read-write" : "read-only")} {note}");
        // TrimEnd drops the trailing space when the note is empty, e.g. "OK E rw".
        return $"OK {letter} {(rw ? "rw" : "ro")} {note}".TrimEnd() + "\n";
    }

    /// <summary>
    /// Finds the mount by letter, so only mounts made here can be unmounted. It asks the engine
    /// through a separate --unmount run, ignores that run's result, and waits on the mount process
    /// itself.
    /// </summary>
    static async Task<string> Unmount(string letter)
    {
        if (!Regex.IsMatch(letter, @"^[D-Z]$")) return "ERR bad letter\n";
        KeyValuePair<string, (char letter, System.Diagnostics.Process proc, bool writable, string note)> hit;
        lock (Mounted) hit = Mounted.FirstOrDefault(m => m.Value.letter == letter[0]);
        // With no match, FirstOrDefault yields a default pair whose Key is null.
        if (hit.Key is null) return "ERR not mounted by CrossDisk\n";

        await Engine("--unmount", letter);

        // Wait for the engine to exit before reporting. A writable mount can
        // take far longer to finish than a read-only one, so give each as long
        // as it needs.
        for (var i = 0; i < (hit.Value.writable ? 1200 : 50) && !hit.Value.proc.HasExited; i++)
            await Task.Delay(100);
        if (!hit.Value.proc.HasExited)
            try { hit.Value.proc.Kill(); } catch { }
        lock (Mounted) Mounted.Remove(hit.Key);
        hit.Value.proc.Dispose();
        Log($"unmounted {hit.Key} from {letter}:");
        return "OK\n";
    }

    /// <summary>Called when the service stops: unmount everything CrossDisk mounted.</summary>
    public static void UnmountAll()
    {
        List<(char letter, System.Diagnostics.Process proc, bool writable, string note)> all;
        // Snapshot and clear under the lock, so no request sees entries being torn down, while the
        // slow engine work runs outside it.
        lock (Mounted) { all = Mounted.Values.ToList(); Mounted.Clear(); }
        foreach (var m in all)
        {
            // Synchronous: each mount can take up to 5 s here plus 60 s (writable) or 3 s
            // (read-only) below. Errors are swallowed, so one failure does not stop the rest.
            try { Engine("--unmount", m.letter.ToString()).Wait(5000); } catch { }
            try { if (!m.proc.WaitForExit(m.writable ? 60000 : 3000)) m.proc.Kill(); } catch { }
        }
    }
}
