/*
 * Checks that AnnouncementService.FetchAsync returns the announcement stored in the local cache
 * file. The test writes that file directly, so the outcome depends only on the cache contents.
 */
namespace SelsaFen.Tests;

public class AnnouncementServiceTests
{
    /// <summary>Кэш сервиса; тестовый скрипт направляет LocalApplicationData во временную папку</summary>
    private static readonly string CacheFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelsaFen", "announcement.json");

    [Fact]
    public async Task ServerUnreachable_ReturnsCachedAnnouncement_NullWithoutContent()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(CacheFile)!);

        // The url_text key maps to UrlText, and every field must come back unchanged.
        await File.WriteAllTextAsync(CacheFile, """{"html":"<b>Акция</b>","url":"https://shop.example","url_text":"Купить"}""");
        var cached = await AnnouncementService.FetchAsync();
        Assert.NotNull(cached);
        Assert.Equal("<b>Акция</b>", cached.Html);
        Assert.Equal("https://shop.example", cached.Url);
        Assert.Equal("Купить", cached.UrlText);

        // A whitespace-only html with an empty url counts as no content, so FetchAsync returns
        // null instead of an empty announcement.
        await File.WriteAllTextAsync(CacheFile, """{"html":" ","url":""}""");
        Assert.Null(await AnnouncementService.FetchAsync());
    }
}
