using System.Text.Json;
using System.Text.Json.Serialization;

namespace BravaRio.Core.Data;

/// <summary>A bookmark, or a folder: no address, with children.</summary>
public sealed class Bookmark
{
    public string Title { get; set; } = "";
    public string? Url { get; set; }
    public List<Bookmark>? Children { get; set; }
    [JsonIgnore] public bool IsFolder => Url is null;
}

/// <summary>An address in the history with its number of visits.</summary>
public sealed class HistoryEntry
{
    public string Url { get; set; } = "";
    public string Title { get; set; } = "";
    public int Visits { get; set; }
    public DateTime LastVisitUtc { get; set; }
}

/// <summary>A profile's preferences, bookmarks and history, kept as JSON files in its data folder.</summary>
public sealed class BrowserData
{
    private static readonly JsonSerializerOptions Json = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
    private readonly string _dir;
    private readonly List<Bookmark> _bookmarks;
    private readonly Dictionary<string, HistoryEntry> _history = new(StringComparer.Ordinal);
    /// <summary>The text last read or written per file, so Flush rewrites only files whose content changed.</summary>
    private readonly Dictionary<string, string> _written = [];

    public BrowserData(string dataDir)
    {
        _dir = dataDir;
        Directory.CreateDirectory(dataDir);
        Prefs = Load<Prefs>(PrefsFile) ?? new();
        _bookmarks = Load<List<Bookmark>>(BookmarksFile) ?? [];
        foreach (var h in Load<List<HistoryEntry>>(HistoryFile) ?? []) _history[h.Url] = h;
    }

    public Prefs Prefs { get; }
    public IReadOnlyList<Bookmark> Bookmarks => _bookmarks;
    public string ShieldsFile => Path.Combine(_dir, "schilde.json");
    public string CookiesFile => Path.Combine(_dir, "cookies.json");
    private string PrefsFile => Path.Combine(_dir, "einstellungen.json");
    private string BookmarksFile => Path.Combine(_dir, "lesezeichen.json");
    private string HistoryFile => Path.Combine(_dir, "verlauf.json");

    // ------------------------------------------------------------------ History

    /// <summary>Newest first; the filter matches address or title, ignoring case.</summary>
    public List<HistoryEntry> History(string filter = "", int max = int.MaxValue) =>
        _history.Values
            .Where(h => h.Url.Contains(filter, StringComparison.OrdinalIgnoreCase)
                        || h.Title.Contains(filter, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(h => h.LastVisitUtc).Take(max).ToList();

    /// <summary>An empty title keeps the one from an earlier visit.</summary>
    public void AddVisit(string url, string title)
    {
        if (!_history.TryGetValue(url, out var entry)) _history[url] = entry = new HistoryEntry { Url = url };
        entry.Visits++;
        entry.LastVisitUtc = DateTime.UtcNow;
        if (title.Length > 0) entry.Title = title;
    }

    public void RemoveHistory(string url) => _history.Remove(url);

    public void ClearHistory() => _history.Clear();

    // ------------------------------------------------------------------ Bookmarks

    public Bookmark? FindBookmark(string url) => All(_bookmarks).FirstOrDefault(b => b.Url == url);

    public Bookmark AddBookmark(string title, string url) =>
        Add(new Bookmark { Title = title.Length > 0 ? title : url, Url = url });

    public Bookmark AddFolder(string name) => Add(new Bookmark { Title = name, Children = [] });

    /// <summary>Removes the bookmark from the top level or from whichever folder holds it.</summary>
    public void RemoveBookmark(Bookmark bookmark)
    {
        if (_bookmarks.Remove(bookmark) || All(_bookmarks).ToList().Any(f => f.Children?.Remove(bookmark) == true))
            SaveBookmarks();
    }

    /// <summary>Writes the bookmarks now; callers use it after changing one in place (a rename).</summary>
    public void SaveBookmarks() => Save(BookmarksFile, _bookmarks);

    private Bookmark Add(Bookmark bookmark)
    {
        _bookmarks.Add(bookmark);
        SaveBookmarks();
        return bookmark;
    }

    private static IEnumerable<Bookmark> All(IEnumerable<Bookmark> items) =>
        items.SelectMany(b => b.Children is null ? [b] : All(b.Children).Prepend(b));

    // ------------------------------------------------------------------ Suggestions & saving

    /// <summary>Bookmarks (starred) first, then the most visited history; each address once.</summary>
    public List<(string Title, string Value, bool Starred)> Suggest(string text, int max)
    {
        var found = new List<(string, string, bool)>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var bookmarks = All(_bookmarks).Where(b => b.Url is not null).Select(b => (b.Title, Url: b.Url!, true));
        var history = _history.Values.OrderByDescending(h => h.Visits).ThenByDescending(h => h.LastVisitUtc)
            .Select(h => (h.Title, h.Url, false));
        foreach (var (title, url, starred) in bookmarks.Concat(history))
        {
            if (found.Count >= max) break;
            if ((title.Contains(text, StringComparison.OrdinalIgnoreCase) || url.Contains(text, StringComparison.OrdinalIgnoreCase))
                && seen.Add(url))
                found.Add((title, url, starred));
        }
        return found;
    }

    /// <summary>Writes preferences, bookmarks and history where they changed since the last write.</summary>
    public void Flush()
    {
        Save(PrefsFile, Prefs);
        SaveBookmarks();
        Save(HistoryFile, _history.Values.ToList());
    }

    private T? Load<T>(string file) where T : class
    {
        if (!File.Exists(file)) return null;
        var text = File.ReadAllText(file);
        _written[file] = text;
        return JsonSerializer.Deserialize<T>(text, Json);
    }

    private void Save<T>(string file, T value)
    {
        var text = JsonSerializer.Serialize(value, Json);
        if (_written.TryGetValue(file, out var old) && old == text) return;
        // Written beside and moved over, so an interrupted write keeps the old file.
        File.WriteAllText(file + ".tmp", text);
        File.Move(file + ".tmp", file, overwrite: true);
        _written[file] = text;
    }
}
