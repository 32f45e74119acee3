/*
 * Avalonia code-behind for a user control; its constructor loads the control's markup layout.
 */
using Avalonia.Controls;

namespace JalveLia.Views;

public partial class JavaDialogView : UserControl
{
    public JavaDialogView() => InitializeComponent();
}
