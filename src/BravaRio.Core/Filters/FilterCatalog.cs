/*
 * Supplies the starting filter data: a built-in rule text in adblock filter syntax and a fixed
 * catalog of downloadable lists. Each catalog entry records an id, a display name, a download URL,
 * a German description, a default-on flag and a license string. Nothing here downloads, parses or
 * checks anything; both members are plain constant data that other code reads. Of the ten entries
 * in All, eight have DefaultOn set to true. The cookie list and the annoyance list start switched
 * off, since their descriptions warn that hiding banners and pop-ups can disturb some pages.
 */
namespace BravaRio.Core.Filters;

/// <summary>Eine Liste aus dem Internet, die der Benutzer zusätzlich oder standardmäßig einschalten kann.</summary>
public sealed record FilterListInfo(
	string Id, string Name, string Url, string Description, bool DefaultOn, string License);

/// <summary>Katalog bekannter Filterlisten samt eingebauter Grundliste.</summary>
public static class FilterCatalog
{
	/// <summary>
	/// A raw string literal: the indentation of the closing delimiter is stripped from every line,
	/// so each rule starts at column zero. In this syntax the first line, starting with "!", is a
	/// comment. A "||domain^" rule matches that domain and its subdomains, up to a separator
	/// character. A path form such as "facebook.com/tr^" limits the match to that path prefix.
	/// "$third-party" makes a rule apply only to requests that a page on another site makes, so
	/// visiting such a domain directly stays unaffected.
	/// </summary>
	public const string BuiltIn = """
		! BravaRio – eingebaute Grundliste (verbreitete Werbe- und Tracking-Server)
		||doubleclick.net^
		||googlesyndication.com^
		||googleadservices.com^
		||google-analytics.com^
		||googletagmanager.com^
		||googletagservices.com^
		||adservice.google.com^
		||analytics.google.com^
		||app-measurement.com^
		||connect.facebook.net^$third-party
		||facebook.com/tr^
		||ads-twitter.com^
		||analytics.twitter.com^
		||static.ads-twitter.com^
		||ads.linkedin.com^
		||px.ads.linkedin.com^
		||snap.licdn.com^
		||bat.bing.com^
		||clarity.ms^
		||scorecardresearch.com^
		||quantserve.com^
		||quantcount.com^
		||adnxs.com^
		||rubiconproject.com^
		||pubmatic.com^
		||openx.net^
		||criteo.com^
		||criteo.net^
		||taboola.com^
		||outbrain.com^
		||amazon-adsystem.com^
		||adsrvr.org^
		||casalemedia.com^
		||moatads.com^
		||hotjar.com^
		||hotjar.io^
		||mouseflow.com^
		||fullstory.com^
		||crazyegg.com^
		||mixpanel.com^
		||segment.io^
		||segment.com/analytics^
		||amplitude.com^$third-party
		||newrelic.com^$third-party
		||nr-data.net^
		||hs-analytics.net^
		||hubspot.com/analytics^
		||tiktok.com/i18n/pixel^
		||analytics.tiktok.com^
		||ads.tiktok.com^
		||yandex.ru/metrika^
		||mc.yandex.ru^
		||adform.net^
		||smartadserver.com^
		||yieldlab.net^
		||ioam.de^
		||xiti.com^
		||chartbeat.com^
		||chartbeat.net^
		||branch.io^$third-party
		||onesignal.com^$third-party
		""";

	/// <summary>Bekannte Filterlisten, die heruntergeladen werden können.</summary>
	public static readonly IReadOnlyList<FilterListInfo> All =
	[
		new("ublock", "uBlock filters",
			"https://ublockorigin.github.io/uAssets/filters/filters.min.txt",
			"Grundliste von uBlock Origin: Werbung, Pop-ups, Anti-Adblock.", true, "GPL-3.0"),
		new("ublock-privacy", "uBlock filters – Privacy",
			"https://ublockorigin.github.io/uAssets/filters/privacy.min.txt",
			"Zusätzliche Tracker und Datensammler.", true, "GPL-3.0"),
		new("ublock-badware", "uBlock filters – Badware risks",
			"https://ublockorigin.github.io/uAssets/filters/badware.min.txt",
			"Warnt vor bzw. blockiert Betrugs- und Schadseiten.", true, "GPL-3.0"),
		new("ublock-unbreak", "uBlock filters – Unbreak",
			"https://ublockorigin.github.io/uAssets/filters/unbreak.min.txt",
			"Ausnahmen, damit Seiten trotz Blocker funktionieren.", true, "GPL-3.0"),
		new("easylist", "EasyList",
			"https://easylist.to/easylist/easylist.txt",
			"Die bekannteste Werbe-Filterliste.", true, "GPL-3.0 / CC BY-SA 3.0"),
		new("easyprivacy", "EasyPrivacy",
			"https://easylist.to/easylist/easyprivacy.txt",
			"Tracker, Analyse- und Statistikdienste.", true, "GPL-3.0 / CC BY-SA 3.0"),
		new("easylist-de", "EasyList Germany",
			"https://easylist.to/easylistgermany/easylistgermany.txt",
			"Werbung auf deutschsprachigen Seiten.", true, "GPL-3.0 / CC BY-SA 3.0"),
		new("pgl", "Peter Lowe’s Ad and tracking server list",
			"https://pgl.yoyo.org/adservers/serverlist.php?hostformat=hosts&showintro=1&mimetype=plaintext",
			"Kompakte Liste von Werbe- und Tracking-Servern.", true, "frei nutzbar"),
		new("cookies", "EasyList Cookie List",
			"https://secure.fanboy.co.nz/fanboy-cookiemonster.txt",
			"Blendet Cookie-Hinweise und -Banner aus (kann manche Seiten stören).", false,
			"GPL-3.0 / CC BY-SA 3.0"),
		new("annoyances", "Fanboy’s Annoyance List",
			"https://secure.fanboy.co.nz/fanboy-annoyance.txt",
			"Newsletter-Pop-ups, Chat-Fenster, „Social“-Leisten.", false, "GPL-3.0 / CC BY-SA 3.0"),
	];
}
