/*
 * Round-trips AppState through a JsonSettingsStore aimed at a temporary folder that is unique to
 * each test. The tests check that saved edits reload, that a missing or unparsable file gives
 * defaults, that an active-profile id matching no profile falls back to the first profile, and
 * that ghost mode holds back writes. Each load builds a fresh store on the same path, so every
 * assertion after a reload reads what is on disk rather than state held in memory. Dispose deletes
 * the folder afterwards.
 */
using DraneRen.MouseOps.Core;
using DraneRen.MouseOps.Persistence;

namespace DraneRen.MouseOps.Tests;

public sealed class AppStateTests : IDisposable
{
    /// <summary>
    /// A new Guid for each instance keeps the tests' files apart, since xUnit constructs the class
    /// once per test.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "mouseops-" + Guid.NewGuid());
    private readonly string _path;

    /// <summary>
    /// The file sits two folders below the temporary folder, so the first save has to work before
    /// those folders exist.
    /// </summary>
    public AppStateTests() => _path = Path.Combine(_folder, "DraneRen", "MouseOps", "settings.json");

    public void Dispose()
    {
        if (Directory.Exists(_folder))
            Directory.Delete(_folder, recursive: true);
    }

    private Task<AppState> LoadAsync() => AppState.LoadAsync(new JsonSettingsStore(_path));

    [Fact]
    public async Task EditsSavedThroughTheStateComeBackOnTheNextLoad()
    {
        var state = await LoadAsync();
        var second = new Profile { Name = "Second", Button = MouseButton.Middle, RepeatMode = RepeatMode.RepeatCount, RepeatCount = 7 };
        state.Settings.Profiles.Add(second);
        // Pointing ActiveProfileId at the added profile checks that the selection survives the
        // save, not just the list.
        state.Settings.ActiveProfileId = second.Id;
        state.Settings.Safety.MaxClicksPerSecond = 20;
        state.Settings.Safety.BreakOnMouseMove = false;
        state.Settings.Window.Left = 30;
        await state.SaveAsync();

        var loaded = await LoadAsync();

        Assert.Equal(2, loaded.Settings.Profiles.Count);
        Assert.Equal(second.Id, loaded.ActiveProfile?.Id);
        // Comparing the four fields as one tuple reports every mismatch in a single failure.
        Assert.Equal(("Second", MouseButton.Middle, RepeatMode.RepeatCount, 7),
            (loaded.ActiveProfile!.Name, loaded.ActiveProfile.Button, loaded.ActiveProfile.RepeatMode, loaded.ActiveProfile.RepeatCount));
        Assert.Equal(20, loaded.Settings.Safety.MaxClicksPerSecond);
        Assert.False(loaded.Settings.Safety.BreakOnMouseMove);
        Assert.Equal(30, loaded.Settings.Window.Left);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("{ not json")]
    public async Task MissingOrCorruptFileLoadsDefaultsWithOneActiveProfile(string? content)
    {
        // A null case leaves no file at all. The other case writes text that cannot parse, and it
        // must create the nested folders first.
        if (content is not null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            await File.WriteAllTextAsync(_path, content);
        }

        var state = await LoadAsync();

        var profile = Assert.Single(state.Settings.Profiles);
        Assert.Same(profile, state.ActiveProfile);
        // 100 is the default click-rate ceiling that a fresh settings object gets.
        Assert.Equal(100, state.Settings.Safety.MaxClicksPerSecond);
    }

    [Fact]
    public async Task ActiveProfileIdThatNamesNoProfileFallsBackToTheFirst()
    {
        var state = await LoadAsync();
        // A second profile makes the fallback visible, because with a single profile "first" and
        // "only" are the same.
        state.Settings.Profiles.Add(new Profile());
        state.Settings.ActiveProfileId = "gone";
        await state.SaveAsync();

        var loaded = await LoadAsync();

        Assert.Equal(loaded.Settings.Profiles[0].Id, loaded.ActiveProfile?.Id);
    }

    [Fact]
    public async Task GhostModeWritesNothingUntilItIsLeft()
    {
        var state = await LoadAsync();
        state.ActiveProfile!.Name = "Persistent";
        await state.SaveAsync();

        await state.SetGhostModeAsync(true);
        // This snapshot is taken after entering ghost mode. The reload below still sees GhostMode
        // as true, so the switch itself reaches the file before later saves are held back.
        var fileInGhostMode = await File.ReadAllTextAsync(_path);
        state.ActiveProfile.Name = "Volatile";
        await state.SaveAsync();

        Assert.Equal(fileInGhostMode, await File.ReadAllTextAsync(_path));
        var reloaded = await LoadAsync();
        Assert.True(reloaded.Settings.General.GhostMode);
        Assert.Equal("Persistent", reloaded.ActiveProfile!.Name);

        // Leaving ghost mode lets SaveAsync write again, so "Kept" must replace the "Persistent"
        // name.
        await state.SetGhostModeAsync(false);
        state.ActiveProfile.Name = "Kept";
        await state.SaveAsync();

        var afterGhost = await LoadAsync();
        Assert.False(afterGhost.Settings.General.GhostMode);
        Assert.Equal("Kept", afterGhost.ActiveProfile!.Name);
    }
}
