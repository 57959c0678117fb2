/*
 * Wraps one scan result as a list row: name, path and detection (empty when null) are read from
 * the result, while State and IsHandled notify the view as they change.
 */
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CyleTix.Engine.Abstractions.Engine;

namespace CyleTix.Desktop.ViewModels;

public sealed partial class ThreatRow : ObservableObject
{
    public ThreatRow(FileScanResult r) { Result = r; }
    public FileScanResult Result { get; }
    public string FileName => Path.GetFileName(Result.Path);
    public string FullPath => Result.Path;
    public string Detection => Result.Detection ?? "";
    [ObservableProperty] private string _state = "Detected";
    [ObservableProperty] private bool _isHandled;
}
