/*
 * Avalonia user control code-behind whose constructor only loads the layout declared in its XAML.
 */
using Avalonia.Controls;
using Avalonia;
using Avalonia.Media;
using Avalonia.Markup;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.Styling;

namespace JalveLia.Views;

public partial class LoginDialogView : UserControl
{
    public LoginDialogView()
    {
        // Builds the XAML-declared controls; named controls stay unavailable until this runs.
        InitializeComponent();
    }
}
