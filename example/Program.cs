// The client library's example: one verb of the desktop program's part, with the service running
// (see README). Verbs: list, mount N [rw], eject N, licence, activate KEY, check, deactivate,
// lang en|ru|ro|auto. Everything it prints goes through Localizer.
using CrossDisk;
using static CrossDisk.Localizer;

// With no arguments FirstOrDefault gives null and, like a known verb whose `when` guard fails on
// the argument count, falls through to default.
switch (args.FirstOrDefault())
{
    case "list":
        if (!Engine.DokanInstalled) Console.WriteLine(Translate("no_dokan"));
        var all = await Engine.List();
        // An empty list has two causes: a failed query, reported with Engine.ListError as the
        // reason, or a query that simply found no disks.
        if (all.Count == 0)
            Console.WriteLine(Engine.ListError != null
                ? Translate("list_failed") + "\n" + Translate("list_failed_hint", Engine.ListError)
                : Translate("no_disks") + "\n" + Translate("no_disks_hint"));
        for (var i = 0; i < all.Count; i++)
        {
            var v = all[i];
            // Volumes are numbered from 1, the same numbering Nth uses, so a printed number can be
            // passed straight to mount or eject; TrimEnd drops the trailing space when Note is
            // empty.
            Console.WriteLine($"{i + 1}. {v.Name} ({v.Format}{(v.Encrypted ? ", " + Translate("encrypted") : "")}) — " +
                (v.Letter is char l
                    ? $"{Translate("mounted_at", l)} {Translate(v.Writable ? "read_write" : "read_only")} {v.Note}".TrimEnd()
                    : Translate("not_mounted")));
        }
        return 0;

    case "mount" when args.Length is 2 or 3:
    {
        // Nth parses N with int.Parse and indexes a fresh list, so a non-numeric N, 0 or a number
        // past the end throws instead of choosing a volume.
        var v = await Nth(args[1]);
        // Writing is requested only when the third argument is exactly "rw"; any other third word
        // mounts read-only.
        var rw = args.Length == 3 && args[2] == "rw";
        string password = null;
        if (v.Encrypted)
        {
            Console.WriteLine(Translate("password_title", v.Name));
            Console.WriteLine(Translate("password_text"));
            // The `{ Length: > 0 }` pattern skips both a null and an empty hint.
            if (await Engine.Hint(v) is { Length: > 0 } hint) Console.WriteLine(Translate("password_hint", hint));
            // ReadLine gives null at end of input; the empty string is sent then.
            password = Console.ReadLine() ?? "";
        }
        try
        {
            var (letter, writable, note) = await Engine.Mount(v, rw, password);
            // Four outcomes: writable; read-only as asked; read-only by licence, where a note such
            // as "licence:trial" becomes the text of "lic_state_trial"; or read-only for another
            // reason, printed as the raw note.
            Console.WriteLine(writable ? Translate("mounted_ok_rw", v.Name, letter)
                : !rw ? Translate("mounted_ok", v.Name, letter)
                : note.StartsWith("licence:")
                    ? Translate("mounted_ro_licence", v.Name, letter, Translate("lic_state_" + note["licence:".Length..]))
                    : Translate("mounted_ro_instead", v.Name, letter, note));
            return 0;
        }
        catch (Exception e) { Console.WriteLine(Translate("mount_failed", v.Name, e.Message)); return 1; }
    }

    case "eject" when args.Length == 2:
    {
        var v = await Nth(args[1]);
        await Engine.Eject(v);
        Console.WriteLine(Translate("ejected", v.Name));
        return 0;
    }

    case "licence":
        var li = await Engine.Licence();
        Console.WriteLine(Translate("lic_state_" + li.State, li.DaysLeft));
        // Translate returns the key itself for a missing entry, so the note is printed only for
        // states that have one.
        if (Translate("lic_note_" + li.State) is var text && text != "lic_note_" + li.State) Console.WriteLine(text);
        if (li.Name != "") Console.WriteLine(Translate("lic_owner", li.Name));
        return 0;

    // The request is the verb and the key joined by a tab.
    case "activate" when args.Length == 2: return await Act("ACTIVATE\t" + args[1], "lic_activated");
    case "check": return await Act("LICENCE_CHECK", "lic_checked");
    case "deactivate": return await Act("DEACTIVATE", "lic_deactivated");

    case "lang" when args.Length == 2:
        // The raw choice is saved for later runs, then applied to this run.
        Settings.Language = args[1];
        Use(args[1]);
        Console.WriteLine($"{Translate("language")}: {Lang}");
        return 0;

    default:
        // Exit code 2 marks an unknown verb or a wrong argument count; 1 is a refused or failed
        // action.
        return 2;
}

// The Nth volume of the list, counted from 1.
static async Task<MacVolume> Nth(string n) => (await Engine.List())[int.Parse(n) - 1];

// One licence action: done, or the reason it was refused.
static async Task<int> Act(string request, string done)
{
    var (_, refused) = await Engine.LicenceAction(request);
    if (refused == null) { Console.WriteLine(Translate(done)); return 0; }
    var key = "lic_err_" + refused;
    // For example, refused "invalid_key" prints the "lic_err_invalid_key" text if it exists,
    // otherwise the generic server message with the raw reason.
    Console.WriteLine(Translate(key) != key ? Translate(key) : Translate("lic_err_server", refused));
    return 1;
}
