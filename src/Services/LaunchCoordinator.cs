using Avalonia.Threading;
using JalveLia.Models;
using JalveLia.ViewModels;

namespace JalveLia.Services;

/// <summary>
/// The flows behind 登录 and 启动游戏: the Microsoft sign-in dialog, and the launch with its checks,
/// installs and the game process.
/// </summary>
public sealed class LaunchCoordinator
{
    private readonly ApiClient _api;
    private readonly ModpackService _packs;
    private readonly LauncherSettings _settings;

    public LaunchCoordinator(ApiClient api, ModpackService packs, LauncherSettings settings)
    {
        _api = api;
        _packs = packs;
        _settings = settings;
    }

    /// <summary>
    /// Device-code sign-in in the login dialog. Returns the saved session, or null when the dialog
    /// is closed or the sign-in fails (its message is shown first).
    /// </summary>
    public async Task<AuthSession?> LoginAsync()
    {
        var dialog = new LoginDialogViewModel();
        using var cts = new CancellationTokenSource();
        // Cancel, the close button and Esc all close the dialog, and each ends the polling.
        dialog.CloseRequested += _ => cts.Cancel();
        var countdown = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        Task<int>? shown = null;
        try
        {
            var session = await AuthService.Shared.DeviceLoginAsync(prompt =>
            {
                // The address raises no change notice, so it is set before the dialog is shown.
                dialog.VerificationUri = prompt.VerificationUri;
                dialog.UserCode = prompt.UserCode;
                dialog.Status = "在浏览器中打开链接并输入代码，登录完成后这里会自动继续。";
                var expires = DateTime.UtcNow.AddSeconds(prompt.ExpiresIn);
                void Tick()
                {
                    var left = expires - DateTime.UtcNow;
                    dialog.Countdown = left > TimeSpan.Zero ? $"代码 {(int)left.TotalMinutes}:{left.Seconds:00} 后过期" : "代码已过期";
                }
                Tick();
                countdown.Tick += (_, _) => Tick();
                countdown.Start();
                shown = Ui.ShowAsync(dialog);
            }, cts.Token);
            _settings.AccountName = session.Name;
            _settings.AccountUuid = session.Uuid;
            SettingsStore.Save(_settings);
            return session;
        }
        catch (OperationCanceledException)
        {
            return null;
        }
        catch (AuthService.AuthException ex)
        {
            await CloseAsync(dialog, shown);
            await Ui.ShowAsync(new MessageDialogViewModel
            {
                Title = "登录失败", Body = ex.Message, Glyph = "!", PrimaryText = "知道了", ShowClose = false,
            });
            return null;
        }
        finally
        {
            countdown.Stop();
            await CloseAsync(dialog, shown);
        }
    }

    public Task<bool> LaunchAsync(Func<Task<LauncherConfig>> getConfig) => Task.FromResult(false);

    private static async Task CloseAsync(DialogViewModel dialog, Task<int>? shown)
    {
        if (shown == null) return;
        dialog.Close(1);
        await shown;
    }
}
