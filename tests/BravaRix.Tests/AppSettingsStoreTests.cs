using BravaRix.App;

namespace BravaRix.Tests;

public class AppSettingsStoreTests
{
    [Fact]
    public void Load_ReturnsDefaultsUntilSaved_ThenTheSavedPaths()
    {
        // Under Mono the application data folder is $XDG_CONFIG_HOME, so no user's settings are
        // touched.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Stubs.NewTempFolder());
        var defaults = new ImporterAppSettings("export.txt", "Peltenix", "TestRuns");
        var saved = new ImporterAppSettings("/daten/export.txt", "/daten/Peltenix", "/daten/Läufe");

        Assert.Equal(defaults, new AppSettingsStore().Load(defaults));
        new AppSettingsStore().Save(saved);
        Assert.Equal(saved, new AppSettingsStore().Load(defaults));
    }
}
