/*
 * Exercises ConfigurationStorage against a temporary app-data folder. The constructor swaps the
 * Essentials file system for TempFileSystem by reflection, and the single test checks that saved
 * Wi-Fi networks and sensor names round-trip.
 */
using System.Reflection;

namespace SelsaFen.Tests;

public class ConfigurationStorageTests
{
    /// <summary>Папка данных приложения во временном каталоге: Essentials на net10.0 своей не имеет</summary>
    private sealed class TempFileSystem : IFileSystem
    {
        /// <summary>
        /// Each construction creates a new temporary subdirectory, and CacheDirectory points at the
        /// same folder.
        /// </summary>
        public string AppDataDirectory { get; } = Directory.CreateTempSubdirectory("selsafen").FullName;
        public string CacheDirectory => AppDataDirectory;
        /// <summary>
        /// Both package-file members throw, so any ConfigurationStorage call that reached for a
        /// packaged file would fail the test.
        /// </summary>
        public Task<Stream> OpenAppPackageFileAsync(string filename) => throw new NotSupportedException();
        public Task<bool> AppPackageFileExistsAsync(string filename) => throw new NotSupportedException();
    }

    public ConfigurationStorageTests()
    {
        // Внутренний шов пакета, до первого обращения к ConfigurationStorage
        typeof(FileSystem).GetMethod("SetCurrent", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, [new TempFileSystem()]);
    }

    [Fact]
    public async Task KeepsNewestNetworkFirstWithoutDuplicates_AndSensorNames()
    {
        // Both stores are empty at first because the app-data folder has just been created.
        Assert.Empty(await ConfigurationStorage.LoadAllAsync());
        Assert.Empty(await ConfigurationStorage.LoadSensorNamesAsync());

        await ConfigurationStorage.SaveAsync("Дом", "password1");
        // A tab inside the password must survive saving and loading unchanged.
        await ConfigurationStorage.SaveAsync("Офис", "pass\tword2");
        // Saving Дом again replaces its old password and puts it first. The expected list is
        // therefore newest first with one entry per name: Дом/password3, then Офис.
        await ConfigurationStorage.SaveAsync("Дом", "password3");
        Assert.Equal([new WifiNetwork("Дом", "password3"), new WifiNetwork("Офис", "pass\tword2")],
            await ConfigurationStorage.LoadAllAsync());

        var names = new Dictionary<string, string> { ["AA:BB:CC:DD:EE:01"] = "Кухня", ["AA:BB:CC:DD:EE:02"] = "Котёл" };
        await ConfigurationStorage.SaveSensorNamesAsync(names);
        Assert.Equal(names, await ConfigurationStorage.LoadSensorNamesAsync());
    }
}
