using Avalonia.Controls;

namespace JalveLia.Views;

public partial class ProfileView : UserControl
{
    public ProfileView()
    {
        // Loads the markup; account, stats and capes bind to the ProfileViewModel.
        InitializeComponent();
    }
}
