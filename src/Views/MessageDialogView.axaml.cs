/*
 * Code-behind whose constructor only loads the dialog's markup.
 */
using Avalonia.Controls;

namespace JalveLia.Views;

public partial class MessageDialogView : UserControl
{
    public MessageDialogView()
    {
        InitializeComponent();
    }
}
