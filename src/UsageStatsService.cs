/*
 * Posts a one-shot JSON usage report to Settings.UsageStatsUrl with the platform, app version,
 * device model, manufacturer, OS version, UTC timestamp and a persisted random device id. Every
 * exception is swallowed and the response is never examined, so callers never see a failure.
 */
using System.Net.Http;
using System.Text.Json;

namespace SelsaFen;

/// <summary>
/// Сервис отправки статистики использования
/// </summary>
internal static class UsageStatsService
{
    public static async Task SendUsageStatsAsync()
    {
        try
        {
            var stats = new
            {
                platform = DeviceInfo.Platform.ToString(),
                version = Settings.Version,
                deviceId = GetDeviceId(),
                timestamp = DateTime.UtcNow.ToString("o"),
                model = DeviceInfo.Model,
                manufacturer = DeviceInfo.Manufacturer,
                osVersion = DeviceInfo.VersionString
            };

            var json = JsonSerializer.Serialize(stats);
            var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");

            using var http = new HttpClient();
            http.Timeout = TimeSpan.FromSeconds(10);
            await http.PostAsync(Settings.UsageStatsUrl, content);
        }
        catch { }
    }

    private static string GetDeviceId()
    {
        try
        {
            // The first call stores a new GUID so later reports reuse it; if Preferences throws, a
            // fresh unsaved GUID is sent each time.
            var id = Preferences.Get("device_id", string.Empty);
            if (string.IsNullOrEmpty(id))
            {
                id = Guid.NewGuid().ToString();
                Preferences.Set("device_id", id);
            }
            return id;
        }
        catch
        {
            return Guid.NewGuid().ToString();
        }
    }
}
