using EVDELIA.Launcher.Stubs;
using Microsoft.AspNetCore.Builder;
using Org.BouncyCastle.Crypto.Parameters;

namespace EVDELIA.Launcher.Core.Tests;

/// <summary>
/// Check, Install, Update, Pause/Resume, Repair, Restore and recovery through GameInstaller and a
/// DownloadSource on the stand-in release host, signed with the development key pair.
/// </summary>
public class DownloadJobTests : IAsyncLifetime
{
    static readonly string PublicKey = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "release-public.pem"));
    static readonly Ed25519PrivateKeyParameters PrivateKey = ReleaseHost.ReadKey(Path.Combine(AppContext.BaseDirectory, "release-private.pem"));
    /// <summary>
    /// Fixed once so every Serve call stamps its release relative to the same instant, and a larger
    /// minutesLater always gives a later release.
    /// </summary>
    static readonly DateTimeOffset Now = DateTimeOffset.UtcNow;
    const int MiB = 1024 * 1024;
    readonly string folder = Directory.CreateTempSubdirectory().FullName;
    readonly string game = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// The cache sits one level below its own temp folder, and that parent folder is what
    /// DisposeAsync deletes.
    /// </summary>
    readonly string cache = Path.Combine(Directory.CreateTempSubdirectory().FullName, "Cache");
    readonly List<WebApplication> hosts = [];

    sealed class Reports(Action<WorkProgress> report) : IProgress<WorkProgress>
    {
        public void Report(WorkProgress value) => report(value);
    }

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        foreach (var host in hosts) await host.DisposeAsync();
        foreach (string path in new[] { folder, game, Path.GetDirectoryName(cache)! }) Directory.Delete(path, true);
    }

    /// <summary>
    /// The same size and seed always give the same bytes, so a test can rebuild the expected
    /// content with a fresh call.
    /// </summary>
    static byte[] Data(int size, int seed)
    {
        var bytes = new byte[size];
        new Random(seed).NextBytes(bytes);
        return bytes;
    }

    void Publish(string path, byte[] bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, path))!);
        File.WriteAllBytes(Path.Combine(folder, path), bytes);
    }

    byte[] Installed(string path) => File.ReadAllBytes(Path.Combine(game, path));

    /// <summary>Serves the release folder as it is now, joined as MainWindow joins the installer.</summary>
    async Task<(GameInstaller Installer, byte[] Feed)> Serve(string version, int minutesLater = 0)
    {
        // Signs and chunks the folder as it stands at this call, so later Publish calls affect
        // only later Serve calls.
        var (envelope, chunks) = ReleaseHost.Publish(folder, PrivateKey, version, null, Now.AddMinutes(minutesLater));
        var host = ReleaseHost.Serve(envelope, chunks, 0);
        hosts.Add(host);
        await host.StartAsync();
        var origin = new Uri(host.Urls.First());
        var source = new DownloadSource(origin, origin.IsLoopback);
        // The feed is fetched once here, so a test can replay this exact feed after a newer
        // release is installed.
        return (new GameInstaller(source, PublicKey, "alpha", cache, null), await source.Feed("alpha", default));
    }

    /// <summary>Installs 1.0.0, then serves 2.0.0, which changes game.pak and adds added.pak.</summary>
    async Task<(GameInstaller Updater, byte[] Update)> InstallThenServeUpdate()
    {
        Publish("game.pak", Data(500, 1));
        var (installer, feed) = await Serve("1.0.0");
        await installer.Install(game, feed);
        Publish("game.pak", Data(500, 2));
        Publish("added.pak", Data(500, 3));
        // Published one minute after 1.0.0, so it counts as the later release.
        return await Serve("2.0.0", 1);
    }

    [Fact]
    public async Task CheckVerifiesTheServedFeed()
    {
        Publish("Engine/game.pak", Data(100, 1));
        var (_, feed) = await Serve("1.0.0");
        var release = ReleaseFormat.Verify(feed, PublicKey, "alpha", false);
        Assert.Equal(("1.0.0", true, "Engine/game.pak"), (release.Version, release.Available, release.Files.Single().Path));
    }

    [Fact]
    public async Task InstallWritesEveryFileAndFetchesASharedChunkOnce()
    {
        byte[] shared = Data(MiB, 1), tail = Data(MiB / 2, 2);
        Publish("Engine/game.pak", [.. shared, .. tail]);
        Publish("Engine/copy.pak", shared);
        var (installer, feed) = await Serve("1.0.0");
        var result = await installer.Install(game, feed);
        // The files hold 2.5 MiB in all, but the shared 1 MiB is fetched once: 1 MiB + 0.5 MiB =
        // 1.5 MiB downloaded.
        Assert.Equal(MiB + MiB / 2, result.DownloadedBytes);
        Assert.Equal([.. shared, .. tail], Installed("Engine/game.pak"));
        Assert.Equal(shared, Installed("Engine/copy.pak"));
        Assert.Equal("1.0.0", installer.Installed(game)?.Version);
    }

    [Fact]
    public async Task UpdateReplacesAndRemovesFilesAndAnOlderReleaseIsRefused()
    {
        Publish("game.pak", Data(500, 1));
        Publish("old.pak", Data(500, 2));
        var (installer, older) = await Serve("1.0.0");
        await installer.Install(game, older);
        Publish("game.pak", Data(700, 3));
        File.Delete(Path.Combine(folder, "old.pak"));
        var (updater, newer) = await Serve("2.0.0", 1);
        // Only game.pak counts as changed; the removal of old.pak is checked separately below.
        Assert.Equal(1, (await updater.Install(game, newer)).ChangedFiles);
        Assert.Equal(Data(700, 3), Installed("game.pak"));
        Assert.False(File.Exists(Path.Combine(game, "old.pak")));
        // Replaying the older feed must throw and leave the 2.0.0 files and version in place.
        await Assert.ThrowsAsync<InvalidDataException>(() => installer.Install(game, older));
        Assert.Equal("2.0.0", installer.Installed(game)?.Version);
        Assert.Equal(Data(700, 3), Installed("game.pak"));
    }

    [Fact]
    public async Task CancelLeavesAPartFileAndInstallResumesIt()
    {
        Publish("game.pak", Data(MiB + MiB / 2, 1));
        var (installer, feed) = await Serve("1.0.0");
        using var cancel = new CancellationTokenSource();
        // Cancels at the first Downloading report, so a partial chunk is left in the cache.
        var pause = new Reports(p => { if (p.Phase == "Downloading") cancel.Cancel(); });
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => installer.Install(game, feed, pause, cancel.Token));
        Assert.Single(Directory.GetFiles(cache, "*.part"));
        var result = await installer.Install(game, feed);
        // The resumed install reuses the part file, so it downloads at least one byte but less
        // than the full 1.5 MiB.
        Assert.InRange(result.DownloadedBytes, 1, MiB + MiB / 2 - 1);
        Assert.Equal(Data(MiB + MiB / 2, 1), Installed("game.pak"));
    }

    [Fact]
    public async Task RepairReplacesADamagedFileAndLeavesAnIntactFolder()
    {
        Publish("game.pak", Data(500, 1));
        Publish("other.pak", Data(500, 2));
        var (installer, feed) = await Serve("1.0.0");
        await installer.Install(game, feed);
        // Reinstalling the same feed over an intact folder changes nothing.
        Assert.Equal(0, (await installer.Install(game, feed)).ChangedFiles);
        File.WriteAllText(Path.Combine(game, "game.pak"), "damaged");
        Assert.Equal(1, (await installer.Install(game, feed)).ChangedFiles);
        Assert.Equal(Data(500, 1), Installed("game.pak"));
    }

    [Fact]
    public async Task RollbackRestoresThePreviousFilesAndVersion()
    {
        var (installer, newer) = await InstallThenServeUpdate();
        await installer.Install(game, newer);
        Assert.True(installer.CanRollback(game));
        await installer.Rollback(game);
        Assert.Equal("1.0.0", installer.Installed(game)?.Version);
        Assert.Equal(Data(500, 1), Installed("game.pak"));
        Assert.False(File.Exists(Path.Combine(game, "added.pak")));
        Assert.False(installer.CanRollback(game));
    }

    [Fact]
    public async Task RecoverUndoesAnInterruptedApply()
    {
        var (installer, newer) = await InstallThenServeUpdate();
        // The game counts as started once the first file is applied, so the failed apply is left
        // for Recover as a crash would leave it.
        bool interrupted = false;
        // Points at the newest host and shares the cache with the other installer; the fault fires
        // on the commit with index 1.
        var crashing = new GameInstaller(new DownloadSource(new Uri(hosts[^1].Urls.First()), true), PublicKey, "alpha", cache,
            _ => interrupted) { CommitFaultForTests = index => interrupted = index == 1 };
        await Assert.ThrowsAsync<IOException>(() => crashing.Install(game, newer));
        // Recover runs on the first installer, so it works only from what the failed apply left on
        // disk and in the cache.
        await installer.Recover(game);
        Assert.Equal("1.0.0", installer.Installed(game)?.Version);
        Assert.Equal(Data(500, 1), Installed("game.pak"));
        Assert.False(File.Exists(Path.Combine(game, "added.pak")));
    }
}
