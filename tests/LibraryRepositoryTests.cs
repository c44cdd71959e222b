/*
 * Tests LibraryRepository against a real database file in a fresh temporary folder: personal state
 * and settings survive reopening, and backup and restore move photos and settings in and out.
 * Backup embeds photos as base64 and drops locker-named settings. Restore writes photos into a
 * photos folder beside the database, and bad backups fail before anything is written.
 */
using Evtedor.Core;
using Evtedor.Storage;
using Xunit;

namespace Evtedor.Tests;

public class LibraryRepositoryTests
{
    /// <summary>
    /// A new GUID folder per test keeps tests apart; later assertions inspect that folder's
    /// subdirectories.
    /// </summary>
    static string NewLibraryPath() => Path.Combine(Path.GetTempPath(), "evtedor-" + Guid.NewGuid().ToString("N"), "library.db");

    [Fact]
    public async Task PersonalStateIsReadBackAfterReopen()
    {
        var path = NewLibraryPath();
        var saved = new PersonalState
        {
            Favorite = true,
            Notes = "bitter",
            Groups = ["classics"],
            Edited = new Drink("negroni", "My Negroni", "n.png", "n-thumb.png"),
        };
        // The first repository is disposed before reopening, so the read-back comes from the file.
        using (var library = new LibraryRepository(path))
            await library.SavePersonalAsync("negroni", saved);

        using var reopened = new LibraryRepository(path);
        Assert.Equivalent(saved, await reopened.GetPersonalAsync("negroni"), strict: true);
        // An unknown drink yields a default PersonalState rather than null.
        Assert.Equivalent(new PersonalState(), await reopened.GetPersonalAsync("margarita"), strict: true);
    }

    [Fact]
    public async Task SettingsRoundTripByKey()
    {
        using var library = new LibraryRepository(NewLibraryPath());
        await library.SaveStateAsync("selectedDrink", "negroni");
        await library.SaveStateAsync("selectedDrink", "margarita");

        Assert.Equal("margarita", await library.LoadStateAsync<string>("selectedDrink"));
        // A missing key loads as null.
        Assert.Null(await library.LoadStateAsync<string>("missing"));
    }

    [Fact]
    public async Task BackupEmbedsPhotosByHashAndLeavesOutLockerKeys()
    {
        var path = NewLibraryPath();
        using var library = new LibraryRepository(path);
        var photo = Path.Combine(Path.GetDirectoryName(path)!, "mine.jpg");
        await File.WriteAllBytesAsync(photo, [1, 2, 3]);
        await library.SavePersonalAsync("negroni", new PersonalState { Photo = photo });
        await library.SaveStateAsync("selectedDrink", "negroni");
        await library.SaveStateAsync("LOCKERpin", "1234");

        var backup = BackupDocument.Parse(await library.BackupAsync());

        // Expected backup name: 64 hex characters followed by the original .jpg extension.
        const string name = "039058c6f2c0cb492c533b0a4d14ef77cc0f78abccced5287d84a1a2011cfb81.jpg";
        Assert.Equal(name, backup.Personal["negroni"].Photo);
        // "AQID" is the base64 of the bytes 1, 2, 3, as the restore test confirms.
        Assert.Equal("AQID", Assert.Single(backup.Photos, p => p.Key == name).Value);
        // LOCKERpin is left out; only selectedDrink remains.
        Assert.Equal(["selectedDrink"], backup.State.Keys);
    }

    [Fact]
    public async Task RestoreWritesPhotosClearsMissingOnesAndSkipsLockerKeys()
    {
        var path = NewLibraryPath();
        using var library = new LibraryRepository(path);

        await library.RestoreAsync("""
            {"personal":{"negroni":{"photo":"p.jpg","notes":"bitter"},"margarita":{"photo":"gone.jpg"}},
             "state":{"selectedDrink":"negroni","lockerPin":"1234"},"photos":{"p.jpg":"AQID"}}
            """);

        var photos = Path.Combine(Path.GetDirectoryName(path)!, "photos");
        var negroni = await library.GetPersonalAsync("negroni");
        // The bare name from the backup is resolved into the photos folder beside the database.
        Assert.Equal(Path.Combine(photos, "p.jpg"), negroni.Photo);
        Assert.Equal("bitter", negroni.Notes);
        Assert.Equal([1, 2, 3], await File.ReadAllBytesAsync(negroni.Photo));
        // gone.jpg has no entry in the photos map, so margarita's photo becomes empty.
        Assert.Equal("", (await library.GetPersonalAsync("margarita")).Photo);
        Assert.Equal("negroni", await library.LoadStateAsync<string>("selectedDrink"));
        // lockerPin is skipped on restore, just as LOCKERpin was left out of the backup.
        Assert.Null(await library.LoadStateAsync<string>("lockerPin"));
        // Restore creates the photos folder and no other directory.
        Assert.Equal([photos], Directory.GetDirectories(Path.GetDirectoryName(path)!));
    }

    /// <summary>
    /// A null document, a photo name with a subfolder, and "..", each named both in personal state
    /// and in the photos map.
    /// </summary>
    [Theory]
    [InlineData("null")]
    [InlineData("""{"personal":{"negroni":{"photo":"sub/p.jpg"}},"photos":{"sub/p.jpg":"AQID"}}""")]
    [InlineData("""{"personal":{"negroni":{"photo":".."}},"photos":{"..":"AQID"}}""")]
    public async Task RestoreRejectsBadBackupBeforeWritingAnything(string json)
    {
        var path = NewLibraryPath();
        using var library = new LibraryRepository(path);

        await Assert.ThrowsAsync<InvalidDataException>(() => library.RestoreAsync(json));

        // No photos folder and no rows exist, so validation ran before any write.
        Assert.Empty(Directory.GetDirectories(Path.GetDirectoryName(path)!));
        Assert.Empty(await library.ReadAllAsync());
    }
}
