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

    /// <summary>
    /// Signs in or renews, checks for a ban, makes the pack (or the plain game) ready, finds Java,
    /// passes the server's join check and starts the game. True when the game started.
    /// </summary>
    public async Task<bool> LaunchAsync(Func<Task<LauncherConfig>> getConfig)
    {
        var session = AuthService.Shared.LoadSaved();
        if (session?.IsLoggedIn == true)
        {
            // A session that can no longer be renewed asks for a new sign-in.
            try { session = await AuthService.Shared.EnsureValidAsync(session); }
            catch (AuthService.AuthException) { session = null; }
        }
        if (session?.IsLoggedIn != true)
        {
            session = await LoginAsync();
            if (session == null) return false;
            Ui.Host?.RefreshAccountUi();
        }

        var cfg = await getConfig();
        var ban = await _api.GetBanStatusAsync(session.Name, session.Uuid);
        if (ban is { Banned: true, Ban: not null })
        {
            await ShowBanAsync(ban.Ban, string.IsNullOrWhiteSpace(ban.Notice.Intro) ? cfg.BanNotice : ban.Notice);
            return false;
        }

        var dialog = new ProgressDialogViewModel { Title = "启动游戏", Subtitle = cfg.ServerName, Stage = "准备中…" };
        using var cts = new CancellationTokenSource();
        dialog.CancelRequested += cts.Cancel;
        var shown = Ui.ShowAsync(dialog);
        try
        {
            var progress = new Progress<GameInstallProgress>(dialog.Report);
            var list = cfg.Modpacks.List;
            var pack = list.FirstOrDefault(p => p.Id == cfg.Modpacks.Default) ?? list.FirstOrDefault(p => p.Recommended) ?? list.FirstOrDefault();
            string versionId, gameDir;
            if (pack != null)
            {
                versionId = ModpackService.IsReady(pack.Id, pack)
                    ? ModpackService.GetInstalled(pack.Id)!.VersionId
                    : await _packs.InstallAsync(pack, progress, cts.Token);
                gameDir = DataPaths.InstanceDir(pack.Id);
            }
            else
            {
                versionId = await new GameInstaller().EnsureVersionAsync(_settings.GameVersion, _settings.Loader, "", progress, cts.Token);
                gameDir = DataPaths.GameRoot;
            }

            var (java, asked) = await FindJavaAsync(GameLauncher.RequiredJavaMajor(versionId), cts.Token);
            if (java == null) throw new OperationCanceledException();
            // The Java dialog took the progress dialog's place, so it comes back.
            if (asked) shown = Ui.ShowAsync(dialog);

            dialog.Report("进服校验", 99, "正版校验与进服握手…");
            try { await LauncherHandshake.SendAsync(cfg, session, cts.Token); }
            catch (LauncherHandshake.BanRejectedException ex)
            {
                await CloseAsync(dialog, shown);
                await ShowBanAsync(ex.Ban, cfg.BanNotice);
                return false;
            }

            var address = cfg.ServerAddress;
            if (_settings.AutoConnect && EndpointSelector.IsAuto(address)) address = (await EndpointSelector.GetAsync()).Address;
            var size = _settings.Resolution.Split('×', 'x');
            var options = new LaunchOptions
            {
                VersionId = versionId, GameDir = gameDir, JavaPath = java.Path, JavaMajor = java.Major,
                MemoryMb = _settings.MemoryMb, Fullscreen = _settings.Fullscreen, JvmArgs = _settings.JvmArgs,
                Width = int.TryParse(size[0].Trim(), out var w) ? w : 1280,
                Height = size.Length > 1 && int.TryParse(size[1].Trim(), out var h) ? h : 720,
                PlayerName = session.Name, Uuid = session.Uuid, AccessToken = session.McAccessToken, Xuid = session.Xuid,
                AutoConnect = _settings.AutoConnect, ServerAddress = _settings.AutoConnect ? address : "",
            };
            await Task.Run(() => GameLauncher.Launch(options, out _));

            _settings.LastLaunchAt = DateTime.Now.ToString("o");
            SettingsStore.Save(_settings);
            Ui.Host?.RefreshStatusUi();
            return true;
        }
        catch (OperationCanceledException)
        {
            Ui.Toast("已取消启动");
            return false;
        }
        finally
        {
            await CloseAsync(dialog, shown);
        }
    }

    /// <summary>
    /// The saved Java when it exists and is new enough, else the lowest fitting one found, else the
    /// Java dialog's choice, which is saved. Null when the dialog is cancelled; Asked says whether
    /// the dialog was shown.
    /// </summary>
    private async Task<(JavaRuntime? Java, bool Asked)> FindJavaAsync(int required, CancellationToken ct)
    {
        if (File.Exists(_settings.JavaPath) && _settings.JavaMajor >= required)
            return (new JavaRuntime(_settings.JavaPath, "", _settings.JavaMajor, "设置"), false);
        var found = await JavaService.FindSuitableAsync(required, ct);
        if (found != null) return (found, false);

        var dialog = new JavaDialogViewModel(required > 0 ? required : 21);
        if (await Ui.ShowAsync(dialog) != 1) return (null, true);
        var chosen = dialog.ResultJavaPath != null
            ? new JavaRuntime(dialog.ResultJavaPath, "", dialog.ResultMajor, "下载")
            : dialog.Selected;
        if (chosen != null)
        {
            _settings.JavaPath = chosen.Path;
            _settings.JavaMajor = chosen.Major;
            SettingsStore.Save(_settings);
        }
        return (chosen, true);
    }

    private static Task ShowBanAsync(BanEntryInfo ban, BanNoticeInfo notice)
    {
        var until = ban.Permanent == true || string.IsNullOrWhiteSpace(ban.Expires)
            ? "永久封禁"
            : "封禁至 " + (DateTime.TryParse(ban.Expires, out var t) ? Fmt.DateTimeText(t) : ban.Expires);
        var reason = string.IsNullOrWhiteSpace(ban.Reason) ? "未说明" : ban.Reason;
        return Ui.ShowAsync(new MessageDialogViewModel
        {
            Title = notice.Title, Subtitle = ban.Name, Glyph = "!",
            Body = (string.IsNullOrWhiteSpace(notice.Intro) ? "" : notice.Intro + "\n\n") + $"原因：{reason}\n{until}",
            LinkText = notice.AppealText, LinkUrl = notice.AppealUrl, PrimaryText = "知道了", ShowClose = false,
        });
    }

    private static async Task CloseAsync(DialogViewModel dialog, Task<int>? shown)
    {
        if (shown == null) return;
        dialog.Close(1);
        await shown;
    }
}
