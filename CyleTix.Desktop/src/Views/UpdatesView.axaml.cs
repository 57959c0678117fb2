/*
 * Avalonia user control whose constructor only loads its companion AXAML markup.
 */
using Avalonia.Controls;

namespace CyleTix.Desktop.Views;

public partial class UpdatesView : UserControl
{
    public UpdatesView() =>
        InitializeComponent();
}
