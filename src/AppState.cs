using DraneRen.MouseOps.Core;
using DraneRen.MouseOps.Persistence;

namespace DraneRen.MouseOps;

/// <summary>
/// The settings the program runs on, loaded once at start-up and written back through the store.
/// In ghost mode nothing is written, so changes made then are gone at exit; switching the mode is
/// itself written, so the next start comes up in the mode last chosen.
/// </summary>
public sealed class AppState
{
    private readonly ISettingsStore _store;

    private AppState(ISettingsStore store, Settings settings)
    {
        _store = store;
        Settings = settings;
    }

    public Settings Settings { get; }

    public Profile? ActiveProfile => Settings.Profiles.FirstOrDefault(p => p.Id == Settings.ActiveProfileId);

    /// <summary>
    /// At least one profile exists afterwards, and ActiveProfileId names one of them.
    /// </summary>
    public static async Task<AppState> LoadAsync(ISettingsStore store)
    {
        var settings = await store.LoadAsync();
        if (settings.Profiles.Count == 0)
            settings.Profiles.Add(new Profile());
        if (settings.Profiles.All(p => p.Id != settings.ActiveProfileId))
            settings.ActiveProfileId = settings.Profiles[0].Id;
        return new AppState(store, settings);
    }

    public Task SaveAsync() =>
        Settings.General.GhostMode ? Task.CompletedTask : _store.SaveAsync(Settings);

    public Task SetGhostModeAsync(bool enabled)
    {
        if (Settings.General.GhostMode == enabled)
            return Task.CompletedTask;
        Settings.General.GhostMode = enabled;
        return _store.SaveAsync(Settings);
    }
}
