// Заглушка: заменяет кисти MAUI Controls (Brush, SolidColorBrush) только в тестовой сборке,
// где пакет Microsoft.Maui.Controls недоступен. Приложение использует настоящие классы MAUI.
namespace Microsoft.Maui.Controls;

/// <summary>
/// Кисть для заливки фона
/// </summary>
public abstract class Brush
{
}

/// <summary>
/// Кисть одного цвета
/// </summary>
public class SolidColorBrush(Graphics.Color color) : Brush
{
    /// <summary>
    /// Read-only here, unlike MAUI, where Color is settable.
    /// </summary>
    public Graphics.Color Color { get; } = color;
}
