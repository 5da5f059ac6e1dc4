/*
 * Bindable model for one sensor's readings, error codes and highlight state. Setters raise
 * PropertyChanged for their own property and also for the computed properties derived from it, so
 * bound views recompute HasErrors, ErrorDisplay, CardBackground, StatusColor and LastSeen. Current
 * and Voltage notify on every assignment, while the other setters notify only when the value
 * actually differs. Error codes are turned into Russian text through a static table, and codes
 * missing from the table appear only as numbers.
 */
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;

namespace SelsaFen;

/// <summary>
/// Observable-модель состояния датчика
/// </summary>
public class SensorStatus : INotifyPropertyChanged
{
    public string Id { get; set; } = string.Empty;

    private string _displayName = string.Empty;
    public string DisplayName
    {
        // Falls back to Id while no name is set; assigning an empty string makes Id show again.
        get => string.IsNullOrEmpty(_displayName) ? Id : _displayName;
        set { if (_displayName != value) { _displayName = value; OnPropertyChanged(nameof(DisplayName)); } }
    }

    private double _current;
    public double Current
    {
        get => _current;
        // Unlike Power, there is no equality check, so assigning the same value still notifies.
        set { _current = value; OnPropertyChanged(nameof(Current)); }
    }

    private double _voltage;
    public double Voltage
    {
        get => _voltage;
        set { _voltage = value; OnPropertyChanged(nameof(Voltage)); }
    }

    private double _power;
    public double Power
    {
        get => _power;
        set { if (_power != value) { _power = value; OnPropertyChanged(nameof(Power)); } }
    }

    private List<int> _errorCodes = new();
    public List<int> ErrorCodes
    {
        get => _errorCodes;
        // SequenceEqual compares content and order, so [1,2] replacing [2,1] counts as a change;
        // the new value must not be null. Items added to the stored list in place raise no
        // notification.
        set { if (!_errorCodes.SequenceEqual(value)) { _errorCodes = value; OnPropertyChanged(nameof(ErrorCodes)); OnPropertyChanged(nameof(HasErrors)); OnPropertyChanged(nameof(ErrorCodesText)); OnPropertyChanged(nameof(ErrorDisplay)); } }
    }

    public bool HasErrors => _errorCodes.Count > 0;
    public string ErrorCodesText => string.Join(", ", _errorCodes);

    /// <summary>
    /// Полный текст ошибки (с русским описанием)
    /// </summary>
    public string ErrorDisplay
    {
        get
        {
            // With no codes the text is empty rather than a bare warning sign.
            if (_errorCodes.Count == 0) return string.Empty;
            var codeStr = "⚠️ " + ErrorCodesText;
            // Codes missing from the table are dropped from the text part, e.g. [2, 9] gives "⚠️
            // 2, 9; Нет калибровки напряжения" and [9] gives just "⚠️ 9".
            var messages = _errorCodes.Where(ErrorMessages.ContainsKey).Select(c => ErrorMessages[c]);
            var msgStr = string.Join(", ", messages);
            return msgStr.Length > 0 ? codeStr + "; " + msgStr : codeStr;
        }
    }

    /// <summary>
    /// Тексты ошибок по кодам
    /// </summary>
    public string ErrorDescription
    {
        get
        {
            var msgs = new List<string>();
            foreach (var code in _errorCodes)
            {
                // Unlike ErrorDisplay, this joins only the known texts with "; " and omits the
                // numbers, so [9] gives an empty string.
                if (ErrorMessages.TryGetValue(code, out var text))
                    msgs.Add(text);
            }
            return string.Join("; ", msgs);
        }
    }

    /// <summary>
    /// Коды ошибок и их текстовые сообщения
    /// </summary>
    private static readonly Dictionary<int, string> ErrorMessages = new()
    {
        { 1, "Нет калибровки тока" },
        { 2, "Нет калибровки напряжения" },
        { 3, "Нет калибровки мощности" },
        { 4, "Нет калибровки T0" },
        { 5, "Нет температурной коррекции" },
        { 6, "Ошибка чтения калибровки из Flash" },
        { 7, "Ошибка записи калибровки во Flash" },
        { 8, "Некорректные данные калибровки (CRC)" }
    };

    private bool _isBlinking;
    public bool IsBlinking
    {
        get => _isBlinking;
        set { if (_isBlinking != value) { _isBlinking = value; OnPropertyChanged(nameof(IsBlinking)); OnPropertyChanged(nameof(CardBackground)); OnPropertyChanged(nameof(StatusColor)); } }
    }

    private bool _isIdle;
    public bool IsIdle
    {
        get => _isIdle;
        set { if (_isIdle != value) { _isIdle = value; OnPropertyChanged(nameof(IsIdle)); OnPropertyChanged(nameof(StatusColor)); } }
    }

    private bool _isSelected;
    public bool IsSelected
    {
        get => _isSelected;
        set { if (_isSelected != value) { _isSelected = value; OnPropertyChanged(nameof(IsSelected)); OnPropertyChanged(nameof(CardBackground)); } }
    }

    /// <summary>
    /// Starts at creation time, so a new instance counts as seen now.
    /// </summary>
    private DateTime _lastSeenTime = DateTime.Now;
    public DateTime LastSeenTime
    {
        get => _lastSeenTime;
        set { if (_lastSeenTime != value) { _lastSeenTime = value; OnPropertyChanged(nameof(LastSeenTime)); OnPropertyChanged(nameof(LastSeen)); } }
    }

    public DateTime LastSeen => LastSeenTime;

    public Microsoft.Maui.Controls.Brush CardBackground
    {
        // Blinking takes priority over selection; every read creates a new brush.
        get
        {
            // Светло-жёлтый: мигание
            if (IsBlinking) return new Microsoft.Maui.Controls.SolidColorBrush(Microsoft.Maui.Graphics.Color.FromArgb("#FFF9C4"));
            // Выбранное устройство (подсветка в списке)
            if (IsSelected) return new Microsoft.Maui.Controls.SolidColorBrush(Microsoft.Maui.Graphics.Color.FromArgb("#D1C4E9"));
            return new Microsoft.Maui.Controls.SolidColorBrush(Microsoft.Maui.Graphics.Color.FromArgb("#FFFFFF"));
        }
    }

    /// <summary>
    /// A height of 0 collapses the error row when there are no codes.
    /// </summary>
    public double ErrorAreaHeight => HasErrors ? 30 : 0;

    /// <summary>
    /// Blinking outranks idle, so a blinking idle sensor shows yellow.
    /// </summary>
    public string StatusColor
        => IsBlinking ? "#FFC107" : // жёлтый: мигает
           IsIdle   ? "#9E9E9E" : // серый: нет данных
                       "#4CAF50";  // зелёный: онлайн + данные

    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        // Setters pass names explicitly, which lets one setter notify several dependent
        // properties.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
