/*
 * Manages profiles as subdirectories of Root, each holding a profil.json plus the vault and key
 * files whose paths VaultOf and KeyFileOf build. Create derives a unique directory id from the
 * display name, picks a color and writes the metadata through Save. List reads all subdirectories
 * back and orders them most recently used first. Delete removes the whole directory.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BravaRio.Core.Profiles;

public sealed class ProfileInfo
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Color { get; set; } = "#00E5FF";
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
    public DateTime? LastUsedUtc { get; set; }
    public ProfileProtection Protection { get; set; }
}

/// <summary>Verwaltet Profile als Unterordner von <see cref="Root"/>.</summary>
public sealed class ProfileStore
{
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public ProfileStore(string root) => Root = root;
    public string Root { get; }

    public string DirOf(string id) => Path.Combine(Root, id);
    public string VaultOf(string id) => Path.Combine(DirOf(id), "daten.neoweb");
    public string KeyFileOf(string id) => Path.Combine(DirOf(id), "schluessel.dpapi");
    private string InfoOf(string id) => Path.Combine(DirOf(id), "profil.json");

    public IReadOnlyList<ProfileInfo> List()
    {
        var result = new List<ProfileInfo>();
        if (!Directory.Exists(Root))
            return result;
        foreach (var dir in Directory.EnumerateDirectories(Root))
        {
            var file = Path.Combine(dir, "profil.json");
            if (!File.Exists(file))
                continue;
            // A folder whose profil.json cannot be read or parsed is skipped, so one broken
            // profile does not hide the others.
            try
            {
                var info = JsonSerializer.Deserialize<ProfileInfo>(File.ReadAllText(file), Json);
                if (info is null)
                    continue;
                // The directory name wins over any Id stored in the JSON, so the id always matches
                // the folder on disk.
                info.Id = Path.GetFileName(dir);
                result.Add(info);
            }
            catch (Exception ex) when (ex is IOException or JsonException) { }
        }
        // Profiles that have never been used sort by their creation time instead.
        return result.OrderByDescending(p => p.LastUsedUtc ?? p.CreatedUtc).ToList();
    }

    public ProfileInfo Create(string name, ProfileProtection protection, string? color = null)
    {
        var id = MakeId(name);
        // Without an explicit color, the palette is cycled by the number of existing profiles:
        // with 7 profiles, 7 % 6 = 1 picks "#FF2BD6".
        var info = new ProfileInfo
        {
            Id = id,
            Name = name.Trim(),
            Protection = protection,
            Color = color ?? Colors[List().Count % Colors.Length],
        };
        Directory.CreateDirectory(DirOf(id));
        Save(info);
        return info;
    }

    public void Save(ProfileInfo info)
    {
        Directory.CreateDirectory(DirOf(info.Id));
        var file = InfoOf(info.Id);
        // The JSON goes to a .tmp file first and is then moved over profil.json, so a failed write
        // leaves the previous file in place.
        var tmp = file + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(info, Json));
        File.Move(tmp, file, overwrite: true);
    }

    public void Delete(string id)
    {
        if (Directory.Exists(DirOf(id)))
            Directory.Delete(DirOf(id), true);
    }

    private string MakeId(string name)
    {
        // Each non-ASCII letter, space or punctuation mark becomes '-', so "Mein Büro!" gives
        // "mein-b-ro" once edge dashes are trimmed. The cut to 24 characters comes afterwards and
        // can leave a trailing dash.
        var candidate = new string(name.Trim().ToLowerInvariant()
            .Select(c => char.IsAsciiLetterOrDigit(c) ? c : '-').ToArray()).Trim('-');
        if (candidate.Length == 0)
            candidate = "profil";
        if (candidate.Length > 24)
            candidate = candidate[..24];
        var id = candidate;
        int n = 2;
        // Existing folders get a suffix that starts at 2: "mein-b-ro", then "mein-b-ro-2", then
        // "mein-b-ro-3".
        while (Directory.Exists(DirOf(id)))
            id = $"{candidate}-{n++}";
        return id;
    }

    public static readonly string[] Colors =
        ["#00E5FF", "#FF2BD6", "#7C4DFF", "#39FF88", "#FFB000", "#FF5A5A"];
}
