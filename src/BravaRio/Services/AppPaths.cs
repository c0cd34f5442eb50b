using System.IO;

namespace BravaRio.Services;

/// <summary>Where the program keeps its own files: %LOCALAPPDATA%\BravaRio.</summary>
public static class AppPaths
{
    public static string Root { get; } = Directory.CreateDirectory(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BravaRio")).FullName;

    public static string FiltersDir { get; } = Directory.CreateDirectory(Path.Combine(Root, "Filter")).FullName;

    public static string ProfilesDir { get; } = Path.Combine(Root, "Profile");

    /// <summary>Decrypted profiles of running sessions, one folder per profile id.</summary>
    public static string WorkRoot { get; } = Path.Combine(Root, "Arbeit");
}
