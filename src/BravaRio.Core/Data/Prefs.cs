namespace BravaRio.Core.Data;

/// <summary>A profile's preferences; the defaults are the ones the UI implies.</summary>
public sealed class Prefs
{
    public string SearchEngine { get; set; } = SearchEngines.All[0].Id;
    /// <summary>"neo://start" is the built-in start page; the settings page shows it as an empty box.</summary>
    public string HomePage { get; set; } = "neo://start";
    public bool RestoreTabs { get; set; } = true;
    public List<string> LastTabs { get; set; } = [];
    public bool ShowBookmarksBar { get; set; } = true;
    /// <summary>Empty means the Windows downloads folder.</summary>
    public string DownloadFolder { get; set; } = "";
    public bool AskWhereToSave { get; set; }
    public bool SendGpc { get; set; } = true;
    public bool ClearHistoryOnExit { get; set; }
    /// <summary>0 saves only on exit; the settings page offers 0, 5, 10 and 30.</summary>
    public int AutoSaveMinutes { get; set; } = 5;
    public bool StreamingInEdge { get; set; } = true;
    public bool EdgeTabsWithExtensions { get; set; } = true;
}
