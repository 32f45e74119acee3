/*
 * Home screen user control whose constructor only loads its XAML-defined layout.
 */
using Avalonia.Controls;

namespace JalveLia.Views;

public partial class HomeView : UserControl
{
    public HomeView()
    {
        InitializeComponent();
    }
}
