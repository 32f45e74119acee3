using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using JalveLia.Services;
using JalveLia.ViewModels;
using JalveLia.Views;

namespace JalveLia;

public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.MainWindow = CreateMainWindow();
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Joins the saved settings, MainViewModel (also the UI host) and the main window, then starts
    /// demo mode (BRAVELIO_MOCK=1, no network) or the route warm-up and the start-up sequence.
    /// </summary>
    public static MainWindow CreateMainWindow()
    {
        var settings = SettingsStore.Load();
        var vm = new MainViewModel(settings);
        Ui.Host = vm;
        var window = new MainWindow { DataContext = vm, FontFamily = new FontFamily(PlatformInfo.UiFont) };
        vm.Window = window;
        vm.SetAlwaysOnTop(settings.AlwaysOnTop);
        if (vm.IsMockMode) vm.ApplyMock();
        else
        {
            EndpointSelector.Warm();
            _ = vm.InitializeAsync();
        }
        return window;
    }
}
