using System.Text.Json;
using System.Text.Json.Serialization;
using BravaRio.Core.Filters;

namespace BravaRio.Core.Shields;

/// <summary>Pro-Domain-Überschreibungen der Schutz-Einstellungen.</summary>
public sealed class ShieldsStore
{
    private readonly object _gate = new();
    private Dictionary<string, SiteShields> _sites = new(StringComparer.Ordinal);
    private SiteShields _defaults = SiteShields.Default;

    public event Action? Changed;

    public SiteShields Defaults
    {
        get { lock (_gate) return _defaults; }
        // Only the assignment is locked, and Changed runs after the lock is released, so handlers
        // can call back into the store.
        set { lock (_gate) _defaults = value; Changed?.Invoke(); }
    }

    /// <summary>Hostschlüssel: Kleinschreibung, www. weg.</summary>
    public static string KeyFor(string host)
    {
        host = Domains.Normalize(host);
        return host.StartsWith("www.", StringComparison.Ordinal) ? host[4..] : host;
    }

    public SiteShields For(string host)
    {
        var key = KeyFor(host);
        lock (_gate)
            return key.Length > 0 && _sites.TryGetValue(key, out var s) ? s : DefaultForLocked(key);
    }

    /// <summary>Der Wert, der gelten würde, wenn "<paramref name="host"/>" keine
    /// eigenen Einstellungen hat.</summary>
    public SiteShields DefaultFor(string host)
    {
        var key = KeyFor(host);
        lock (_gate) return DefaultForLocked(key);
    }

    private SiteShields DefaultForLocked(string key)
    {
        // Streaming hosts get the defaults with Fingerprinting switched off, but only when the
        // defaults have it on. Every other host gets _defaults itself.
        if (key.Length == 0 || !_defaults.Fingerprinting || !StreamingSites.IsStreamingHost(key))
            return _defaults;
        return _defaults with { Fingerprinting = false };
    }

    /// <summary>Ob "<paramref name="host"/>" eigene Einstellungen hat.</summary>
    public bool HasOverride(string host)
    {
        lock (_gate) return _sites.ContainsKey(KeyFor(host));
    }

    public void Set(string host, SiteShields shields)
    {
        var key = KeyFor(host);
        if (key.Length == 0)
            return;
        lock (_gate)
        {
            // SiteShields is a record, so == compares values. Setting a host back to exactly its
            // default removes the override instead of storing a copy.
            if (shields == DefaultForLocked(key))
                _sites.Remove(key);
            else
                _sites[key] = shields;
        }
        Changed?.Invoke();
    }

    public void Reset(string host)
    {
        lock (_gate)
            _sites.Remove(KeyFor(host));
        Changed?.Invoke();
    }

    public IReadOnlyList<KeyValuePair<string, SiteShields>> Overrides
    {
        // Returns a sorted snapshot, so it can be enumerated without holding the lock.
        get { lock (_gate) return _sites.OrderBy(k => k.Key, StringComparer.Ordinal).ToList(); }
    }

    private sealed class FileModel
    {
        public SiteShields Defaults { get; set; } = SiteShields.Default;
        public Dictionary<string, SiteShields> Sites { get; set; } = new();
    }

    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public string Serialize()
    {
        lock (_gate)
            return JsonSerializer.Serialize(new FileModel { Defaults = _defaults, Sites = new(_sites) }, Json);
    }

    public static ShieldsStore Deserialize(string json)
    {
        var store = new ShieldsStore();
        if (string.IsNullOrWhiteSpace(json))
            return store;
        try
        {
            var model = JsonSerializer.Deserialize<FileModel>(json, Json);
            if (model is not null)
            {
                store._defaults = model.Defaults ?? SiteShields.Default;
                // The loaded sites are copied into a dictionary that uses the ordinal comparer,
                // like a newly built store.
                store._sites = new Dictionary<string, SiteShields>(
                    model.Sites ?? new(), StringComparer.Ordinal);
            }
        }
        catch (JsonException) { }
        // Empty or malformed JSON yields a store with built-in defaults and no overrides.
        return store;
    }
}
