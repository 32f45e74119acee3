/*
 * Code-behind for the main window: a left-button press on the title bar drags the window, and
 * Escape closes the view model's open dialog when it allows that.
 */
using Avalonia.Controls;
using Avalonia.Input;
using JalveLia.ViewModels;

namespace JalveLia.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }

    private void TitleBar_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        var point = e.GetCurrentPoint(this);
        if (point.Properties.IsLeftButtonPressed)
            BeginMoveDrag(e);
    }

    private void Window_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;
        // Closes the dialog with 0 only if it permits Escape.
        if (DataContext is MainViewModel vm && vm.Dialog is { CanCloseWithEsc: true } dlg)
        {
            dlg.Close(0);
            e.Handled = true;
        }
    }
}
