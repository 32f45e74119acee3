namespace JalveLia.ViewModels;

/// <summary>What view models ask of the window: dialogs, toasts and a few window operations.</summary>
public interface IUiHost
{
    Task<int> ShowDialogAsync(DialogViewModel dialog);
    void Toast(string message);
    void Shutdown();
    Task<string?> PickJavaExecutableAsync();
    void SetAlwaysOnTop(bool topmost);
    void RefreshAccountUi();
    void RefreshStatusUi();
}
