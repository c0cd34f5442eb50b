using System.Text.Json;

namespace BravaRio.Core.Extensions;

/// <summary>A profile's installed extensions: their folders and a JSON list under <see cref="Root"/>.</summary>
public sealed class ExtensionCatalog
{
    private readonly List<InstalledExtension> _items;

    public ExtensionCatalog(string dataDir)
    {
        Root = Path.Combine(dataDir, "Erweiterungen");
        Directory.CreateDirectory(Root);
        _items = File.Exists(ListFile)
            ? JsonSerializer.Deserialize<List<InstalledExtension>>(File.ReadAllText(ListFile)) ?? []
            : [];
    }

    public string Root { get; }
    private string ListFile => Path.Combine(Root, "erweiterungen.json");

    /// <summary>A copy, so callers may add or remove while they walk it.</summary>
    public IReadOnlyList<InstalledExtension> Items => _items.ToList();
    public bool AnyEnabled => _items.Any(e => e.Enabled);

    public string FolderOf(InstalledExtension ext) => Path.Combine(Root, ext.Folder);

    public InstalledExtension? Find(string id) => _items.Find(e => e.Id == id);

    /// <summary>Replaces an entry with the same ID; its old folder goes if the new one lies elsewhere.</summary>
    public void Add(InstalledExtension ext)
    {
        var i = _items.FindIndex(e => e.Id == ext.Id);
        var old = i < 0 ? null : _items[i];
        if (old is null) _items.Add(ext);
        else _items[i] = ext;
        Save();
        if (old is not null && old.Folder != ext.Folder) DeleteFolder(old);
    }

    public void Remove(string id)
    {
        if (Find(id) is not { } ext) return;
        _items.Remove(ext);
        // Saved first: a folder still held open (Windows) then only leaves files, not a stale entry.
        Save();
        DeleteFolder(ext);
    }

    public void SetEnabled(string id, bool enabled)
    {
        if (Find(id) is not { } ext) return;
        ext.Enabled = enabled;
        Save();
    }

    private void DeleteFolder(InstalledExtension ext)
    {
        // An empty folder name would point at Root itself.
        if (ext.Folder.Length > 0 && Directory.Exists(FolderOf(ext)))
            Directory.Delete(FolderOf(ext), recursive: true);
    }

    private void Save() => File.WriteAllText(ListFile, JsonSerializer.Serialize(_items));
}
