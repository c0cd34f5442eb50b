/*
 * Tests reading a browser extension's manifest.json and keeping a catalog of installed extensions
 * on disk. Each test gets its own temporary folder. Write fills it with files at relative paths,
 * and Dispose deletes it recursively. The catalog tests create several ExtensionCatalog instances
 * on the same folder, so each assertion made on a fresh instance checks what an earlier instance
 * persisted.
 */
using BravaRio.Core.Extensions;

namespace BravaRio.Core.Tests;

public sealed class ExtensionCatalogTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("brava-ext").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Creates any missing parent folders first, so a nested path such as _locales/en/messages.json
    /// can be written in one call, and returns the full path.
    /// </summary>
    private string Write(string relative, string text)
    {
        var path = Path.Combine(_dir, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public void ManifestGivesTheLocalizedNameAndOptionsPage()
    {
        // The text starts with a byte order mark and holds a line comment and trailing commas, so
        // Read must accept all three. The icons are listed out of size order and i128.png is
        // expected, so the largest size wins rather than the first or the last entry.
        Write("manifest.json", "\uFEFF{ // Kommentar\n \"manifest_version\": 3, \"name\": \"__MSG_appName__\", \"version\": \"1.2\","
            + " \"description\": \"Von __MSG_author__.\", \"default_locale\": \"en\", \"options_ui\": { \"page\": \"/options.html\", },"
            + " \"icons\": { \"16\": \"i16.png\", \"128\": \"i128.png\", \"48\": \"i48.png\" }, }");
        // The German key is spelled appname while the manifest asks for appName, yet the German
        // name is expected, so message keys match regardless of case. The author key is missing
        // here and must come from the default locale en.
        Write("_locales/de/messages.json", "{ \"appname\": { \"message\": \"Werbeblocker\" } }");
        Write("_locales/en/messages.json", "{ \"appName\": { \"message\": \"Ad blocker\" }, \"author\": { \"message\": \"Ada\" } }");

        var m = ExtensionManifest.Read(_dir, "de");
        Assert.Equal(("Werbeblocker", "Von Ada.", 3), (m.Name, m.Description, m.ManifestVersion));
        // The leading slash of the options page is dropped, and with no action entry PopupPath is
        // null.
        Assert.Equal(("options.html", "i128.png", "1.2", null), (m.OptionsPath, m.IconPath, m.Version, m.PopupPath));
        // A locale with no _locales folder falls back to default_locale.
        Assert.Equal("Ad blocker", ExtensionManifest.Read(_dir, "fr").Name);
    }

    [Fact]
    public void ManifestFallsBackToOptionsPageAndActionIconAndRefusesMissingOrBrokenOnes()
    {
        // The folder is still empty here, so a missing manifest must raise CrxFormatException.
        Assert.Throws<CrxFormatException>(() => ExtensionManifest.Read(_dir, "de"));
        Write("manifest.json", "{ \"name\": \"Alt\", \"manifest_version\": 2, \"options_page\": \"opt.html\","
            + " \"browser_action\": { \"default_icon\": \"a.png\", \"default_popup\": \"/pop.html\" } }");
        var m = ExtensionManifest.Read(_dir, "de");
        // options_page is used when options_ui is absent. A plain string default_icon under
        // browser_action serves as the icon, a missing description becomes an empty string, and
        // the popup loses its leading slash.
        Assert.Equal(("Alt", "opt.html", "a.png", "", "pop.html"), (m.Name, m.OptionsPath, m.IconPath, m.Description, m.PopupPath));

        Write("manifest.json", "{ \"name\": ");
        Assert.Throws<CrxFormatException>(() => ExtensionManifest.Read(_dir, "de"));
    }

    [Fact]
    public void ExtensionIsAddedSwitchedOffAndRemovedAcrossCatalogs()
    {
        var catalog = new ExtensionCatalog(_dir);
        // Extension folders live under the Erweiterungen subfolder, and Folder is relative to it;
        // a newly added entry counts as enabled.
        Write("Erweiterungen/ub/manifest.json", "{}");
        catalog.Add(new InstalledExtension { Id = "abc", Name = "uBlock", Version = "1.0", Source = "Datei", Folder = "ub" });
        Assert.True(catalog.AnyEnabled);

        var second = new ExtensionCatalog(_dir);
        var ext = second.Items.Single();
        Assert.Equal(("uBlock", "Datei", Path.Combine(_dir, "Erweiterungen", "ub")), (ext.Name, ext.Source, second.FolderOf(ext)));
        second.SetEnabled("abc", false);
        Assert.False(new ExtensionCatalog(_dir).AnyEnabled);

        // Remove deletes both the catalog entry and the extension's folder.
        new ExtensionCatalog(_dir).Remove("abc");
        Assert.Empty(new ExtensionCatalog(_dir).Items);
        Assert.False(Directory.Exists(Path.Combine(_dir, "Erweiterungen", "ub")));
    }

    [Fact]
    public void AddingTheSameIdReplacesTheEntryAndDropsItsOldFolder()
    {
        var catalog = new ExtensionCatalog(_dir);
        Write("Erweiterungen/v1/manifest.json", "{}");
        Write("Erweiterungen/v2/manifest.json", "{}");
        catalog.Add(new InstalledExtension { Id = "abc", Version = "1", Folder = "v1" });
        // v2 replaces the v1 entry under the same Id, so v1's folder is deleted. The third Add
        // reuses v2, whose folder must survive.
        catalog.Add(new InstalledExtension { Id = "abc", Version = "2", Folder = "v2" });
        catalog.Add(new InstalledExtension { Id = "abc", Version = "3", Folder = "v2" });

        Assert.Equal("3", new ExtensionCatalog(_dir).Find("abc")?.Version);
        Assert.Single(catalog.Items);
        Assert.Equal((false, true), (Directory.Exists(Path.Combine(catalog.Root, "v1")), Directory.Exists(Path.Combine(catalog.Root, "v2"))));
    }
}
