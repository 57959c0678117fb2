using Avalonia.Controls;
using Avalonia.Controls.Templates;
using CyleTix.Desktop.ViewModels;

namespace CyleTix.Desktop.Views
{
    public partial class ProtectionView : UserControl
    {
        public ProtectionView()
        {
            // Loads the AXAML layout; named controls stay unset until this runs.
            InitializeComponent();
            // The protection layers and the recent detections are drawn by the row builders.
            ModuleList.ItemTemplate = new FuncDataTemplate<ModuleRow>((_, _) => BuildModuleRow());
            DetectionList.ItemTemplate = new FuncDataTemplate<DetectionRow>((_, _) => BuildEventRow());
        }
    }
}
