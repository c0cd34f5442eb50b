using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BravaRio.Services;

/// <summary>Program-wide settings (not per profile), one JSON file under AppPaths.Root.</summary>
public sealed class AppSettings
{
    // NaN marks "no saved position" and must survive the round trip.
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
    };

    private static string FilePath => Path.Combine(AppPaths.Root, "einstellungen.json");

    public string Theme { get; set; } = "Neon";
    public string? LastProfile { get; set; }
    public double WindowLeft { get; set; } = double.NaN;
    public double WindowTop { get; set; } = double.NaN;
    public double WindowWidth { get; set; } = 1280;
    public double WindowHeight { get; set; } = 820;
    public bool WindowMaximized { get; set; }

    /// <summary>A missing or unreadable file gives the defaults.</summary>
    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), Json) ?? new();
        }
        catch (Exception e) when (e is IOException or JsonException) { }
        return new();
    }

    public void Save()
    {
        try
        {
            File.WriteAllText(FilePath + ".tmp", JsonSerializer.Serialize(this, Json));
            File.Move(FilePath + ".tmp", FilePath, overwrite: true);
        }
        catch (IOException) { }
    }
}
