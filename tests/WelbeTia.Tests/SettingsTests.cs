/*
 * Tests the two settings stores, which TestEnvironment points at a temporary folder: the create,
 * read, upsert and delete cycle of JsonSettingsRepository, and the save, load and delete of
 * UserSettingsManager.
 */
using WelbeTia.Models;
using WelbeTia.Services;
using WelbeTia.Storage;

namespace WelbeTia.Tests;

public class SettingsTests
{
    [Fact]
    public async Task AutoRefreshSettingsAreKeptAtTheDefaultPath()
    {
        // The Refresh window and MainWindow both use the repository at its default path.
        var repo = new JsonSettingsRepository();
        // Deleting first gives a known empty start, whatever an earlier test left at the default
        // path.
        await repo.DeleteAsync();
        Assert.Null(await repo.ReadAsync());

        await repo.CreateAsync(new AppSettings { AutoRefreshEnabled = true, RefreshMinutes = 3, Theme = "Dark" });
        // Creating over an existing file fails with IOException rather than overwriting it.
        await Assert.ThrowsAsync<IOException>(() => repo.CreateAsync(new AppSettings()));

        // A second instance reads back the same values, which shows they are kept in the file at
        // the default path and not in the instance.
        var read = await new JsonSettingsRepository().ReadAsync();
        Assert.True(read.AutoRefreshEnabled);
        Assert.Equal(3, read.RefreshMinutes);

        // As Refresh saves: the values read are kept, only the auto-refresh ones change.
        read.AutoRefreshEnabled = false;
        await repo.UpsertAsync(read);
        var updated = await repo.ReadAsync();
        Assert.False(updated.AutoRefreshEnabled);
        Assert.Equal("Dark", updated.Theme);

        await repo.DeleteAsync();
        Assert.Null(await repo.ReadAsync());
    }

    [Fact]
    public async Task FirstRunUserSettingsAreSavedAndLoaded()
    {
        // Starting with no file makes Load return null before the first save, as on a first run.
        UserSettingsManager.Delete();
        Assert.Null(UserSettingsManager.Load());

        await UserSettingsManager.SaveAsync(new UserSettings { Username = "Ana", Email = "ana@example.com" });

        var loaded = UserSettingsManager.Load();
        Assert.Equal("Ana", loaded.Username);
        Assert.Equal("ana@example.com", loaded.Email);
        UserSettingsManager.Delete();
    }
}
