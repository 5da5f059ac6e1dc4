using System.Reflection;

namespace SelsaFen;

/// <summary>
/// Общие имена и версия приложения для всех платформ
/// </summary>
internal static class Settings
{
    /// <summary>
    /// Порт для получения датчиков
    /// </summary>
    public const int PortSensors = 4300;

    /// <summary>
    /// Порт для получения конфигурации и отправки команд
    /// </summary>
    public const int PortConfig = 4301;

    /// <summary>
    /// Название приложения
    /// </summary>
    public const string AppName = "SelsaFen";

    /// <summary>
    /// Версия приложения (из AssemblyInformationalVersion)
    /// </summary>
    public static string Version { get; } = Assembly.GetExecutingAssembly()
        .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? Assembly.GetExecutingAssembly().GetName().Version?.ToString()
        ?? "1.0.0";

    /// <summary>
    /// Платформа устройства
    /// </summary>
    public static string Platform => DeviceInfo.Platform.ToString();

    /// <summary>
    /// Заголовок приложения и версия
    /// </summary>
    public static string AppTitle => $"Dallavel Мастер v{Version}";

    /// <summary>
    /// URL для получения объявлений с сервера
    /// </summary>
    public const string AnnouncementUrl = "https://announcements.example/soft";

    /// <summary>
    /// Время подсветки датчика после получения blink (в мс)
    /// </summary>
    public const int BlinkHighlightTime = 20000;

    /// <summary>
    /// Время отправки blink (в мс)
    /// </summary>
    public const int BlinkTime = 20;

    /// <summary>
    /// Время простоя датчика после которого он перемещается в низ (в мс)
    /// </summary>
    public const int IdleRemoveDelay = 10000;

    /// <summary>
    /// Url для отправки статистики использования
    /// </summary>
    public const string UsageStatsUrl = "https://stats.example/api/send_usage";

    /// <summary>
    /// Показывать ли отладочную панель
    /// </summary>
    public const bool ShowDebugPanel = false;

    /// <summary>
    /// Порог ширины, при котором правая колонка выезжает снизу (в DIP)
    /// </summary>
    public const double WideLayoutThreshold = 800;
}
