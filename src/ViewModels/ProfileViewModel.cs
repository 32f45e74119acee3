/*
 * Shows the signed-in account on the profile page: name, UUID, cached skin and cape files, and
 * playtime stats. Nearly every property is computed from _session and _stats, so Reload rebuilds
 * the cape rows and raises all of them. SetSession, RefreshAsync, ApplyMock and the cape and
 * profile commands call it after a successful change. RefreshAsync reloads the saved session,
 * fetches stats for that name and writes name and UUID back into the settings.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Media;
using JalveLia.Models;
using JalveLia.Services;

namespace JalveLia.ViewModels;

public sealed class CapeRowViewModel
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string ImagePath { get; init; } = "";
    /// <summary>
    /// Checks the disk on each read, but the view only rereads it when Reload creates a new row.
    /// </summary>
    public bool HasImage => System.IO.File.Exists(ImagePath);
    public bool IsActive { get; init; }
    public string ActionText => IsActive ? "使用中" : "启用";
    public ICommand? Command { get; init; }
}

public sealed class ProfileViewModel : PageViewModel
{
    private readonly MainViewModel _main;
    private readonly ApiClient _api;
    private AuthSession? _session;
    private PlayerStats _stats = new();

    public override string NavTitle => "个人主页";
    public bool IsLoggedIn => _session?.IsLoggedIn == true;
    public bool NotLoggedIn => !IsLoggedIn;
    public string Name => _session?.Name ?? "未登录";
    public string Uuid => _session?.Uuid ?? "";
    public string UuidShort => string.IsNullOrWhiteSpace(Uuid) ? "—" : Uuid;
    /// <summary>
    /// Avatar and skin share one cached skin path keyed by UUID; both are empty when logged out.
    /// </summary>
    public string AvatarPath => IsLoggedIn ? AuthService.SkinCachePath(Uuid) : "";
    public string SkinPath => IsLoggedIn ? AuthService.SkinCachePath(Uuid) : "";
    public bool HasSkin => IsLoggedIn && System.IO.File.Exists(SkinPath);
    public bool IsSlim => _session?.SkinVariant == "slim";
    /// <summary>
    /// With a session, any variant other than "slim", including none, shows as classic; without
    /// one, a dash.
    /// </summary>
    public string SkinVariant => _session != null
        ? (_session.SkinVariant == "slim" ? "Slim（Alex）" : "Classic（Steve）")
        : "—";
    public string AccountType => IsLoggedIn ? "Microsoft 正版" : "尚未登录";
    /// <summary>
    /// Each stat reads as a dash until a stats lookup reports the player as found.
    /// </summary>
    public string OnlineText => !_stats.Found ? "—" : (_stats.Online ? "在线" : "离线");
    public string TotalText => !_stats.Found ? "—" : Fmt.Duration(_stats.PlaytimeSeconds);
    public string TodayText => !_stats.Found ? "—" : Fmt.Duration(_stats.TodaySeconds);
    public string WeekText => !_stats.Found ? "—" : Fmt.Duration(_stats.WeekSeconds);
    public string FirstText => !_stats.Found ? "—" : Fmt.ShortDate(_stats.FirstPlayed);
    /// <summary>
    /// A saved launch time that doesn't parse is treated as now and formatted relative to the
    /// current moment.
    /// </summary>
    public string LastLaunchText => !string.IsNullOrWhiteSpace(_main.Settings.LastLaunchAt)
        ? Fmt.Relative(DateTime.TryParse(_main.Settings.LastLaunchAt, out var dt) ? dt : DateTime.Now)
        : "从未启动";
    public bool HasCapes => Capes.Count > 0;
    /// <summary>
    /// Only true when logged in, so a logged-out page shows neither the cape list nor the no-capes
    /// message.
    /// </summary>
    public bool NoCapes => IsLoggedIn && Capes.Count == 0;

    public ObservableCollection<CapeRowViewModel> Capes { get; } = new();

    public ICommand LoginCommand { get; }
    public ICommand LogoutCommand { get; }
    public ICommand RefreshCommand { get; }
    public ICommand CopyUuidCommand { get; }
    public ICommand RefreshProfileCommand { get; }
    public ICommand HideCapeCommand { get; }

    public ProfileViewModel(MainViewModel main, ApiClient api)
    {
        _main = main;
        _api = api;
        LoginCommand = new AsyncCommand(() => _main.LoginAsync());
        LogoutCommand = new AsyncCommand(() => _main.LogoutAsync());
        RefreshCommand = new AsyncCommand(RefreshAsync);
        CopyUuidCommand = new RelayCommand(() => Ui.Copy(Uuid));
        // An empty id hides the active cape.
        HideCapeCommand = new AsyncCommand(() => UseCapeAsync(""));
        // Does nothing without a session; failures become a toast instead of propagating.
        RefreshProfileCommand = new AsyncCommand(async () =>
        {
            if (_session == null) return;
            try
            {
                await AuthService.Shared.RefreshProfileAsync(_session);
                Ui.Toast("资料已刷新");
                Reload();
            }
            catch (Exception ex) { Ui.Toast("刷新资料失败：" + ex.Message); }
        });
    }

    public void SetSession(AuthSession? session)
    {
        _session = session;
        Reload();
    }

    public void Reload()
    {
        Capes.Clear();
        if (_session != null)
        {
            foreach (var cape in _session.Capes)
            {
                // Copied to a local so each row's command captures its own cape id.
                var id = cape.Id;
                Capes.Add(new CapeRowViewModel
                {
                    Id = cape.Id,
                    Name = cape.Name,
                    ImagePath = AuthService.CapeCachePath(cape.Id),
                    IsActive = cape.Active,
                    Command = new AsyncCommand(() => UseCapeAsync(id))
                });
            }
        }
        RaiseAll(nameof(IsLoggedIn), nameof(NotLoggedIn), nameof(Name), nameof(Uuid),
            nameof(UuidShort), nameof(AvatarPath), nameof(SkinPath), nameof(HasSkin),
            nameof(IsSlim), nameof(SkinVariant),
            nameof(AccountType), nameof(OnlineText), nameof(TotalText), nameof(TodayText),
            nameof(WeekText), nameof(FirstText), nameof(LastLaunchText), nameof(HasCapes), nameof(NoCapes));
    }

    /// <summary>
    /// The list is rebuilt from the session after the auth service call, so the active flags shown
    /// are whatever that call left in the session's capes.
    /// </summary>
    private async Task UseCapeAsync(string id)
    {
        if (_session == null) return;
        try
        {
            await AuthService.Shared.SetCapeAsync(_session, id);
            Reload();
            Ui.Toast("披风已切换，重新进入服务器后生效");
        }
        catch (Exception ex) { Ui.Toast(ex.Message); }
    }

    public override async Task RefreshAsync()
    {
        if (_main.IsMockMode) { Reload(); return; }
        // A saved session replaces the current one; if none is saved, the in-memory session is
        // kept.
        _session = AuthService.Shared.LoadSaved() ?? _session;
        // Without a session, stats are looked up by the account name stored in settings.
        _stats = await _api.GetPlayerStatsAsync(_session?.Name ?? _main.Settings.AccountName);
        _main.Settings.AccountName = _session?.Name ?? _main.Settings.AccountName;
        _main.Settings.AccountUuid = _session?.Uuid ?? _main.Settings.AccountUuid;
        Reload();
        _main.RefreshSidebarAccount();
    }

    /// <summary>
    /// Sets session and stats directly; in mock mode RefreshAsync only calls Reload, so these
    /// values persist.
    /// </summary>
    public void ApplyMock(AuthSession session, PlayerStats stats)
    {
        _session = session;
        _stats = stats;
        Reload();
    }
}
