/*
 * Connects a tab's ChromiumWebBrowser to the application: Attach installs request, popup,
 * download, dialog, permission, display, find, render, load and context-menu handlers on tab.Cef,
 * and Map translates CefSharp resource types into the filter engine's ResourceType. Popups without
 * a user gesture are cancelled, tab dispositions become application tabs, and the rest continue as
 * CefSharp popups handed to the tab.
 */
using System;
using System.Windows;
using CefSharp;
using CefSharp.Wpf;
using CefSharp.Wpf.Experimental;
using BravaRio.Core.Filters;
using BravaRio.Core.Shields;
using ResourceType = BravaRio.Core.Filters.ResourceType;

namespace BravaRio.Browser;

/// <summary>CefSharp-Handler für einen ChromiumWebBrowser.</summary>
internal static class Handlers
{
    /// <summary>
    /// Workers of every kind count as Script and favicons as Image; unlisted types become Other.
    /// </summary>
    public static ResourceType Map(CefSharp.ResourceType t) => t switch
    {
        CefSharp.ResourceType.MainFrame or CefSharp.ResourceType.NavigationPreLoadMainFrame => ResourceType.Document,
        CefSharp.ResourceType.SubFrame or CefSharp.ResourceType.NavigationPreLoadSubFrame => ResourceType.Subdocument,
        CefSharp.ResourceType.Stylesheet => ResourceType.Stylesheet,
        CefSharp.ResourceType.Script or CefSharp.ResourceType.Worker or CefSharp.ResourceType.SharedWorker or CefSharp.ResourceType.ServiceWorker => ResourceType.Script,
        CefSharp.ResourceType.Image or CefSharp.ResourceType.Favicon => ResourceType.Image,
        CefSharp.ResourceType.FontResource => ResourceType.Font,
        CefSharp.ResourceType.Media => ResourceType.Media,
        CefSharp.ResourceType.Xhr => ResourceType.Xhr,
        CefSharp.ResourceType.Ping or CefSharp.ResourceType.CspReport => ResourceType.Ping,
        CefSharp.ResourceType.Object or CefSharp.ResourceType.PluginResource => ResourceType.Object,
        _ => ResourceType.Other
    };

    public static void Attach(BrowserTab tab)
    {
        var b = tab.Cef;
        b.RequestHandler = new NeoRequestHandler(tab);

        // Popups/window.open: blockieren, wenn nicht per Nutzeraktion — sonst als neuer Tab
        b.LifeSpanHandler = LifeSpanHandler.Create(() => new ChromiumWebBrowser()).OnBeforePopupCreated(
                (_, _, _, targetUrl, _, disposition, userGesture, _) =>
                {
                    // Only popup and new-window requests are blocked for lacking a gesture; tab
                    // dispositions without a gesture fall through to the next check.
                    if (!userGesture && disposition is WindowOpenDisposition.NewPopup or WindowOpenDisposition.NewWindow)
                    {
                        tab.CountBlocked(targetUrl);
                        return PopupCreation.Cancel;
                    }
                    // Tab dispositions are opened through the application's own tabs, so the
                    // CefSharp popup itself is cancelled.
                    if (disposition is WindowOpenDisposition.NewForegroundTab or WindowOpenDisposition.NewBackgroundTab)
                    {
                        tab.RequestNewTab(targetUrl, disposition == WindowOpenDisposition.NewBackgroundTab);
                        return PopupCreation.Cancel;
                    }
                    return PopupCreation.Continue;
                })
            .OnPopupCreated((control, _, _, _) => tab.RequestPopupTab(control))
            .OnPopupDestroyed((control, _) => BrowserTab.Dispatch(() =>
            {
                // Runs on the UI thread and closes only when the destroyed control's Tag holds a
                // BrowserTab.
                if (control.Tag is BrowserTab t) t.RequestClose();
            }))
            .Build();
        b.DownloadHandler = tab.Engine.Downloads;
        b.JsDialogHandler = new NeoJsDialogHandler();
        b.PermissionHandler = new NeoPermissionHandler();
        b.DisplayHandler = new NeoDisplayHandler(tab);
        b.FindHandler = new NeoFindHandler(tab);
        b.RenderProcessMessageHandler = new NeoRenderHandler(tab);
        b.LoadHandler = new NeoLoadHandler(tab);
        b.MenuHandler = new NeoContextMenu(tab);
        // Links the control back to its tab, the kind of lookup OnPopupDestroyed performs through
        // Tag.
        b.Tag = tab;
    }
}
