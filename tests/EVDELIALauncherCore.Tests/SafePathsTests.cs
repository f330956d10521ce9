
namespace EVDELIA.Launcher.Core.Tests;

public class SafePathsTests
{
    [Fact]
    public void ReleasePathsThatLeaveTheFolderAreRefused()
    {
        string root = Directory.CreateTempSubdirectory().FullName;
        Assert.Equal(Path.Combine(root, "Engine", "game.pak"), SafePaths.Under(root, "Engine/game.pak", true));
        // Covers parent steps, an absolute Unix path, a drive path, backslash separators and an
        // empty segment.
        foreach (string path in new[] { "../outside", "Engine/../../outside", "/etc/passwd", "C:/Windows", "Engine\\..\\..\\outside", "Engine//game.pak" })
            Assert.Throws<InvalidDataException>(() => SafePaths.Under(root, path, true));
        // A single name may not hold a folder.
        Assert.Throws<InvalidDataException>(() => SafePaths.Under(root, "Engine/game.pak"));
    }

    [Fact]
    public void LinksAreRefused()
    {
        string root = Directory.CreateTempSubdirectory().FullName;
        string link = Path.Combine(root, "staging");
        Directory.CreateSymbolicLink(link, Path.GetTempPath());
        Assert.Throws<IOException>(() => SafePaths.NoLinks(link));
        // A path that does not exist passes without an exception.
        SafePaths.NoLinks(Path.Combine(root, "missing"));
    }
}
