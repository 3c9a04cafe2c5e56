/*
 * Checks that ConfigService writes its settings to disk and reads them back, and that Load falls
 * back to defaults when the file is missing or corrupt. ConfigDir is static shared state, so each
 * test points it at a fresh folder that does not exist yet, and Dispose puts the old value back.
 */
using System.IO;
using LookAtThis.Models;
using LookAtThis.Services;
using Xunit;

namespace LookAtThis.Tests;

public sealed class ConfigServiceTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own empty temporary root.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("config-").FullName;
    /// <summary>
    /// Field initializers run before the constructor body, so this holds the real folder before it
    /// is redirected.
    /// </summary>
    private readonly string _saved = ConfigService.ConfigDir;

    // The folder does not exist yet: the first save creates it.
    public ConfigServiceTests() => ConfigService.ConfigDir = Path.Combine(_root, "LookAtThis");

    public void Dispose()
    {
        // The old folder is restored before the temporary tree is deleted, so ConfigDir never
        // points at a removed folder.
        ConfigService.ConfigDir = _saved;
        Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public void A_saved_config_loads_back()
    {
        // Every value differs from its default, so each assertion below shows a true round trip.
        ConfigService.Save(new AppConfig
        {
            LastFolder = "/photos/2024",
            Favourites = ["/photos/cats"],
            Halo = HaloStrength.Strong,
            ShellRegistered = true,
            GalleryRowHeight = 240,
        });

        var loaded = ConfigService.Load();

        Assert.Equal("/photos/2024", loaded.LastFolder);
        Assert.Equal(["/photos/cats"], loaded.Favourites);
        Assert.Equal(HaloStrength.Strong, loaded.Halo);
        Assert.True(loaded.ShellRegistered);
        Assert.Equal(240, loaded.GalleryRowHeight);
    }

    [Fact]
    public void A_missing_or_corrupt_file_loads_the_defaults()
    {
        // Nothing has been saved yet and the folder does not exist, so this is the default row
        // height.
        Assert.Equal(180, ConfigService.Load().GalleryRowHeight);

        ConfigService.Save(new AppConfig { GalleryRowHeight = 240 });
        // Single() holds only if the save wrote exactly one file; the JSON is cut off after the
        // property name.
        File.WriteAllText(Directory.GetFiles(ConfigService.ConfigDir).Single(), "{ \"GalleryRowHeight\": ");

        var loaded = ConfigService.Load();
        // The defaults come back whole: 180 rather than the 240 that was saved before the file was
        // corrupted.
        Assert.Equal(180, loaded.GalleryRowHeight);
        Assert.Equal(HaloStrength.Medium, loaded.Halo);
    }
}
