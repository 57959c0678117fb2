using CommunityToolkit.Mvvm.ComponentModel;

namespace CyleTix.Desktop.ViewModels;

/// <summary>The base of every page: it may load fresh data when shown (a Task, so the read can be awaited).</summary>
public abstract class ViewModelBase : ObservableObject
{
    /// <summary>
    /// The default does nothing. Pages override it to reload their data each time they are shown.
    /// </summary>
    public virtual Task OnShownAsync() => Task.CompletedTask;
}
