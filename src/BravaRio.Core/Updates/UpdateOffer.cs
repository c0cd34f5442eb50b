/*
 * Immutable update offer built by UpdateCheck.Evaluate, with the expected SHA-256 and a Size of 0
 * when the manifest gives none.
 */
using System;

namespace BravaRio.Core.Updates;

public sealed record UpdateOffer(
    string Version,
    string Commit,
    string Label,
    string DownloadUrl,
    string Sha256,
    long Size,
    DateTimeOffset? BuiltAt);
