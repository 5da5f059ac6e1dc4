using System.Text;

namespace SelsaFen;

/// <summary>
/// Запись сети для отправки: SSID + пароль
/// </summary>
public sealed record WifiNetwork(string Ssid, string Password);

/// <summary>
/// Сервис хранения настроек WiFi и имён устройств
/// Формат файла wifi_settings.txt: SSID \t password \n
/// </summary>
internal static class ConfigurationStorage
{
    private static readonly string ConfigPath = Path.Combine(
        FileSystem.AppDataDirectory, "wifi_settings.txt");

    private static readonly string SensorNamesPath = Path.Combine(
        FileSystem.AppDataDirectory, "sensor_names.json");

    /// <summary>
    /// Сохраняет SSID и пароль в список известных сетей
    /// </summary>
    public static async Task SaveAsync(string ssid, string password)
    {
        var networks = await ReadWifiLinesAsync();
        // The SSID match is exact and case-sensitive. The saved network moves to the front, so
        // LoadAllAsync returns the most recent first with no duplicates.
        networks.RemoveAll(n => n.Ssid == ssid);
        networks.Insert(0, new WifiNetwork(ssid, password));

        var sb = new StringBuilder();
        foreach (var n in networks)
            sb.Append(n.Ssid).Append('\t').Append(n.Password).Append('\n');

        // The whole file is rewritten on every save.
        await File.WriteAllTextAsync(ConfigPath, sb.ToString());
    }

    /// <summary>
    /// Загружает все известные сети
    /// </summary>
    public static async Task<List<WifiNetwork>> LoadAllAsync()
    {
        return await ReadWifiLinesAsync();
    }

    /// <summary>
    /// Читает файл построчно: "SSID \t PASSWORD"
    /// </summary>
    private static async Task<List<WifiNetwork>> ReadWifiLinesAsync()
    {
        var result = new List<WifiNetwork>();
        if (!File.Exists(ConfigPath))
            return result;

        var lines = (await File.ReadAllTextAsync(ConfigPath)).Split('\n');
        foreach (var raw in lines)
        {
            // Strips '\r' so a file with CRLF endings parses the same way.
            var line = raw.TrimEnd('\r');
            if (string.IsNullOrEmpty(line)) continue;

            var tabIdx = line.IndexOf('\t');
            // Lines with no tab, or with the tab at position 0 (empty SSID), are skipped. The
            // password is everything after the first tab, so it may contain tabs, but the SSID
            // must not contain a tab or newline.
            if (tabIdx > 0)
                result.Add(new WifiNetwork(line[..tabIdx], line[(tabIdx + 1)..]));
        }

        return result;
    }

    /// <summary>
    /// Сохраняет назначенные имена устройств
    /// </summary>
    public static async Task SaveSensorNamesAsync(Dictionary<string, string> sensorNames)
    {
        var json = System.Text.Json.JsonSerializer.Serialize(sensorNames);
        await File.WriteAllTextAsync(SensorNamesPath, json);
    }

    /// <summary>
    /// Загружает назначенные имена устройств
    /// </summary>
    public static async Task<Dictionary<string, string>> LoadSensorNamesAsync()
    {
        if (!File.Exists(SensorNamesPath))
            return new Dictionary<string, string>();

        var json = await File.ReadAllTextAsync(SensorNamesPath);
        // A literal "null" yields an empty dictionary. Malformed JSON throws to the caller.
        return System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(json)
               ?? new Dictionary<string, string>();
    }
}
