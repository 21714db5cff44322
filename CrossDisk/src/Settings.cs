namespace CrossDisk;

/// <summary>
/// The program's settings, kept in language.txt beside Engine's logs/ folder.
/// </summary>
public static class Settings
{
    static readonly string LanguageFile = Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.ApplicationData), "NorneNo", "CrossDisk", "language.txt");

    /// <summary>"en", "ru", "ro", or anything else for "As in Windows" (see Localizer.Pick).
    /// Reading never throws: a missing or unreadable file gives "".</summary>
    public static string Language
    {
        get
        {
            try { return File.Exists(LanguageFile) ? File.ReadAllText(LanguageFile).Trim() : ""; }
            catch { return ""; }
        }
        set
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LanguageFile));
            File.WriteAllText(LanguageFile, value ?? "");
        }
    }
}
