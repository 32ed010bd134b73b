/*
 * Async load and save contract for the whole Settings object, keeping callers independent of where
 * it is stored.
 */
using DraneRen.MouseOps.Core;

namespace DraneRen.MouseOps.Persistence;

public interface ISettingsStore
{
    Task<Settings> LoadAsync();

    Task SaveAsync(Settings settings);
}
