/*
 * Per-site shield settings as an immutable record. The Effective properties fold in the Enabled
 * master switch, and JsonIgnore keeps these derived values out of the stored JSON.
 */
using System.Text.Json.Serialization;

namespace BravaRio.Core.Shields;

public sealed record SiteShields
{
    /// <summary>
    /// Built from the property initializers, so it is the value that ShieldsStore compares against
    /// when it decides whether an override is needed.
    /// </summary>
    public static readonly SiteShields Default = new();

    public bool Enabled { get; init; } = true;
    public TrackerMode Trackers { get; init; } = TrackerMode.Standard;
    public bool HttpsUpgrade { get; init; } = true;
    public bool BlockScripts { get; init; }
    public bool Fingerprinting { get; init; } = true;
    /// <summary>
    /// Defaults to BlockThirdParty, the zero member.
    /// </summary>
    public CookieMode Cookies { get; init; }
    public bool CleanUrls { get; init; } = true;

    [JsonIgnore]
    public TrackerMode EffectiveTrackers => Enabled ? Trackers : TrackerMode.Off;
    [JsonIgnore]
    public bool EffectiveHttpsUpgrade => Enabled && HttpsUpgrade;
    [JsonIgnore]
    public bool EffectiveBlockScripts => Enabled && BlockScripts;
    [JsonIgnore]
    public bool EffectiveFingerprinting => Enabled && Fingerprinting;
    /// <summary>
    /// A disabled site allows all cookies rather than falling back to the stored mode.
    /// </summary>
    [JsonIgnore]
    public CookieMode EffectiveCookies => Enabled ? Cookies : CookieMode.AllowAll;
    [JsonIgnore]
    public bool EffectiveCleanUrls => Enabled && CleanUrls;
}
