/*
 * Decides from a latest.json manifest whether a newer build than the running one is on offer.
 * Evaluate finds the program entry under the current name or else the legacy name. It requires a
 * version, a 64-character sha256 and an absolute https download URL, then compares against the
 * local "version+commit" string. Missing or ill-typed fields give null; JSON that fails to parse
 * throws from JsonDocument.Parse. Str, FindProgram, SplitInformational and ParseVersion fall back
 * to empty strings, zeros or null for input of the wrong shape.
 */
using System;
using System.Linq;
using System.Text.Json;

namespace BravaRio.Core.Updates;

public static class UpdateCheck
{
    public const string DefaultUrl = "https://updates.example/download/latest.json";
    public const string ProgramName = "BravaRio";
    public const string LegacyProgramName = "NeoWeb";

    public static UpdateOffer Evaluate(string latestJson, string localInformationalVersion)
    {
        using JsonDocument document = JsonDocument.Parse(latestJson);

        // The legacy name is looked up only when no entry exists under the current name.
        JsonElement? program = FindProgram(document.RootElement, ProgramName)
            ?? FindProgram(document.RootElement, LegacyProgramName);
        if (program is not JsonElement entry)
        {
            return null;
        }

        string version = Str(entry, "version");
        string commit = Str(entry, "commit");
        if (version.Length == 0
            || !entry.TryGetProperty("files", out JsonElement files)
            || !files.TryGetProperty("exe", out JsonElement exe))
        {
            return null;
        }

        // Only the length is checked here: 64 characters, the size of a hex-encoded SHA-256
        // digest.
        string sha256 = Str(exe, "sha256").ToLowerInvariant();
        // archive_url wins, and url is used only when archive_url is absent or not a string.
        string downloadUrl = Str(exe, "archive_url");
        if (downloadUrl.Length == 0)
        {
            downloadUrl = Str(exe, "url");
        }
        // Rejects relative URLs and any scheme other than https, so a plain http link yields no
        // offer.
        if (sha256.Length != 64
            || !Uri.TryCreate(downloadUrl, UriKind.Absolute, out Uri uri)
            || uri.Scheme != Uri.UriSchemeHttps)
        {
            return null;
        }

        // For "1.4.0+abc1234" this gives ("1.4.0", "abc1234"). Without a '+' the local commit is
        // empty, so an equal version can never count as newer.
        var (localVersion, localCommit) = SplitInformational(localInformationalVersion);
        int comparison = CompareVersions(version, localVersion);
        // With equal versions, a remote build counts as newer only when both commits are present
        // and neither is a prefix of the other. Local "abc1234" against remote "abc1234ef" is the
        // same build; against "f00d123" it is newer.
        bool isNewer = comparison > 0
            || (comparison == 0
                && localCommit.Length > 0
                && commit.Length > 0
                && !commit.StartsWith(localCommit, StringComparison.OrdinalIgnoreCase)
                && !localCommit.StartsWith(commit, StringComparison.OrdinalIgnoreCase));
        if (!isNewer)
        {
            return null;
        }

        // A missing or non-integer size becomes 0.
        long size = exe.TryGetProperty("size", out JsonElement sizeElement) && sizeElement.TryGetInt64(out long parsedSize)
            ? parsedSize
            : 0L;

        // A missing or unparsable built_at gives null instead of failing the offer.
        DateTimeOffset? builtAt = DateTimeOffset.TryParse(Str(entry, "built_at"), out DateTimeOffset parsedBuiltAt)
            ? parsedBuiltAt
            : null;

        string label = Str(entry, "version_label");
        if (label.Length == 0)
        {
            label = version;
        }

        if (comparison == 0 && commit.Length >= 7)
        {
            // Same version, different build: a build from the same source commit only differs in its icons.
            string sourceCommit = SourceCommit(commit);
            string shortCommit = commit.Substring(0, 7);
            // Remote "abc1234.2" against local "abc1234.1" shares the source commit "abc1234", so
            // the label reads "1.4.0 (abc1234, neue Icons)". Otherwise it shows only the short
            // commit.
            label = sourceCommit != null
                    && sourceCommit.Length >= 7
                    && string.Equals(sourceCommit, SourceCommit(localCommit), StringComparison.OrdinalIgnoreCase)
                ? version + " (" + shortCommit + ", neue Icons)"
                : version + " (" + shortCommit + ")";
        }

        return new UpdateOffer(version, commit, label, downloadUrl, sha256, size, builtAt);
    }

    /// <summary>
    /// Accepts "programs" either as an array of objects matched on "name" ignoring case, where the
    /// first match wins, or as an object keyed by program name, which TryGetProperty matches
    /// case-sensitively.
    /// </summary>
    private static JsonElement? FindProgram(JsonElement root, string programName)
    {
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("programs", out JsonElement programs))
        {
            return null;
        }

        if (programs.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement program in programs.EnumerateArray())
            {
                if (string.Equals(Str(program, "name"), programName, StringComparison.OrdinalIgnoreCase))
                {
                    return program;
                }
            }
        }
        else if (programs.ValueKind == JsonValueKind.Object && programs.TryGetProperty(programName, out JsonElement named))
        {
            return named;
        }

        return null;
    }

    /// <summary>
    /// Returns the part before the first dot, e.g. "abc1234.2" gives "abc1234". Without a dot the
    /// input comes back unchanged.
    /// </summary>
    public static string SourceCommit(string commit)
    {
        int dot = commit.IndexOf('.');
        if (dot >= 0)
        {
            return commit.Substring(0, dot);
        }
        return commit;
    }

    public static (string, string) SplitInformational(string informational)
    {
        // Null is treated as empty, and only the first '+' splits.
        string text = (informational ?? "").Trim();
        int plus = text.IndexOf('+');
        if (plus >= 0)
        {
            return (text.Substring(0, plus), text.Substring(plus + 1));
        }
        return (text, "");
    }

    /// <summary>
    /// Numeric parts are compared left to right with missing parts counted as 0, so "1.2" equals
    /// "1.2.0" and "1.10" ranks above "1.9".
    /// </summary>
    public static int CompareVersions(string a, string b)
    {
        var (numbersA, preReleaseA) = ParseVersion(a.Trim());
        var (numbersB, preReleaseB) = ParseVersion(b.Trim());

        for (int i = 0; i < Math.Max(numbersA.Length, numbersB.Length); i++)
        {
            int partA = i < numbersA.Length ? numbersA[i] : 0;
            int partB = i < numbersB.Length ? numbersB[i] : 0;
            if (partA != partB)
            {
                return partA.CompareTo(partB);
            }
        }

        // A release ranks above any pre-release of the same number.
        if (preReleaseA.Length == 0 && preReleaseB.Length > 0)
        {
            return 1;
        }
        if (preReleaseA.Length > 0 && preReleaseB.Length == 0)
        {
            return -1;
        }
        // Compares pre-release tags ordinally by character: "beta" ranks above "alpha", but
        // "rc.10" ranks below "rc.2".
        return string.CompareOrdinal(preReleaseA, preReleaseB);
    }

    /// <summary>
    /// Returns "" for a non-object element, a missing property or a non-string value, including a
    /// number.
    /// </summary>
    private static string Str(JsonElement e, string name)
    {
        if (e.ValueKind != JsonValueKind.Object
            || !e.TryGetProperty(name, out JsonElement value)
            || value.ValueKind != JsonValueKind.String)
        {
            return "";
        }
        return value.GetString() ?? "";
    }

    /// <summary>
    /// Splits at the first '-' only; non-numeric parts become 0, so "2.x" gives [2, 0] and an empty
    /// string gives [0].
    /// </summary>
    internal static (int[], string) ParseVersion(string v)
    {
        int dash = v.IndexOf('-');
        string preRelease = dash >= 0 ? v.Substring(dash + 1) : "";
        string core = dash < 0 ? v : v.Substring(0, dash);

        int[] numbers = core
            .Split('.', StringSplitOptions.None)
            .Select(x => int.TryParse(x, out int number) ? number : 0)
            .ToArray();

        return (numbers, preRelease);
    }
}
