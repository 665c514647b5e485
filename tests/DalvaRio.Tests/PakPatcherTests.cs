using DalvaRio.Launcher.Core.Update;

namespace DalvaRio.Tests;

public sealed class PakPatcherTests : IDisposable
{
    private readonly TempDir _dir = new();
    private readonly string _pak;
    private readonly string _journal;

    public PakPatcherTests()
    {
        _pak = _dir.File("game_pak");
        _journal = Path.Combine(_dir.Path, "journal");
        TestData.MakePak(_pak, ("game/small.xml", "original small entry"), ("game/big.xml", "b"));
    }

    public void Dispose() => _dir.Dispose();

    private PakPatcher.Item Item(string entry, string text, string? sha = null)
        => new(entry, _dir.File(Guid.NewGuid().ToString("N"), text), sha ?? TestData.Sha(text));

    [Fact]
    public void ApplyReplacesInPlaceMovesAndAddsEntries()
    {
        var grown = new string('x', 2000); // larger than the 512-byte slot: written past the old table
        PakPatcher.Apply(_pak, [Item("game/small.xml", "patched"), Item("game/big.xml", grown), Item("game/new.xml", "added")], _journal);

        var hashes = PakPatcher.ReadEntryHashes(_pak, ["game/small.xml", "game/big.xml", "game/new.xml", "game/none.xml"]);
        Assert.Equal(TestData.Sha("patched"), hashes["game/small.xml"]);
        Assert.Equal(TestData.Sha(grown), hashes["game/big.xml"]);
        Assert.Equal(TestData.Sha("added"), hashes["game/new.xml"]);
        Assert.Null(hashes["game/none.xml"]);
        Assert.False(Directory.Exists(_journal));
    }

    [Fact]
    public void WrongHashRollsTheArchiveBack()
    {
        var before = File.ReadAllBytes(_pak);

        Assert.Throws<InvalidDataException>(() =>
            PakPatcher.Apply(_pak, [Item("game/small.xml", "patched"), Item("game/big.xml", new string('y', 3000), TestData.Sha("other"))], _journal));

        Assert.Equal(before, File.ReadAllBytes(_pak));
        Assert.False(File.Exists(Path.Combine(_journal, PakPatcher.JournalFileName)));
    }

    [Fact]
    public void KeptJournalRecoversOrIsDiscarded()
    {
        var before = File.ReadAllBytes(_pak);
        PakPatcher.Apply(_pak, [Item("game/big.xml", new string('z', 1500))], _journal, deleteJournalOnSuccess: false);
        Assert.NotEqual(before, File.ReadAllBytes(_pak));

        PakPatcher.RecoverIfNeeded(_journal);
        Assert.Equal(before, File.ReadAllBytes(_pak));

        PakPatcher.Apply(_pak, [Item("game/small.xml", "kept")], _journal, deleteJournalOnSuccess: false);
        PakPatcher.DiscardJournal(_journal);
        PakPatcher.RecoverIfNeeded(_journal);
        Assert.Equal(TestData.Sha("kept"), PakPatcher.ReadEntryHashes(_pak, ["game/small.xml"])["game/small.xml"]);
    }
}
