/*
 * Tests preferences, the accessibility startup helpers and the saved-games store against the real
 * data folder. The constructor refuses to run unless AppData.DirectoryPath lies under a non-empty
 * XDG_DATA_HOME, so every file written here goes into that folder. Objects are compared by their
 * JSON form, which checks every serialized property in one assertion. Storage tests save through
 * Saved, which finds the new id by comparing List before and after. They then recover, delete or
 * migrate. The migration test writes an old-layout SQLite table directly and checks the Storage
 * backup and the titles it lists.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using PacienciaAcessivel;
using Xunit;

public class PreferencesTests
{
    static string Dir => AppData.DirectoryPath;
    static string Json(object o) => JsonSerializer.Serialize(o);

    // Refuses to run anywhere but under the temporary XDG_DATA_HOME the test run sets.
    public PreferencesTests()
    {
        var xdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Assert.False(string.IsNullOrEmpty(xdg), "XDG_DATA_HOME must point at a temporary folder");
        // The separator is added to the prefix so that a sibling folder whose name merely starts
        // the same way does not pass.
        Assert.StartsWith(Path.GetFullPath(xdg!) + Path.DirectorySeparatorChar, Dir);
    }

    [Fact]
    public void SaveAndLoadKeepEveryField()
    {
        // Every field is set away from its default so that a field left out of saving or loading
        // shows up in the JSON comparison.
        var saved = new Preferences { PlayerName = "Ana", DefaultLevel = Level.Hard, AskLevel = false, LastVariant = Variant.Pyramid, Speak = false, Sounds = false, GuidedHelp = true, CheckUpdates = true, VoiceId = "voz-2", VoiceRate = -4, VoiceVolume = 55 };
        saved.Save();
        Assert.Equal(Json(saved), Json(Preferences.Load()));
    }

    [Fact]
    public void NormalizeBringsEveryFieldIntoRange()
    {
        // Worked values: the 102-character name is trimmed to 100 a's and then cut to 80. Rate 11
        // is clamped to 10 and volume -1 to 0. The out-of-range enum values fall back to Aprendiz
        // and Klondike.
        var p = new Preferences { PlayerName = "  " + new string('a', 100), VoiceRate = 11, VoiceVolume = -1, DefaultLevel = (Level)9, LastVariant = (Variant)42 };
        p.Normalize();
        Assert.Equal((new string('a', 80), 10, 0, Level.Aprendiz, Variant.Klondike), (p.PlayerName, p.VoiceRate, p.VoiceVolume, p.DefaultLevel, p.LastVariant));
        // A blank name becomes "Jogador", and rate and volume are clamped at the other ends of
        // their ranges, -10 and 100.
        p = new Preferences { PlayerName = "   ", VoiceRate = -11, VoiceVolume = 101 };
        p.Normalize();
        Assert.Equal(("Jogador", -10, 100), (p.PlayerName, p.VoiceRate, p.VoiceVolume));
    }

    [Fact]
    public void UnreadableFileLoadsTheDefaults()
    {
        Directory.CreateDirectory(Dir);
        // Malformed JSON must not throw; Load returns a freshly constructed Preferences instead.
        File.WriteAllText(Path.Combine(Dir, "preferencias.json"), "{ não é json");
        Assert.Equal(Json(new Preferences()), Json(Preferences.Load()));
    }

    [Fact]
    public void SpeechStartsOffWhenAReaderRuns()
    {
        // The test machine runs no screen reader. With the first argument true, the second
        // decides: speech starts off when it is true and on when it is false.
        Assert.False(AccessibilitySession.ScreenReaderActive());
        Assert.False(AccessibilitySession.InitialSpeech(true, true));
        Assert.True(AccessibilitySession.InitialSpeech(true, false));
    }

    [Fact]
    public void F2AndF4KeyDownsToggleAndAreConsumed()
    {
        var calls = "";
        var filter = new AccessibilityShortcuts(() => calls += "fala ", () => calls += "ajuda ");
        // Builds a message whose WParam carries the key code. 0x100 and 0x101 are the Win32
        // WM_KEYDOWN and WM_KEYUP codes, and the return value tells whether the filter consumed
        // the message.
        bool Send(int msg, Keys key) { var m = Message.Create(IntPtr.Zero, msg, (IntPtr)key, IntPtr.Zero); return filter.PreFilterMessage(ref m); }
        Assert.True(Send(0x100, Keys.F2));
        Assert.True(Send(0x100, Keys.F4));
        // F3 passes through, and a key-up of F2 is neither consumed nor calls anything. The order
        // of the recorded calls shows F2 drives the first callback and F4 the second.
        Assert.False(Send(0x100, Keys.F3));
        Assert.False(Send(0x101, Keys.F2));
        Assert.Equal("fala ajuda ", calls);
    }

    [Theory]
    [InlineData(Variant.Klondike)]
    [InlineData(Variant.Spider)]
    [InlineData(Variant.Pyramid)]
    public void SavedGameListsAndRecoversEqual(Variant variant)
    {
        var storage = new Storage(); var game = new Game();
        game.New(variant, Level.Intermediario, 7);
        var id = Saved(storage, game.State);
        Assert.Contains(VariantRules.Name(variant), storage.List().Single(g => g.Id == id).Title);
        // RecoverAndDelete must hand back a snapshot equal to the one saved and remove the row, so
        // the id no longer appears in List.
        Assert.Equal(Json(game.State), Json(storage.RecoverAndDelete(id)!));
        Assert.DoesNotContain(storage.List(), g => g.Id == id);
    }

    [Fact]
    public void DeletedGameLeavesTheList()
    {
        var storage = new Storage(); var game = new Game();
        game.New(Variant.Klondike, Level.Basico, 3);
        var id = Saved(storage, game.State);
        storage.Delete(id);
        Assert.DoesNotContain(storage.List(), g => g.Id == id);
        // Recovering an id that is no longer stored gives null rather than throwing.
        Assert.Null(storage.RecoverAndDelete(id));
    }

    [Fact]
    public void OldDatabaseIsCopiedOnceAndMigrated()
    {
        string db = Path.Combine(Dir, "partidas.db"), copy = Path.Combine(Dir, "partidas-antes-2.0.db");
        Directory.CreateDirectory(Dir);
        // ClearAllPools releases the connections Microsoft.Data.Sqlite keeps pooled, so the
        // database files can be deleted while the process runs.
        SqliteConnection.ClearAllPools(); File.Delete(copy);
        // Runs twice with a fresh old database each time. The backup still holding "Ana" after the
        // "Bia" pass shows an existing copy is never overwritten.
        foreach (var name in new[] { "Ana", "Bia" })
        {
            SqliteConnection.ClearAllPools(); File.Delete(db);
            // In the interpolated string, '{{}}' becomes '{}', an empty JSON object as the stored
            // state.
            Sql(db, $"CREATE TABLE partidas (id INTEGER PRIMARY KEY AUTOINCREMENT, criado TEXT NOT NULL, nome TEXT NOT NULL, nivel TEXT NOT NULL, jogadas INTEGER NOT NULL, estado TEXT NOT NULL); INSERT INTO partidas (criado,nome,nivel,jogadas,estado) VALUES ('2020-01-02 10:00:00','{name}','Basico',3,'{{}}')");
            // An old row with no variant column is listed as Klondike, with the fields joined by "
            // — " and the move count followed by "movimentos".
            Assert.Equal($"2020-01-02 10:00:00 — Klondike — {name} — Basico — 3 movimentos", new Storage().List().Single().Title);
            Assert.Equal("Ana", Sql(copy, "SELECT nome FROM partidas"));
        }
    }

    static long Saved(Storage storage, Snapshot state)
    {
        var before = storage.List().Select(g => g.Id).ToList();
        storage.Save(state, " Ana ");
        // Except followed by Single requires Save to add exactly one new id; an existing id being
        // reused would fail here.
        return storage.List().Select(g => g.Id).Except(before).Single();
    }

    static object? Sql(string file, string text)
    {
        using var db = new SqliteConnection("Data Source=" + file); db.Open();
        // ExecuteScalar returns the first column of the first row, so the same helper serves both
        // the CREATE/INSERT script (whose result is ignored) and the single-value query.
        using var command = db.CreateCommand(); command.CommandText = text; return command.ExecuteScalar();
    }
}
