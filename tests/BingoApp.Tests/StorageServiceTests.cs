/*
 * Tests StorageService on a new, empty temporary profile for each test, covering lot sets and
 * their backups, design presets, the saved game session and the game history. FreshStorage
 * switches the profile folder before it creates the service, so nothing from earlier tests or the
 * real profile can leak in.
 */
using BingoApp.Models;
using BingoApp.Services;
using Xunit;

namespace BingoApp.Tests;

public class StorageServiceTests
{
    private static StorageService FreshStorage()
    {
        TestSetup.UseFreshProfile();
        return new StorageService();
    }

    [Fact]
    public void LotSets_SaveLoadNewestFirst_FindByLotCode_Delete()
    {
        var storage = FreshStorage();
        var gen = new TicketGenerator(2);
        var older = gen.GenerateSet("Older", 2, LotCodeMode.SerialCodesOnTicket);
        // The older set is backdated by a day, so CreatedUtc decides the newest-first order.
        older.CreatedUtc = DateTime.UtcNow.AddDays(-1);
        var newer = gen.GenerateSet("Newer", 2, LotCodeMode.WithLotCode);
        storage.SaveLotSet(older);
        storage.SaveLotSet(newer);

        var all = storage.LoadAllLotSets();
        Assert.Equal(new[] { "Newer", "Older" }, all.Select(s => s.Name));
        // Sets come back newest first, and the grids survive the save and load unchanged.
        Assert.Equal(older.Tickets[1].Grid, all[1].Tickets[1].Grid);

        // The lot code lookup ignores case and returns both the set and the matching ticket.
        var found = storage.FindByLotCode(older.Tickets[1].LotCode!.ToLowerInvariant());
        Assert.Equal(older.Id, found?.set.Id);
        Assert.Equal(older.Tickets[1].TicketNumber, found?.ticket.TicketNumber);
        Assert.Null(storage.FindByLotCode("NOPE"));

        storage.DeleteLotSet(older.Id);
        Assert.Null(storage.LoadLotSetById(older.Id));
        Assert.Equal(newer.Id, storage.LoadLotSetById(newer.Id)?.Id);
    }

    [Fact]
    public void SavingASetAgain_KeepsTheFiveNewestBackups()
    {
        var storage = FreshStorage();
        var set = new TicketGenerator(2).GenerateSet("Set", 1, LotCodeMode.WithLotCode);
        // The backup folder already exists after construction, since the test writes into it
        // directly.
        var backupDir = Path.Combine(storage.RootDir, "lots_backup");
        // Plants six old backups whose names sort by their timestamps, 000001 to 000006.
        for (int i = 1; i <= 6; i++)
            File.WriteAllText(Path.Combine(backupDir, $"{set.Id}_20200101_00000{i}.json"), "{}");

        // After two saves of the same set, five backup files are left; 000002 is gone, and the
        // last name in sorted order carries today's local date, so a new backup was written.
        storage.SaveLotSet(set);
        storage.SaveLotSet(set);

        var backups = Directory.GetFiles(backupDir).Select(Path.GetFileName).OrderBy(f => f).ToList();
        Assert.Equal(5, backups.Count);
        Assert.DoesNotContain($"{set.Id}_20200101_000002.json", backups);
        Assert.StartsWith($"{set.Id}_{DateTime.Now:yyyyMMdd}", backups[^1]);
    }

    [Fact]
    public void Presets_StandardAndBuiltInsFirst_ASavedBuiltInNameReplacesIt()
    {
        var storage = FreshStorage();
        // A fresh profile lists Standard first, then the built-in designs sorted by name.
        var names = storage.LoadAllPresets().Select(p => p.Name).ToList();
        Assert.Equal("Standard", names[0]);
        Assert.Equal(BuiltInDesigns.All.Select(p => p.Name).OrderBy(n => n), names.Skip(1));

        storage.SavePreset(new DesignPreset { Name = "Mine", Title = "Mein Bingo" });
        var builtInName = BuiltInDesigns.All[0].Name;
        // Saving under a built-in's name replaces that entry rather than adding a second one,
        // while a new name goes to the end of the list.
        storage.SavePreset(new DesignPreset { Name = builtInName, Title = "Overridden" });
        var list = storage.LoadAllPresets();
        Assert.Equal("Mine", list[^1].Name);
        Assert.Equal("Overridden", Assert.Single(list, p => p.Name == builtInName).Title);

        // Deleting the saved copy brings back the built-in version under that name.
        storage.DeletePreset(builtInName);
        Assert.NotEqual("Overridden", storage.LoadPreset(builtInName)!.Title);
    }

    [Fact]
    public void Session_SavedLoadedAndCleared()
    {
        var storage = FreshStorage();
        Assert.False(storage.HasRecoverableSession());
        // HasRecoverableSession is false on an empty profile and true once a session is saved.
        storage.SaveSession(new GameSession { DrawnOrder = { 5, 17 }, CurrentNumber = 17, Round = 2, LotSetId = "abc" });

        Assert.True(storage.HasRecoverableSession());
        var s = storage.LoadSession()!;
        Assert.Equal(new[] { 5, 17 }, s.DrawnOrder);
        Assert.Equal(2, s.Round);
        Assert.Equal("abc", s.LotSetId);

        storage.ClearSession();
        // After ClearSession, loading gives null.
        Assert.Null(storage.LoadSession());
    }

    [Fact]
    public void History_NewestFirst_CappedAtAThousand()
    {
        var storage = FreshStorage();
        // Saves a full history of 1000 records numbered 0 to 999. Adding one more puts it first
        // and drops the last entry, so the list ends at 998.
        storage.SaveHistory(Enumerable.Range(0, 1000).Select(i => new GameRecord { NumbersDrawn = i }).ToList());
        storage.AddHistoryRecord(new GameRecord { NumbersDrawn = 5000 });

        var list = storage.LoadHistory();
        Assert.Equal(1000, list.Count);
        Assert.Equal(5000, list[0].NumbersDrawn);
        Assert.Equal(998, list[^1].NumbersDrawn);

        storage.ClearHistory();
        Assert.Empty(storage.LoadHistory());
    }
}
