/*
 * Gathers launcher config, server status and the player's stats into the home page's text fields,
 * world rows, modpack card and announcement. Most of these properties have plain setters.
 * RefreshAsync sets them, and a single RaiseAll in its finally block reports them all, whether the
 * fetches worked or failed. Latency comes from the API until SetRoute supplies a tested route;
 * after that the route's figure or unavailability takes over. LaunchAsync hands the launch to
 * MainViewModel's coordinator and then starts a fresh refresh, while ApplyMock feeds sample data
 * through the same apply methods.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Media;
using JalveLia.Models;
using JalveLia.Services;

namespace JalveLia.ViewModels;

/// <summary>
/// One row of the worlds table; every text field except Name and Kind defaults to a dash for
/// missing data.
/// </summary>
public sealed class WorldRowViewModel
{
    public string Name { get; init; } = "";
    public string Kind { get; init; } = "";
    public string Players { get; init; } = "—";
    public string Day { get; init; } = "—";
    public string Time { get; init; } = "—";
    public string Weather { get; init; } = "—";
    public string Difficulty { get; init; } = "—";
}

public sealed class HomeViewModel : PageViewModel
{
    private readonly ApiClient _api;
    private readonly MainViewModel _main;
    private bool _busy;
    private bool _launching;

    public override string NavTitle => "主页";
    /// <summary>
    /// Read by LaunchCommand's can-execute check and by LaunchAsync, so a second launch is ignored
    /// while one is running.
    /// </summary>
    public bool IsLaunching
    {
        get => _launching;
        private set => Set(ref _launching, value);
    }

    // Server
    public string ServerName { get; private set; } = "云栖";
    public string ServerSubtitle { get; private set; } = "Minecraft 26.3 · 正版服务器";
    public string AddressText { get; private set; } = "自动选路";
    public string VersionChip { get; private set; } = "26.3";
    public string RouteText { get; private set; } = "";
    public string StatusText { get; private set; } = "检测中";
    public bool IsBusy { get => _busy; private set => Set(ref _busy, value); }

    // Stats
    public string OnlineText { get; private set; } = "—";
    public string OnlineSub { get; private set; } = "在线玩家";
    public string MaxText { get; private set; } = "—";
    public string PlaytimeText { get; private set; } = "—";
    public string LatencyText { get; private set; } = "—";
    public string LatencySub { get; private set; } = "当前线路";
    public string UpdatedText { get; private set; } = "尚未刷新";

    // Worlds
    public ObservableCollection<WorldRowViewModel> Worlds { get; } = new();
    public bool WorldsVisible => Worlds.Count > 0;

    // Pack
    public bool PackVisible { get; private set; }
    public bool PackInstalled { get; private set; }
    public string PackName { get; private set; } = "";
    public string PackMeta { get; private set; } = "";
    public string PackStatus { get; private set; } = "";
    public string PackButtonText { get; private set; } = "管理";
    public string LaunchText { get; private set; } = "启动游戏";
    public bool AnnouncementVisible { get; private set; }
    public bool AnnouncementHasLink { get; private set; }
    public string AnnouncementTitle { get; private set; } = "";
    public string AnnouncementBody { get; private set; } = "";
    public string AnnouncementLink { get; private set; } = "";

    public ICommand RefreshCommand { get; }
    public ICommand LaunchCommand { get; }
    public ICommand CopyAddressCommand { get; }
    public ICommand AnnouncementCommand { get; }
    public ICommand PackCommand { get; }

    public HomeViewModel(ApiClient api, MainViewModel main)
    {
        _api = api;
        _main = main;
        RefreshCommand = new AsyncCommand(RefreshAsync);
        LaunchCommand = new AsyncCommand(LaunchAsync, () => !IsLaunching);
        // Copies the displayed text, which is the auto-routing label rather than a host when the
        // address is automatic.
        CopyAddressCommand = new RelayCommand(() => Ui.Copy(AddressText));
        AnnouncementCommand = new RelayCommand(() =>
        {
            if (AnnouncementHasLink) PlatformInfo.OpenUrl(AnnouncementLink);
        });
        PackCommand = new RelayCommand(() => _main.OpenSettings("download"));
    }

    /// <summary>
    /// Keyed on the exact status strings set in ApplyStatus and in the refresh's catch block; the
    /// initial checking text gets the neutral brush.
    /// </summary>
    public IBrush StatusBrush => StatusText switch
    {
        "在线" => Brush.Parse("#1D9A6C"),
        "离线" => Brush.Parse("#D84A4A"),
        _ => Brush.Parse("#8A919E")
    };
    /// <summary>
    /// Arms run in order. An unavailable route comes first, then a dash latency gets the neutral
    /// brush. That arm also catches the untested and server-interface labels, since both come with
    /// a dash, so only the third quality label reaches the last arm.
    /// </summary>
    public IBrush LatencyBrush => LatencySub switch
    {
        "线路不可用" => Brush.Parse("#D84A4A"),
        _ when LatencyText == "—" => Brush.Parse("#8A919E"),
        "线路优秀" => Brush.Parse("#1D9A6C"),
        "线路良好" => Brush.Parse("#C7791A"),
        _ => Brush.Parse("#D84A4A")
    };
    /// <summary>
    /// Starts true so the API latency is used until SetRoute reports a route; it is only read
    /// together with _routeKnown.
    /// </summary>
    private bool _routeAvailable = true;

    public override async Task RefreshAsync()
    {
        if (_main.IsMockMode) return;
        IsBusy = true;
        try
        {
            // Config and status are both awaited before either is applied. If either fetch fails,
            // the displayed fields stay as they were, apart from the offline status and error text
            // set in the catch.
            var cfg = await _main.GetConfigAsync(false);
            var status = await _api.GetStatusAsync();
            ApplyConfig(cfg);
            ApplyStatus(status);
            // When the account isn't found, PlaytimeText keeps the server total set by
            // ApplyStatus, or its previous value.
            var stats = await _api.GetPlayerStatsAsync(_main.Settings.AccountName);
            if (stats.Found) PlaytimeText = Fmt.Duration(stats.PlaytimeSeconds);
            UpdatedText = "更新于 " + DateTime.Now.ToString("HH:mm");
            // The announcement in the live status takes precedence over the config one; only one
            // with a body is shown, otherwise the card is hidden.
            var ann = status.AnnouncementInfo;
            if (ann != null && ann.HasBody) ApplyAnnouncement(ann);
            else if (cfg.Announcement.HasBody) ApplyAnnouncement(cfg.Announcement);
            else AnnouncementVisible = false;
            RaiseAll(nameof(AnnouncementVisible), nameof(AnnouncementTitle),
                nameof(AnnouncementBody), nameof(AnnouncementHasLink), nameof(AnnouncementLink));
        }
        catch (Exception ex)
        {
            StatusText = "离线";
            UpdatedText = "刷新失败：" + ex.Message;
        }
        finally
        {
            IsBusy = false;
            RaiseAll(nameof(ServerName), nameof(ServerSubtitle), nameof(AddressText),
                nameof(VersionChip), nameof(RouteText), nameof(StatusText),
                nameof(OnlineText), nameof(OnlineSub), nameof(MaxText), nameof(PlaytimeText),
                nameof(LatencyText), nameof(LatencySub), nameof(UpdatedText),
                nameof(WorldsVisible), nameof(PackName), nameof(PackMeta), nameof(PackStatus),
                nameof(PackButtonText), nameof(PackVisible), nameof(PackInstalled), nameof(LaunchText),
                nameof(StatusBrush), nameof(LatencyBrush));
        }
    }

    private void ApplyConfig(LauncherConfig cfg)
    {
        if (!string.IsNullOrWhiteSpace(cfg.ServerName)) ServerName = cfg.ServerName;
        // A blank configured address falls back to a built-in host, and an automatic address is
        // then shown as the auto-routing label.
        var addr = string.IsNullOrWhiteSpace(cfg.ServerAddress) ? "mc.server.example" : cfg.ServerAddress;
        AddressText = EndpointSelector.IsAuto(addr) ? "自动选路" : addr;
        var cfgList  = cfg.Modpacks.List;
        // Prefers the first recommended modpack, else the first in the list. With an empty list
        // the pack fields keep their previous values and PackVisible is not reset.
        var pack = cfgList.FirstOrDefault(p => p.Recommended) ?? cfgList.FirstOrDefault();
        if (pack != null)
        {
            PackVisible = true;
            PackName = pack.Name;
            PackMeta = $"Minecraft {pack.McVersion} · {pack.Loader.ToUpperInvariant()} · {pack.Version} · {Fmt.Size(pack.SizeBytes)}";
            var installed = ModpackService.GetInstalled(pack.Id);
            // Installed only when the local copy's version is equivalent to the configured one.
            // For example, installed 1.2 against configured 1.3 gives the update status and an
            // install button; nothing installed gives not-installed.
            PackInstalled = installed != null && VersionCompare.Equivalent(installed.Version, pack.Version);
            PackStatus = PackInstalled ? "已安装" : installed == null ? "未安装" : "有更新";
            PackButtonText = PackInstalled ? "管理" : "安装";
        }
    }

    private void ApplyStatus(ServerStatus status)
    {
        OnlineText = status.PlayersOnline.ToString();
        // With a maximum of 20 and 5 online, OnlineText is "5" and OnlineSub is "/ 20 在线". A zero
        // or negative maximum drops the ratio and shows a dash for MaxText.
        OnlineSub = status.PlayersMax > 0 ? $"/ {status.PlayersMax} 在线" : "在线";
        MaxText = status.PlayersMax > 0 ? status.PlayersMax.ToString() : "—";
        if (status.PlaytimeTotalSeconds > 0) PlaytimeText = Fmt.Duration(status.PlaytimeTotalSeconds);
        ApplyLatency(status.LatencyMs);
        StatusText = status.Online ? "在线" : "离线";
        if (!string.IsNullOrWhiteSpace(status.Version))
            VersionChip = status.Version.Replace("Paper ", "").Replace("Purpur ", "");
        Worlds.Clear();
        foreach (var w in status.Worlds.Take(6))
        {
            // Keys (the environment text when no key is sent) are matched upper-cased. An unknown
            // key shows the raw environment text, or a dash when blank.
            var key = string.IsNullOrWhiteSpace(w.EnvironmentKey) ? w.Environment : w.EnvironmentKey;
            var kind = key.ToUpperInvariant() switch
            {
                "NORMAL" or "OVERWORLD" => "主世界",
                "NETHER" => "下界",
                "THE_END" or "END" => "末地",
                _ => string.IsNullOrWhiteSpace(w.Environment) ? "—" : w.Environment
            };
            Worlds.Add(new WorldRowViewModel
            {
                Name = w.Name,
                Kind = kind,
                Players = w.Players?.ToString() ?? "—",
                Day = w.Day?.ToString() ?? "—",
                Time = string.IsNullOrWhiteSpace(w.Time) ? "—" : w.Time!,
                Weather = string.IsNullOrWhiteSpace(w.Weather) ? "—" : w.Weather!,
                Difficulty = string.IsNullOrWhiteSpace(w.Difficulty) ? "—" : w.Difficulty!
            });
        }
        Raise(nameof(WorldsVisible));
    }

    private void ApplyLatency(double? apiLatencyMs)
    {
        if (_routeKnown && !_routeAvailable)
        {
            LatencyText = "—";
            LatencySub = "线路不可用";
            return;
        }
        // A measured route latency wins over the API value. For example, 46 gives "46 ms" with the
        // excellent label, 250 the good label, and 400 or more the third label.
        double? ping = _routeKnown && _routeLatencyMs.HasValue ? _routeLatencyMs.Value : apiLatencyMs;
        LatencyText = ping.HasValue ? $"{ping.Value:0} ms" : "—";
        LatencySub = ping.HasValue
            ? (ping.Value < 120 ? "线路优秀" : ping.Value < 400 ? "线路良好" : "线路一般")
            : (_routeKnown ? "线路未测速" : "服务器接口");
    }

    private void ApplyAnnouncement(AnnouncementInfo ann)
    {
        AnnouncementVisible = ann.HasBody;
        AnnouncementTitle = string.IsNullOrWhiteSpace(ann.Title) ? "服务器公告" : ann.Title;
        AnnouncementBody = ann.Body;
        AnnouncementLink = ann.LinkUrl;
        // A link counts only when the announcement reports one and also carries link text.
        AnnouncementHasLink = ann.HasLink && !string.IsNullOrWhiteSpace(ann.LinkText);
    }

    public void SetRoute(EndpointSelector.Choice route)
    {
        // Records the route so later status refreshes keep using it; the latency kept is the IPv6
        // figure for an ipv6 route, else the IPv4 one.
        if (route == null) return;
        _routeKnown = true;
        _routeAvailable = route.Available;
        _routeLatencyMs = route.Kind == "ipv6" ? route.Ipv6Ms : route.Ipv4Ms;
        RouteText = route.Detail;
        // Null means no API figure, so a route without a measured latency shows a dash with the
        // untested label.
        ApplyLatency(null);
        RaiseAll(nameof(RouteText), nameof(AddressText), nameof(LatencyText),
            nameof(LatencySub), nameof(LatencyBrush));
    }
    /// <summary>
    /// Set true once a route arrives and not cleared anywhere here, so the API latency is ignored
    /// from then on.
    /// </summary>
    private bool _routeKnown;
    private int? _routeLatencyMs;

    private async Task LaunchAsync()
    {
        // Checked in addition to the command's can-execute test; EnsureCanLaunchAsync can stop the
        // launch before any state changes.
        if (IsLaunching) return;
        if (!await _main.EnsureCanLaunchAsync()) return;
        IsLaunching = true;
        LaunchText = "启动中…";
        Raise(nameof(LaunchText));
        try
        {
            var launched = await _main.Coordinator.LaunchAsync(() => _main.GetConfigAsync(false));
            // Raised here, so it shows until the refresh below brings back the reset text.
            if (launched) { LaunchText = "已启动"; Raise(nameof(LaunchText)); }
        }
        catch (Exception ex)
        {
            await _main.ShowErrorAsync("启动失败", ex.Message);
        }
        finally
        {
            IsLaunching = false;
            LaunchText = "启动游戏";
            // The refresh is not awaited, so the command completes before the server data reloads.
            _ = RefreshAsync();
        }
    }

    public void ApplyMock(LauncherConfig cfg, ServerStatus status)
    {
        // Uses the same apply path as a live refresh, then overrides route, address, update time
        // and playtime with fixed sample values.
        ApplyConfig(cfg);
        ApplyStatus(status);
        ApplyAnnouncement(cfg.Announcement);
        RouteText = "IPv6 直连 · 46ms";
        AddressText = "自动选路";
        UpdatedText = "更新于 20:14";
        PlaytimeText = Fmt.Duration(5280);
        RaiseAll(nameof(AnnouncementVisible), nameof(AnnouncementTitle), nameof(AnnouncementBody),
            nameof(AnnouncementHasLink), nameof(AnnouncementLink),
            nameof(RouteText), nameof(AddressText), nameof(UpdatedText), nameof(PlaytimeText),
            nameof(ServerName), nameof(ServerSubtitle), nameof(VersionChip), nameof(StatusText),
            nameof(OnlineText), nameof(OnlineSub), nameof(MaxText), nameof(LatencyText), nameof(LatencySub),
            nameof(WorldsVisible), nameof(PackName), nameof(PackMeta), nameof(PackStatus), nameof(PackButtonText),
            nameof(PackVisible), nameof(PackInstalled), nameof(StatusBrush), nameof(LatencyBrush));
    }
}
