using System.Text.Json.Serialization;

namespace EVDELIA.Launcher.Core;

/// <summary>
/// The release manifest. Deliberately minimal: product, version, and a list of files with
/// sha256 + size + the ordered, content-addressed chunks that produce them. Everything the
/// launcher needs, nothing it doesn’t. Loose files, chunk store, no pack files.
/// </summary>
/// <param name="Channel">Release channel this manifest belongs to (stable, beta, ...). Defence in depth:
/// the install path is already per-channel, but the channel is also inside the signed bytes.</param>
/// <param name="Sequence">
/// Monotonic release sequence, unix seconds, signed. The launcher only installs a release
/// strictly newer than the one it has, so an edge serving an old (validly signed) manifest
/// cannot roll clients back.
/// </param>
/// <param name="Expires">
/// No client may install this release after this instant (signed, so it cannot be removed
/// by an edge). Lets the publisher put a hard ceiling on a release that turns out to be
/// broken, before a human notices.
/// </param>
/// <param name="Available">
/// The admin switch. false = the game is deliberately offline for maintenance: clients
/// verify the artefact is genuine and fresh, show Message, and start nothing.
/// </param>
/// <param name="Message">Displayed verbatim when unavailable, e.g. "Game is offline for maintenance".</param>
public sealed record ReleaseManifest(
    int Schema,
    string Product,
    string Channel,
    long Sequence,
    string Version,
    DateTimeOffset Published,
    DateTimeOffset Expires,
    bool Available,
    string? Message,
    List<ReleaseFile> Files);

/// <summary>One file in the release. Order of chunks is the reconstruction order.</summary>
public sealed record ReleaseFile(string Path, string Sha256, long Size, List<Chunk> Chunks);

/// <summary>A content-addressed chunk: the sha of its bytes + its size. Path is derived.</summary>
public sealed record Chunk(string Sha256, long Size);

/// <summary>
/// The manifest plus its detached Ed25519 signature, stored verbatim and independently
/// checkable. The launcher does not trust the mirror that served it; it trusts the signature.
/// </summary>
public sealed record SignedEnvelope(string Payload, string Signature);

/// <summary>A progress update surfaced to the UI.</summary>
public sealed record WorkProgress(string Phase, string Detail, long Done, long Total)
{
    /// <summary>
    /// Done and Total come from the reporter and are not checked here, so the result is clamped to
    /// 0..100 rather than trusted. A Total of zero or below means no known size yet and reads as 0
    /// instead of dividing by zero. Done is widened to double before the division, so 3 of 8 gives
    /// 37.5 rather than the 0 that long division would give. A Done above Total, as when a file
    /// grows mid-download, shows as 100, and a negative Done shows as 0, so a progress bar never
    /// runs backwards past empty or over full.
    /// </summary>
    public double Percent => Total > 0 ? Math.Clamp(100.0 * Done / Total, 0, 100) : 0;
}

/// <summary>What an install cycle did.</summary>
public sealed record InstallResult(int ChangedFiles, long DownloadedBytes, string Version);
