using System.Text.Json;
using DraneRen.MouseOps.Core;

namespace DraneRen.MouseOps.Persistence;

/// <summary>
/// Keeps the Settings graph in one JSON file. A missing or unreadable file loads as new Settings.
/// Each save is written whole before SaveAsync returns, so saves that are not awaited still land in
/// the order they were made.
/// </summary>
public sealed class JsonSettingsStore(string path) : ISettingsStore
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };
    private readonly Lock _gate = new();

    /// <summary>
    /// %LOCALAPPDATA%\DraneRen\MouseOps\settings.json, the program's own file.
    /// </summary>
    public static string DefaultPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DraneRen", "MouseOps", "settings.json");

    public Task<Settings> LoadAsync()
    {
        try
        {
            return Task.FromResult(JsonSerializer.Deserialize<Settings>(File.ReadAllBytes(path), Options) ?? new Settings());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return Task.FromResult(new Settings());
        }
    }

    public Task SaveAsync(Settings settings)
    {
        try
        {
            var json = JsonSerializer.SerializeToUtf8Bytes(settings, Options);
            lock (_gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
                File.WriteAllBytes(path, json);
            }
            return Task.CompletedTask;
        }
        catch (Exception ex)
        {
            // A failed write faults the returned task, as an awaited write would.
            return Task.FromException(ex);
        }
    }
}
