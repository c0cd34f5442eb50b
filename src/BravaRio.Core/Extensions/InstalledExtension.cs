namespace BravaRio.Core.Extensions;

/// <summary>An installed extension as the catalog keeps it.</summary>
public sealed class InstalledExtension
{
    /// <summary>The ID the browser engine gave the extension.</summary>
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Version { get; set; } = "";
    public bool Enabled { get; set; } = true;
    /// <summary>Where it came from, shown to the user: "Chrome Web Store", "Datei", "Ordner".</summary>
    public string Source { get; set; } = "";
    /// <summary>Name of the extension's folder under <see cref="ExtensionCatalog.Root"/>.</summary>
    public string Folder { get; set; } = "";
}
