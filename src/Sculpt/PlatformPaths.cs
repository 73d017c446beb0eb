namespace Sculpt;

using System.IO;

/// <summary>Where data lives, for this build.</summary>
public static class PlatformPaths
{
    public static string UserFolder()
    {
        // Creates the folder on each call, so callers can write into it straight away.
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Sound Sculptor");
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static bool UseFilePicker() => true;

    /// <summary>Strips the characters a path can't take, from a user-chosen name.</summary>
    public static string SafeName(string name)
    {
        // Colon and both slashes are replaced too, even where the platform allows them in a file
        // name.
        foreach (char c in Path.GetInvalidFileNameChars().Concat(new[] { ':', '/', '\\' }))
            name = name.Replace(c, '-');
        return name.Trim();
    }
}
