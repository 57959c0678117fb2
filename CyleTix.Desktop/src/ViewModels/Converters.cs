/*
 * Static values for Avalonia bindings: a converter that maps a risk flag to one of two brushes,
 * and Linux checks.
 */
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace CyleTix.Desktop.ViewModels;

public static class RiskBrushes
{
    /// <summary>
    /// True picks the first colour and false the second; the brush is parsed again on every
    /// conversion.
    /// </summary>
    public static readonly IValueConverter RiskColor = new FuncValueConverter<bool, IBrush>(risk =>
        Brush.Parse(risk ? "#E0A106" : "#1D9E75"));
}

public static class Os
{
    /// <summary>
    /// Both flags are computed once, when the class is first used; NotLinux holds the negated value
    /// for bindings.
    /// </summary>
    public static bool IsLinux { get; } = OperatingSystem.IsLinux();
    public static bool NotLinux { get; } = !OperatingSystem.IsLinux();
}
