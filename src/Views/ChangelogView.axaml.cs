using Avalonia.Controls;

namespace JalveLia.Views;

public partial class ChangelogView : UserControl
{
    public ChangelogView()
    {
        // Loads the markup; releases and their typed items bind to the ChangelogViewModel.
        InitializeComponent();
    }
}
