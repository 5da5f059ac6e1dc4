/*
 * Fetches a server announcement and keeps the raw response body in a local cache file, so a failed
 * request can fall back to the last copy received. FetchAsync builds a query from the app name,
 * version and platform, deserializes the reply into AnnouncementData, overwrites the cache and
 * returns the data only when HasContent is true. Any exception inside the request path sends
 * control to LoadCache, whose text is parsed the same way. A null result means there is nothing to
 * show.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SelsaFen;

/// <summary>
/// Данные объявления. Если текст пустой и ссылка пустая — объявления нет.
/// </summary>
public class AnnouncementData
{
    [JsonPropertyName("html")]
    public string Html { get; set; }

    [JsonPropertyName("url")]
    public string Url { get; set; }

    /// <summary>
    /// The explicit name is required because case-insensitive matching alone would not map the
    /// underscore key "url_text" to UrlText.
    /// </summary>
    [JsonPropertyName("url_text")]
    public string UrlText { get; set; }

    /// <summary>Есть ли содержимое для показа</summary>
    public bool HasContent => !string.IsNullOrWhiteSpace(Html) || !string.IsNullOrWhiteSpace(Url);
}

/// <summary>
/// Сервис получения объявлений с сервера
/// </summary>
internal static class AnnouncementService
{
    /// <summary>
    /// Per-user local application data folder; SaveCache creates it on first write.
    /// </summary>
    private static readonly string CacheDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelsaFen");

    private static readonly string CacheFile = Path.Combine(CacheDir, "announcement.json");

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// Загружает данные объявления.
    /// Возвращает null если объявления нет или ошибка.
    /// </summary>
    public static async Task<AnnouncementData?> FetchAsync()
    {
        // Each value is escaped so spaces or '&' cannot break the query, e.g. version "1.0 beta"
        // is sent as "1.0%20beta".
        var url = $"{Settings.AnnouncementUrl}?app={Uri.EscapeDataString(Settings.AppName)}&version={Uri.EscapeDataString(Settings.Version)}&platform={Uri.EscapeDataString(Settings.Platform)}";

        try
        {
            // A timeout after 10 seconds throws, which lands in the catch and triggers the cache
            // fallback.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            var response = await http.GetAsync(url);
            // A non-success status throws here, so HTTP errors also fall back to the cache.
            response.EnsureSuccessStatusCode();

            var json = await response.Content.ReadAsStringAsync();
            // An empty body or the JSON literal null yields an empty object, so HasContent is
            // false and null is returned.
            var data = string.IsNullOrWhiteSpace(json)
                ? new AnnouncementData()
                : JsonSerializer.Deserialize<AnnouncementData>(json, JsonOptions) ?? new AnnouncementData();

            // Even an empty reply overwrites the cache, so later offline calls return null rather
            // than an older announcement.
            SaveCache(json);
            return data.HasContent ? data : null;
        }
        catch (Exception)
        {
            var cached = LoadCache();
            if (!string.IsNullOrWhiteSpace(cached))
            {
                try
                {
                    var data = JsonSerializer.Deserialize<AnnouncementData>(cached, JsonOptions);
                    if (data != null && data.HasContent)
                        return data;
                }
                catch { }
            }
            return null;
        }
    }

    private static void SaveCache(string json)
    {
        Directory.CreateDirectory(CacheDir);
        File.WriteAllText(CacheFile, json);
    }

    private static string? LoadCache()
    {
        // With no cache file the fallback returns null.
        if (!File.Exists(CacheFile))
            return null;
        return File.ReadAllText(CacheFile);
    }
}
