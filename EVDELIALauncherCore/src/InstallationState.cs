namespace EVDELIA.Launcher.Core;

/// <summary>installed.json: the release in place, with the signed envelope it came from.</summary>
public sealed record InstallationState(long Sequence, string Version, string EnvelopeBase64);

/// <summary>active-transaction.json: the files an update changes, so it can be undone.</summary>
public sealed record Journal(List<JournalEntry> Files, string? OldStateBase64, string Status);

/// <summary>One changed file: a null OldHash means it was added, a null NewHash that it was removed.</summary>
public sealed record JournalEntry(string Path, string? OldHash, string? NewHash);
