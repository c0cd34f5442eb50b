using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using CefSharp;
using Microsoft.Web.WebView2.Core;
using BravaRio.Browser;

namespace BravaRio.Services;

/// <summary>
/// Downloads beider Engines: Chromiums Download-Handler und Edges vorbereitete Downloads landen in
/// einer Liste für die Seitenleiste.
/// </summary>
public sealed class DownloadManager : IDownloadHandler
{
    /// <summary>Chromium downloads by their id, while they run. Used on CEF's UI thread only.</summary>
    private readonly Dictionary<int, DownloadEntry> _cef = new();

    public ObservableCollection<DownloadEntry> Items { get; } = new();

    /// <summary>Fires on the WPF thread for each new download.</summary>
    public event Action<DownloadEntry>? Started;

    private static bool AskWhereToSave => BrowserEngine.Current?.Data.Prefs.AskWhereToSave == true;

    /// <summary>Prefs.DownloadFolder, else the Downloads folder of the Windows account.</summary>
    public static string DefaultFolder()
    {
        var folder = BrowserEngine.Current?.Data.Prefs.DownloadFolder;
        if (!string.IsNullOrWhiteSpace(folder)) return folder;
        return SHGetKnownFolderPath(new Guid("374DE290-123F-4565-9164-39C4925E467B"), 0, IntPtr.Zero, out var path) == 0
            ? path : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHGetKnownFolderPath(in Guid id, uint flags, IntPtr token, out string path);

    public bool OnBeforeDownload(IWebBrowser chromiumWebBrowser, IBrowser browser, DownloadItem downloadItem,
        IBeforeDownloadCallback callback)
    {
        var path = FreePath(Path.Combine(DefaultFolder(), downloadItem.SuggestedFileName));
        var entry = new DownloadEntry(path, null);
        _cef[downloadItem.Id] = entry;
        BrowserTab.Dispatch(() => Add(entry));
        // With the dialog, Chromium asks where to save and starts in the suggested path.
        using (callback) callback.Continue(path, AskWhereToSave);
        return true;
    }

    public void OnDownloadUpdated(IWebBrowser chromiumWebBrowser, IBrowser browser, DownloadItem downloadItem,
        IDownloadItemCallback callback)
    {
        if (!_cef.TryGetValue(downloadItem.Id, out var entry)) return;
        // Chromium's callback is only valid during this call, so a cancel waits for the next update.
        if (entry.CancelRequested && downloadItem.IsInProgress) callback.Cancel();
        var (path, received, total) = (downloadItem.FullPath, downloadItem.ReceivedBytes, downloadItem.TotalBytes);
        var done = downloadItem.IsComplete;
        var failed = !done && !downloadItem.IsInProgress;
        var why = downloadItem.IsCancelled ? "Abgebrochen" : "Fehlgeschlagen";
        if (done || failed) _cef.Remove(downloadItem.Id);
        BrowserTab.Dispatch(() => entry.Update(path, received, total, done, failed, why));
    }

    /// <summary>
    /// Called on the WPF thread when an Edge tab starts a download: the path to save to, or null
    /// when the user cancels the save dialog.
    /// </summary>
    public string? PrepareEdgeDownload(string path, CoreWebView2DownloadOperation op)
    {
        var target = FreePath(Path.Combine(DefaultFolder(), Path.GetFileName(path)));
        if (AskWhereToSave)
        {
            var dialog = new Microsoft.Win32.SaveFileDialog { FileName = Path.GetFileName(target), InitialDirectory = DefaultFolder() };
            if (dialog.ShowDialog(Application.Current.MainWindow) != true) return null;
            target = dialog.FileName;
        }
        var entry = new DownloadEntry(target, op.Cancel);
        void Sync() => entry.Update(op.ResultFilePath, op.BytesReceived, (long)(op.TotalBytesToReceive ?? 0),
            op.State == CoreWebView2DownloadState.Completed, op.State == CoreWebView2DownloadState.Interrupted,
            op.InterruptReason == CoreWebView2DownloadInterruptReason.UserCanceled ? "Abgebrochen" : "Fehlgeschlagen");
        op.BytesReceivedChanged += (_, _) => Sync();
        op.StateChanged += (_, _) => Sync();
        Add(entry);
        return target;
    }

    private void Add(DownloadEntry entry)
    {
        Items.Insert(0, entry);
        Started?.Invoke(entry);
    }

    /// <summary>An existing file is not overwritten: "a.zip" becomes "a (1).zip" and so on.</summary>
    private static string FreePath(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var stem = Path.Combine(Path.GetDirectoryName(path)!, Path.GetFileNameWithoutExtension(path));
        var ext = Path.GetExtension(path);
        for (var n = 1; File.Exists(path); n++) path = $"{stem} ({n}){ext}";
        return path;
    }
}

/// <summary>Ein Download in der Seitenleiste. Wird nur auf dem WPF-Thread geändert.</summary>
public sealed class DownloadEntry : INotifyPropertyChanged
{
    private readonly Action? _cancel;
    private string _path;

    internal DownloadEntry(string path, Action? cancel)
    {
        _path = path;
        _cancel = cancel;
    }

    public string FileName => Path.GetFileName(_path);
    public string Status { get; private set; } = "Wird gestartet …";
    public double Percent { get; private set; }
    public bool Done { get; private set; }
    public bool Failed { get; private set; }
    internal bool CancelRequested { get; private set; }

    public event PropertyChangedEventHandler? PropertyChanged;

    internal void Update(string path, long received, long total, bool done, bool failed, string failText)
    {
        // Chromium reports the path only once the save dialog is answered.
        if (path.Length > 0) _path = path;
        Done = done;
        Failed = failed;
        Percent = done ? 100 : total > 0 ? received * 100.0 / total : 0;
        Status = done ? "Fertig · " + Size(received)
            : failed ? failText
            : total > 0 ? $"{Size(received)} von {Size(total)}" : Size(received);
        foreach (var name in new[] { nameof(FileName), nameof(Status), nameof(Percent), nameof(Done), nameof(Failed) })
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    private static string Size(long bytes) => bytes >= 1 << 20 ? $"{bytes / 1048576.0:0.0} MB" : $"{bytes / 1024.0:0} KB";

    public void Open()
    {
        if (Done) Process.Start(new ProcessStartInfo(_path) { UseShellExecute = true });
    }

    public void ShowInFolder() => Process.Start("explorer.exe",
        File.Exists(_path) ? $"/select,\"{_path}\"" : $"\"{Path.GetDirectoryName(_path)}\"");

    public void Cancel()
    {
        CancelRequested = true;
        _cancel?.Invoke();
    }
}
