using DalvaRio.Updater;

namespace DalvaRio.Tests;

public sealed class UpdaterTests
{
    [Fact]
    public void CopiesEveryFileAndCleansUp()
    {
        using var source = new TempDir();
        using var target = new TempDir();
        source.File("a.txt", "new a");
        source.File("sub/b.txt", "new b");
        target.File("a.txt", "old a");
        // A plain text file cannot be started, so the restart step throws after every file is in
        // place; the update still counts as a success.
        var launcher = target.File("launcher.txt", "not a program");

        var code = Program.Main(["--pid", "0", "--source", source.Path, "--target", target.Path, "--restart", launcher]);

        Assert.Equal(0, code);
        Assert.Equal("new a", File.ReadAllText(Path.Combine(target.Path, "a.txt")));
        Assert.Equal("new b", File.ReadAllText(Path.Combine(target.Path, "sub", "b.txt")));
        Assert.False(Directory.Exists(Path.Combine(target.Path, ".update-backup")));
        Assert.False(Directory.Exists(source.Path));
    }

    [Fact]
    public void MissingFolderTouchesNothing()
    {
        using var target = new TempDir();
        target.File("a.txt", "old a");

        var code = Program.Main(["--source", Path.Combine(target.Path, "missing"), "--target", target.Path]);

        Assert.Equal(1, code);
        Assert.Equal("old a", File.ReadAllText(Path.Combine(target.Path, "a.txt")));
        Assert.Single(Directory.GetFileSystemEntries(target.Path));
    }

    [Fact]
    public void FailedCopyRollsBackEarlierFiles()
    {
        using var source = new TempDir();
        using var target = new TempDir();
        source.File("a.txt", "new a");
        source.File("sub/b.txt", "new b");
        target.File("a.txt", "old a");
        // A folder where the file should go cannot be replaced by a file.
        Directory.CreateDirectory(Path.Combine(target.Path, "sub", "b.txt"));

        var code = Program.Main(["--source", source.Path, "--target", target.Path]);

        Assert.Equal(2, code);
        Assert.Equal("old a", File.ReadAllText(Path.Combine(target.Path, "a.txt")));
        Assert.True(Directory.Exists(source.Path));
    }
}
