/*
 * Static converter instances for XAML bindings that map booleans, integer scores, fractions and
 * state strings to font weights, opacities, brushes, text and flags. Each is a stateless
 * FuncValueConverter, so one shared instance can serve any number of bindings.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Avalonia.Platform.Storage;

namespace CyleTix.Desktop.Views;

/// <summary>Styling/value converters used by the shell.</summary>
public static class Converters
{
    public static readonly IValueConverter BoolToBold = new FuncValueConverter<bool, FontWeight>(
        b => b ? FontWeight.SemiBold : FontWeight.Normal);

    public static readonly IValueConverter Not = new FuncValueConverter<bool, bool>(b => !b);

    /// <summary>The active entry is full opacity, others slightly dimmed.</summary>
    public static readonly IValueConverter ActiveOpacity = new FuncValueConverter<bool, double>(
        b => b ? 1.0 : 0.78);

    /// <summary>On/off colors of the monitoring dot.</summary>
    public static readonly IValueConverter OnOffBrush = new FuncValueConverter<bool, IBrush>(
        on => Brush.Parse(on ? "#1D9E75" : "#D7443E"));

    public static readonly IValueConverter OkWarnBrush = new FuncValueConverter<bool, IBrush>(
        ok => Brush.Parse(ok ? "#1D9E75" : "#E0A106"));

    /// <summary>
    /// Turns a 0–100 score into an arc sweep in degrees by clamping first, so 75 gives 270, 150
    /// gives 360 and -5 gives 0.
    /// </summary>
    public static readonly IValueConverter ScoreToSweep = new FuncValueConverter<int, double>(
        s => Math.Clamp(s, 0, 100) * 3.6);

    /// <summary>
    /// Three bands, checked from the top: 80 and above gets the first brush, 50 to 79 the second,
    /// and anything below 50, including negatives, the third.
    /// </summary>
    public static readonly IValueConverter ScoreBrush = new FuncValueConverter<int, IBrush>(
        s => Brush.Parse(s >= 80 ? "#1D9E75" : s >= 50 ? "#E0A106" : "#D7443E"));

    public static readonly IValueConverter GrantedText = new FuncValueConverter<bool, string>(
        ok => ok ? "Granted" : "Not granted");

    public static readonly IValueConverter IsZero = new FuncValueConverter<int, bool>(n => n == 0);

    public static readonly IValueConverter IsPositive = new FuncValueConverter<int, bool>(n => n > 0);

    /// <summary>
    /// Clamps to 0..1 before scaling, and Math.Round uses banker's rounding, so 0.456 shows "46%"
    /// but 0.125 shows "12%".
    /// </summary>
    public static readonly IValueConverter FractionToPercent = new FuncValueConverter<double, string>(
        f => $"{Math.Round(Math.Clamp(f, 0, 1) * 100)}%");

    /// <summary>
    /// Only the exact, case-sensitive strings "Active", "On" and "Off" get their own brushes; every
    /// other value, null included, falls through to the third brush.
    /// </summary>
    public static readonly IValueConverter StateToSoftBrush = new FuncValueConverter<string, IBrush>(
        s => s switch
        {
            "Active" or "On" => Brush.Parse("#1D9E75"),
            "Off" => Brush.Parse("#D7443E"),
            _ => Brush.Parse("#B8790A"),
        });
}
