namespace CrossDisk;

/// <summary>
/// The program's settings, kept in language.txt beside Engine's logs/ folder.
/// </summary>
public static class Settings
{
    static readonly string File = Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.ApplicationData), "NorneNo", "CrossDisk", "language.txt");

    /// <summary>"en", "ru", "ro", or anything else for "As in Windows" (see Localizer.Pick).
    /// Reading never throws: a missing or unreadable file gives "".</summary>
    public static string Language
    {
        get
        {
            try { return System.IO.File.Exists(File) ? System.IO.File.ReadAllText(File).Trim() : ""; }
            catch { return ""; }
        }
        set
        {
            Directory.CreateDirectory(Path.GetDirectoryName(File));
            System.IO.File.WriteAllText(File, value ?? "");
        }
    }
}
