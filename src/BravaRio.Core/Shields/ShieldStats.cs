/*
 * Counts shield actions in memory. The four counters are updated with Interlocked and need no
 * lock, while the list of recently blocked URLs is guarded by _gate.
 */
namespace BravaRio.Core.Shields;

/// <summary>Statistiken des Schutzes (nur im Arbeitsspeicher).</summary>
public sealed class ShieldStats
{
    private int _blocked, _upgraded, _scripts, _params;
    private readonly object _gate = new();
    private readonly List<string> _recent = [];

    public int Blocked => _blocked;
    public int Upgraded => _upgraded;
    public int ScriptsBlocked => _scripts;
    public int ParamsRemoved => _params;

    public void Reset()
    {
        _blocked = _upgraded = _scripts = _params = 0;
        lock (_gate) _recent.Clear();
    }

    public void AddBlocked(string url)
    {
        Interlocked.Increment(ref _blocked);
        lock (_gate)
        {
            _recent.Add(url);
            // Only the newest 200 URLs are kept, and the oldest entry is dropped first.
            if (_recent.Count > 200)
                _recent.RemoveAt(0);
        }
    }

    public void AddUpgraded() => Interlocked.Increment(ref _upgraded);
    public void AddScriptBlocked() => Interlocked.Increment(ref _scripts);
    public void AddParamsRemoved(int n) => Interlocked.Add(ref _params, n);

    public IReadOnlyList<string> Recent
    {
        // Returns a copy, so callers can enumerate it while new blocks are being recorded.
        get { lock (_gate) return _recent.ToList(); }
    }
}
