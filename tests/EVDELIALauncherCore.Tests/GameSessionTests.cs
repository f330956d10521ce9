using System.Diagnostics;

namespace EVDELIA.Launcher.Core.Tests;

/// <summary>Play as MainWindow joins it, with a shell script standing in for the game.</summary>
public class GameSessionTests
{
    readonly string root = Directory.CreateTempSubdirectory().FullName;

    Process Play(string script, bool remoteSession = false)
    {
        string game = Path.Combine(root, "EvdeLia_SM/Binaries/Win64/EvdeLia_SM-Win64-Shipping.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(game)!);
        // The script takes the place of the Windows executable; it runs through its shebang once
        // the mode bits below make it executable.
        File.WriteAllText(game, "#!/bin/sh\n" + script + "\n");
        File.SetUnixFileMode(game, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // The nickname is padded with spaces; the expected arguments show that they are trimmed.
        return Process.Start(GameSession.Prepare(root, " Player ", remoteSession))!;
    }

    [Fact]
    public async Task PlayStartsTheGameAndWaitsForTheRuntime()
    {
        using var process = Play("mkdir -p .evdelia-launcher && echo \"$@\" > .evdelia-launcher/coop-runtime.started", true);
        Assert.True(GameSession.Exists(root));
        await GameSession.WaitForRuntime(process, root, default);
        // With remoteSession true, the arguments end in -windowed.
        Assert.Equal("-nickname=Player -windowed\n", File.ReadAllText(Path.Combine(root, ".evdelia-launcher/coop-runtime.started")));
    }

    [Fact]
    public async Task AGameThatClosesFirstOrAnEmptyNicknameIsRefused()
    {
        // A confirmation left by an earlier run does not count.
        Directory.CreateDirectory(Path.Combine(root, ".evdelia-launcher"));
        // An empty confirmation is written first, so only one written by this run may satisfy
        // WaitForRuntime.
        File.WriteAllText(Path.Combine(root, ".evdelia-launcher/coop-runtime.started"), "");
        using var process = Play("exit 1");
        await Assert.ThrowsAsync<IOException>(() => GameSession.WaitForRuntime(process, root, default));
        Assert.Throws<ArgumentException>(() => GameSession.Prepare(root, "  ", false));
    }
}
