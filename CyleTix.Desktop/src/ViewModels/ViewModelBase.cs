using CommunityToolkit.Mvvm.ComponentModel;

namespace CyleTix.Desktop.ViewModels;

/// <summary>Podstawa każdej podstrony: może przy pokazaniu dociągnąć świeże dane (Task, żeby czekać na odczyt).</summary>
public abstract class ViewModelBase : ObservableObject
{
    /// <summary>
    /// The default does nothing. Pages override it to reload their data each time they are shown.
    /// </summary>
    public virtual Task OnShownAsync() => Task.CompletedTask;
}
