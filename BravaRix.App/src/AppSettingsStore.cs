using System;
using System.IO;
using System.Text.Json;

namespace BravaRix.App;

/// <summary>
/// Keeps the three paths as JSON in BravaRix/settings.json under the user's application data
/// folder.
/// </summary>
public sealed class AppSettingsStore
{
    private static string SettingsPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "BravaRix",
        "settings.json");

    public ImporterAppSettings Load(ImporterAppSettings defaults)
    {
        try
        {
            return JsonSerializer.Deserialize<ImporterAppSettings>(File.ReadAllText(SettingsPath)) ?? defaults;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // No file yet, or one that can't be read: the defaults apply.
            return defaults;
        }
    }

    public void Save(ImporterAppSettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        File.WriteAllText(SettingsPath, JsonSerializer.Serialize(settings));
    }
}
