using System.Text.Json;

namespace BravaRio.Core.Filters;

/// <summary>A filter list's state: on/off, last update, rule count, last error.</summary>
public sealed class FilterListState
{
    public bool Enabled { get; set; }
    public DateTime? UpdatedUtc { get; set; }
    public int Rules { get; set; }
    /// <summary>Set by a failed download and cleared by the next good one; the last good copy stays.</summary>
    public string? Error { get; set; }
}

/// <summary>
/// The catalog's lists with their state, their downloaded copies and the custom rules, all kept
/// in the folder given.
/// </summary>
public sealed class FilterListManager
{
    private static readonly TimeSpan MaxAge = TimeSpan.FromDays(1);
    private readonly string _folder;
    /// <summary>Locked because BuildEngine runs on the thread pool while the settings page switches lists.</summary>
    private readonly Dictionary<string, FilterListState> _states;
    private string _custom;

    public FilterListManager(string folder)
    {
        _folder = folder;
        Directory.CreateDirectory(folder);
        _states = File.Exists(StateFile)
            ? JsonSerializer.Deserialize<Dictionary<string, FilterListState>>(File.ReadAllText(StateFile)) ?? []
            : [];
        _custom = File.Exists(CustomFile) ? File.ReadAllText(CustomFile) : "";
    }

    private string StateFile => Path.Combine(_folder, "status.json");
    private string CustomFile => Path.Combine(_folder, "eigene-regeln.txt");
    private string ListFile(string id) => Path.Combine(_folder, id + ".txt");

    /// <summary>Custom rules in adblock syntax; saved at once.</summary>
    public string CustomRules
    {
        get => _custom;
        set { _custom = value; File.WriteAllText(CustomFile, value); }
    }

    /// <summary>A list never switched keeps its catalog default (FilterListInfo.DefaultOn).</summary>
    public FilterListState State(string id)
    {
        lock (_states)
        {
            if (!_states.TryGetValue(id, out var state))
                _states[id] = state = new FilterListState
                {
                    Enabled = FilterCatalog.All.FirstOrDefault(i => i.Id == id)?.DefaultOn ?? false,
                };
            return state;
        }
    }

    public void SetEnabled(string id, bool enabled)
    {
        State(id).Enabled = enabled;
        Save();
    }

    /// <summary>
    /// Downloads the enabled lists, each at most once a day unless <paramref name="force"/> is set, and
    /// returns how many lists changed their content.
    /// </summary>
    public async Task<int> UpdateAsync(Func<string, CancellationToken, Task<string>> fetch, bool force, CancellationToken ct)
    {
        var changed = 0;
        foreach (var info in FilterCatalog.All)
        {
            var state = State(info.Id);
            var file = ListFile(info.Id);
            // A failed download leaves UpdatedUtc as it was, so the list is tried again next time.
            if (!state.Enabled || !force && File.Exists(file) && DateTime.UtcNow - state.UpdatedUtc < MaxAge)
                continue;
            try
            {
                var text = await fetch(info.Url, ct);
                var rules = FilterParser.Parse(text);
                if (!File.Exists(file) || File.ReadAllText(file) != text)
                {
                    File.WriteAllText(file, text);
                    changed++;
                }
                state.Rules = rules.Network.Count + rules.Cosmetic.Count;
                state.UpdatedUtc = DateTime.UtcNow;
                state.Error = null;
            }
            catch (Exception e) when (!ct.IsCancellationRequested)
            {
                state.Error = e.Message;
            }
            // Saved after each list, so a cancelled run keeps what it finished.
            Save();
        }
        return changed;
    }

    /// <summary>The built-in list, every enabled list already downloaded, and the custom rules.</summary>
    public FilterEngine BuildEngine()
    {
        var texts = new List<string> { FilterCatalog.BuiltIn };
        foreach (var info in FilterCatalog.All)
            if (State(info.Id).Enabled && File.Exists(ListFile(info.Id)))
                texts.Add(File.ReadAllText(ListFile(info.Id)));
        texts.Add(_custom);
        return FilterEngine.FromText([.. texts]);
    }

    private void Save()
    {
        string json;
        lock (_states) json = JsonSerializer.Serialize(_states);
        File.WriteAllText(StateFile, json);
    }
}
