using Avalonia.Controls;

namespace JalveLia.Views;

public partial class ProgressDialogView : UserControl
{
    public ProgressDialogView()
    {
        // Loads the markup; stage, progress and cancel bind to the ProgressDialogViewModel.
        InitializeComponent();
    }
}
