/*
 * Gives view-models static access to dialogs, toasts, shutdown, Java executable picking and the
 * clipboard through a settable Host. With no Host set, these calls do nothing: dialogs complete
 * with 0 and picking completes with null.
 */
namespace JalveLia.ViewModels;

/// <summary>Static hub for showing dialogs / toasts / lifetime ops from view-models.</summary>
public static class Ui
{
    public static IUiHost? Host { get; set; }

    public static Task<int> ShowAsync(DialogViewModel dialog)
        => Host?.ShowDialogAsync(dialog) ?? Task.FromResult(0);

    public static void Toast(string message) => Host?.Toast(message);

    public static void Shutdown() => Host?.Shutdown();

    public static Task<string?> PickJavaAsync()
        => Host?.PickJavaExecutableAsync() ?? Task.FromResult<string?>(null);

    public static void Copy(string text)
    {
        try
        {
            // Copying works only under a classic desktop lifetime with a main window; otherwise
            // nothing is copied and no toast appears.
            var lifetime = Avalonia.Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime;
            var clip = lifetime?.MainWindow?.Clipboard;
            // Null text becomes empty, and the toast is shown without waiting for the clipboard
            // write to finish.
            if (clip != null) { _ = clip.SetTextAsync(text ?? ""); Toast("已复制到剪贴板"); }
        }
        catch { }
    }

    /// <summary>Ask a simple yes/no and return the choice.</summary>
    public static async Task<bool> ConfirmAsync(string title, string body, string primary = "继续",
                                                string secondary = "取消", string? linkText = null, string? linkUrl = null)
    {
        var r = await ShowAsync(new MessageDialogViewModel
        {
            Title = title, Body = body, PrimaryText = primary, SecondaryText = secondary,
            LinkText = linkText, LinkUrl = linkUrl, Glyph = "?",
        });
        // Only a result of 1 counts as yes, so closing, the secondary choice or a missing host all
        // give false.
        return r == 1;
    }
}
