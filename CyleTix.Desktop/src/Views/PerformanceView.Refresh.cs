/*
 * Keeps the status row, empty state, busy overlay and illustration in step with a
 * PerformanceViewModel. Changing the data context moves the PropertyChanged subscription to the
 * new view model and redraws, and each later property change queues a full redraw.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using CyleTix.Desktop.Services;
using CyleTix.Desktop.ViewModels;

namespace CyleTix.Desktop.Views;

public partial class PerformanceView : UserControl
{
    /// <summary>
    /// Kept so the handler can be detached from this view model when the context changes.
    /// </summary>
    private PerformanceViewModel? _vm;

    protected override void OnDataContextChanged(System.EventArgs e)
    {
        // Detach from the old view model first, so it stops triggering redraws here.
        if (_vm != null) _vm.PropertyChanged -= Vm_PropertyChanged;
        _vm = DataContext as PerformanceViewModel;
        if (_vm != null) _vm.PropertyChanged += Vm_PropertyChanged;
        Refresh();
    }

    /// <summary>
    /// Posting runs Refresh on the UI thread whichever thread raised the event, and any property
    /// change redraws everything.
    /// </summary>
    private void Vm_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        => Dispatcher.UIThread.Post(Refresh);

    private void Refresh()
    {
        var vm = _vm;
        if (vm == null)
        {
            StatusRow.IsVisible = false;
            EmptyState.IsVisible = true;
            BusyOverlay.IsVisible = false;
            IllustratedState.ClearState();
            return;
        }

        StatusRow.IsVisible = vm.IsRunningStatus;
        EmptyState.IsVisible = vm.ShowCleanHighlights;
        BusyOverlay.IsVisible = vm.IsBusy;

        // Busy wins over the highlights illustration. When neither applies, the illustration is
        // cleared.
        if (vm.IsBusy)
            IllustratedState.SetState(IllustratedStateKind.WindowsCleanup,
                "Cleaning junk files…",
                "Analyzing reclaimable space and running only the safe cleanup action required for this track.");
        else if (vm.ShowCleanHighlights)
            IllustratedState.SetState(IllustratedStateKind.CleanMac,
                "Quick performance wins",
                "Cleanups remove junk without moving your essential files or toggling risky Windows settings.");
        else
            IllustratedState.ClearState();
    }
}
