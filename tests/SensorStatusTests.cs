/*
 * Checks SensorStatus display properties: how error codes turn into display and description text,
 * and which status and card colours result from combining blinking, idle and selected.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace SelsaFen.Tests;

public class SensorStatusTests
{
    /// <summary>
    /// Code 42 appears in the display list but gets no name, so only codes 1 and 8 are described.
    /// An empty code list yields two empty strings, and a list with only 42 gives a display text
    /// but no description.
    /// </summary>
    [Theory]
    [InlineData(new int[0], "", "")]
    [InlineData(new[] { 1, 42, 8 }, "⚠️ 1, 42, 8; Нет калибровки тока, Некорректные данные калибровки (CRC)", "Нет калибровки тока; Некорректные данные калибровки (CRC)")]
    [InlineData(new[] { 42 }, "⚠️ 42", "")]
    public void ErrorTexts_DescribeKnownCodesOnly(int[] codes, string display, string description)
    {
        var sensor = new SensorStatus { ErrorCodes = [.. codes] };

        Assert.Equal(display, sensor.ErrorDisplay);
        Assert.Equal(description, sensor.ErrorDescription);
    }

    /// <summary>
    /// Blinking gives #FFC107 and #FFF9C4 even when idle and selected are also set. Idle and
    /// selected without blinking give #9E9E9E and #D1C4E9, and nothing set gives #4CAF50 on white.
    /// </summary>
    [Theory]
    [InlineData(true, true, true, "#FFC107", "#FFF9C4")]
    [InlineData(false, true, true, "#9E9E9E", "#D1C4E9")]
    [InlineData(false, false, false, "#4CAF50", "#FFFFFF")]
    public void BlinkWinsOverIdleAndSelection(bool blinking, bool idle, bool selected, string status, string card)
    {
        var sensor = new SensorStatus { IsBlinking = blinking, IsIdle = idle, IsSelected = selected };

        Assert.Equal(status, sensor.StatusColor);
        // CardBackground must be a SolidColorBrush, which the test build gets from the stub brush
        // classes.
        Assert.Equal(Color.FromArgb(card), Assert.IsType<SolidColorBrush>(sensor.CardBackground).Color);
    }
}
