using CefSharp;
using CefSharp.Handler;
using BravaRio.Core.Data;

namespace BravaRio.Browser;

/// <summary>
/// Kontextmenü der Chromium-Seite: Chromiums eigene Einträge, dazu Link in neuem oder privatem Tab
/// öffnen und die Auswahl suchen.
/// </summary>
internal sealed class NeoContextMenu : ContextMenuHandler
{
    private const CefMenuCommand OpenInTab = CefMenuCommand.UserFirst + 1;
    private const CefMenuCommand OpenPrivate = CefMenuCommand.UserFirst + 2;
    private const CefMenuCommand Search = CefMenuCommand.UserFirst + 3;

    private readonly BrowserTab _tab;

    public NeoContextMenu(BrowserTab tab) => _tab = tab;

    protected override void OnBeforeContextMenu(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame,
        IContextMenuParams parameters, IMenuModel model)
    {
        if (parameters.LinkUrl.Length > 0)
        {
            if (model.Count > 0) model.AddSeparator();
            model.AddItem(OpenInTab, "Link in neuem Tab öffnen");
            model.AddItem(OpenPrivate, "Link in privatem Tab öffnen");
        }
        var text = parameters.SelectionText.Trim();
        if (text.Length > 0)
        {
            if (model.Count > 0) model.AddSeparator();
            // Long selections are shortened in the label only; the search gets the whole text.
            var shown = text.Length > 30 ? text[..30] + "…" : text;
            model.AddItem(Search, $"Mit {SearchEngines.ById(_tab.Engine.Data.Prefs.SearchEngine).Name} nach „{shown}“ suchen");
        }
    }

    protected override bool OnContextMenuCommand(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame,
        IContextMenuParams parameters, CefMenuCommand commandId, CefEventFlags eventFlags)
    {
        switch (commandId)
        {
            case OpenInTab:
                // Like other browsers, a link from the menu opens behind the current tab.
                _tab.RequestNewTab(parameters.LinkUrl, true);
                return true;
            case OpenPrivate:
                _tab.Engine.OpenPrivateRequested?.Invoke(parameters.LinkUrl);
                return true;
            case Search:
                _tab.Engine.SearchRequested?.Invoke(parameters.SelectionText.Trim());
                return true;
        }
        return false;
    }
}
