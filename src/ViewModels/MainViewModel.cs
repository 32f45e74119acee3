/*
 * Shell view model that owns the API, modpack and launch services and the five sidebar pages. It
 * switches pages through SelectedIndex and keeps a single modal dialog slot whose result callers
 * can await. It also shows timed toasts and caches the server config for two minutes, with a disk
 * copy and built-in defaults as fallbacks. InitializeAsync runs startup in order: theme, saved
 * session, forced config fetch, version gate, page refreshes, announcement, update check, and
 * finally the 30-second status timer. Mock mode, set by an environment variable or ApplyMock,
 * skips network refreshes and shows in-memory demo data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using JalveLia.Models;
using JalveLia.Services;

namespace JalveLia.ViewModels;

public sealed class MainViewModel : ObservableObject, IUiHost
{
    public LauncherSettings Settings { get; }
    public ApiClient Api { get; }
    public ModpackService Packs { get; }
    public LaunchCoordinator Coordinator { get; }

    public HomeViewModel Home { get; }
    public ProfileViewModel Profile { get; }
    public SettingsViewModel SettingsPage { get; }
    public ChangelogViewModel Changelog { get; }
    public AboutViewModel About { get; }
    public IReadOnlyList<PageViewModel> Pages { get; }

    public ICommand SelectPageCommand { get; }
    public ICommand UpdateCommand { get; }
    public ICommand OpenAnnouncementCommand { get; }

    private PageViewModel _currentPage;
    public PageViewModel CurrentPage { get => _currentPage; private set => Set(ref _currentPage, value); }

    private int _selectedIndex;
    public int SelectedIndex
    {
        get => _selectedIndex;
        set
        {
            // Out-of-range indices are clamped to the five pages, so 9 selects About (4) and -1
            // selects Home (0).
            var v = Math.Clamp(value, 0, Pages.Count - 1);
            // Set returns false for the current index, so selecting the page that is already open
            // neither notifies nor refreshes.
            if (Set(ref _selectedIndex, v))
            {
                CurrentPage = Pages[v];
                RaiseAll(nameof(IsHomeSelected), nameof(IsProfileSelected), nameof(IsChangelogSelected),
                    nameof(IsSettingsSelected), nameof(IsAboutSelected));
                // The page refresh is started but not awaited, so the setter returns immediately
                // while data loads.
                if (!IsMockMode) _ = Pages[v].RefreshAsync();
            }
        }
    }
    /// <summary>
    /// These indices follow the order of the Pages array built in the constructor; reordering that
    /// array also changes OpenSettings, which selects index 3.
    /// </summary>
    public bool IsHomeSelected => SelectedIndex == 0;
    public bool IsProfileSelected => SelectedIndex == 1;
    public bool IsChangelogSelected => SelectedIndex == 2;
    public bool IsSettingsSelected => SelectedIndex == 3;
    public bool IsAboutSelected => SelectedIndex == 4;

    private string _accountName = "未登录";
    public string AccountName { get => _accountName; private set => Set(ref _accountName, value); }

    private string _accountSubtitle = "登录 Microsoft 账户";
    public string AccountSubtitle { get => _accountSubtitle; private set => Set(ref _accountSubtitle, value); }

    private string _avatarPath = "";
    public string AvatarPath { get => _avatarPath; private set => Set(ref _avatarPath, value); }

    private bool _hasAvatar;
    public bool HasAvatar { get => _hasAvatar; private set => Set(ref _hasAvatar, value); }

    private DialogViewModel? _dialog;
    public DialogViewModel? Dialog
    {
        get => _dialog;
        private set { if (Set(ref _dialog, value)) Raise(nameof(HasDialog)); }
    }
    public bool HasDialog => Dialog != null;

    private string _toastText = "";
    public string ToastText { get => _toastText; private set => Set(ref _toastText, value); }

    private bool _hasToast;
    public bool HasToast { get => _hasToast; private set => Set(ref _hasToast, value); }

    private bool _isUpdateVisible;
    public bool IsUpdateVisible { get => _isUpdateVisible; private set => Set(ref _isUpdateVisible, value); }

    private string _updateText = "";
    public string UpdateText { get => _updateText; private set => Set(ref _updateText, value); }

    private bool _launchBlocked;
    public bool IsLaunchBlocked { get => _launchBlocked; private set => Set(ref _launchBlocked, value); }

    public Window? Window { get; set; }
    public string VersionLabel => "v" + PlatformInfo.AppVersion + " · macOS";
    /// <summary>
    /// Set only when the variable is exactly "1"; ApplyMock also switches it on later.
    /// </summary>
    public bool IsMockMode { get; private set; } = Environment.GetEnvironmentVariable("BRAVELIO_MOCK") == "1";
    public string DataHint => DataPaths.Root;

    /// <summary>
    /// The last config obtained, and when it was stored. GetConfigAsync treats it as fresh for two
    /// minutes.
    /// </summary>
    private LauncherConfig? _config;
    private DateTime _configAt;

    private readonly DispatcherTimer _toastTimer;
    private readonly DispatcherTimer _statusTimer;
    /// <summary>
    /// Keeps timer ticks and manual status refreshes from running Home.RefreshAsync on top of each
    /// other.
    /// </summary>
    private bool _refreshing;

    public MainViewModel(LauncherSettings settings)
    {
        Settings = settings;
        Api = new ApiClient();
        Packs = new ModpackService();
        Coordinator = new LaunchCoordinator(Api, Packs, settings);

        Home = new HomeViewModel(Api, this);
        Profile = new ProfileViewModel(this, Api);
        SettingsPage = new SettingsViewModel(this, settings);
        Changelog = new ChangelogViewModel(this);
        About = new AboutViewModel(this);
        // The array order defines the navigation indices used by SelectedIndex and the Is…Selected
        // properties.
        Pages = new PageViewModel[] { Home, Profile, Changelog, SettingsPage, About };
        // Sets the field directly so construction raises no change notification and starts no
        // refresh; _selectedIndex is already 0, which matches Home.
        _currentPage = Home;

        // A null or unconvertible command parameter reaches the lambda as null and selects Home.
        SelectPageCommand = new RelayCommand<int?>(i => SelectedIndex = i ?? 0);
        UpdateCommand = new AsyncCommand(() => CheckUpdateAsync(manual: true));
        OpenAnnouncementCommand = new RelayCommand(() => { });

        _ = SettingsPage.RefreshAsync();

        // A toast hides 2.8 s after the most recent Toast call, because each call restarts this
        // timer.
        _toastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2.8) };
        _toastTimer.Tick += (_, _) => { _toastTimer.Stop(); HasToast = false; };

        // Created here but started only in InitializeAsync's finally block, so periodic status
        // refreshes begin after startup, whether or not it succeeded.
        _statusTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        _statusTimer.Tick += async (_, _) => await RefreshStatusSafeAsync();

        RefreshSidebarAccount();
    }

    // ============================================================ 生命周期

    public async Task InitializeAsync()
    {
        ApplyTheme(Settings.Theme);
        var session = AuthService.Shared.LoadSaved();
        Profile.SetSession(session);
        RefreshSidebarAccount();

        // Any exception from the config, dialogs or page refreshes skips the remaining startup
        // steps and becomes a toast.
        try
        {
            // force bypasses the two-minute cache so startup always tries the server first.
            var cfg = await GetConfigAsync(force: true);
            var gate = new UpdateService().EvaluateGate(cfg);
            IsLaunchBlocked = gate.Blocked;
            if (gate.Blocked)
            {
                var dlg = new MessageDialogViewModel
                {
                    Title = "需要更新启动器",
                    Subtitle = $"当前版本 {PlatformInfo.AppVersion} 低于服务器要求的 {gate.Required}。",
                    Body = "请下载新的 macOS 安装包后再启动游戏。旧版本已停止提供进服校验。",
                    Glyph = "!",
                    PrimaryText = "前往下载",
                    SecondaryText = "退出",
                    ShowClose = false,
                    LinkText = "打开发布页",
                    LinkUrl = UpdateService.ReleasesUrl
                };
                // A result of 1 opens the download URL and startup continues with launching still
                // blocked; any other result shuts the application down.
                var r = await ShowDialogAsync(dlg);
                if (r == 1) PlatformInfo.OpenUrl(gate.DownloadUrl);
                else Shutdown();
            }

            await Home.RefreshAsync();
            // A failed route lookup is ignored so it cannot abort the rest of startup.
            try { Home.SetRoute(await EndpointSelector.GetAsync(false)); } catch { }
            await Profile.RefreshAsync();
            await Changelog.RefreshAsync();
            await SettingsPage.RefreshAsync();

            if (cfg.Announcement.HasBody)
            {
                // The announcement is shown once per key. It is marked only after its dialog
                // closes, so quitting while it is open shows it again next time.
                var key = AnnouncementGate.BuildKey(cfg.Announcement);
                if (!AnnouncementGate.IsConfirmed(key))
                {
                    var dlg = new MessageDialogViewModel
                    {
                        Title = string.IsNullOrWhiteSpace(cfg.Announcement.Title) ? "服务器公告" : cfg.Announcement.Title,
                        Subtitle = "来自繁花梦服务器",
                        Body = cfg.Announcement.Body,
                        Glyph = "!",
                        Badge = cfg.Announcement.Level == "warn" ? "重要" : null,
                        PrimaryText = "知道了",
                        LinkText = cfg.Announcement.HasLink ? cfg.Announcement.LinkText : null,
                        LinkUrl = cfg.Announcement.LinkUrl,
                        ScrollBody = cfg.Announcement.Body.Length > 260
                    };
                    await ShowDialogAsync(dlg);
                    AnnouncementGate.MarkConfirmed(key, cfg.Announcement);
                }
            }
            // The config fetched above is passed in, so the update check does not fetch again.
            await CheckUpdateAsync(manual: false, config: cfg);
        }
        catch (Exception ex)
        {
            Toast("初始化遇到问题：" + ex.Message);
        }
        finally
        {
            _statusTimer.Start();
        }
    }

    // ============================================================ 配置

    public async Task<LauncherConfig> GetConfigAsync(bool force = false)
    {
        // Demo mode never fetches. Yielding lets ApplyMock, which runs right after construction,
        // store its config before the settings page's first read.
        if (IsMockMode) { await Task.Yield(); return _config ?? new LauncherConfig(); }
        // Example: config fetched at 10:00:00 is returned as is at 10:01:30, while a call at
        // 10:02:01 (or any forced call) fetches again.
        if (!force && _config != null && DateTime.Now - _configAt < TimeSpan.FromMinutes(2))
            return _config;
        try
        {
            var cfg = await Api.GetConfigAsync();
            // Blank name and address are filled with defaults before the config is cached in
            // memory and on disk.
            if (string.IsNullOrWhiteSpace(cfg.ServerName)) cfg.ServerName = "telberix";
            if (string.IsNullOrWhiteSpace(cfg.ServerAddress)) cfg.ServerAddress = "mcfhm.example";
            _config = cfg;
            _configAt = DateTime.Now;
            // A failed disk write is ignored; the fetched config is still returned.
            try
            {
                Directory.CreateDirectory(DataPaths.Config);
                await File.WriteAllTextAsync(Path.Combine(DataPaths.Config, "config-cache.json"),
                    JsonSerializer.Serialize(cfg, JsonOptions.Indented));
            }
            catch { }
            return cfg;
        }
        catch
        {
            // Fallback order is the in-memory config even if stale, then the disk copy, then
            // built-in defaults. Each fallback resets _configAt, so the server is not asked again
            // for two minutes unless force is set.
            if (_config != null) return _config;
            try
            {
                var cache = Path.Combine(DataPaths.Config, "config-cache.json");
                if (File.Exists(cache))
                {
                    var cached = JsonSerializer.Deserialize<LauncherConfig>(await File.ReadAllTextAsync(cache));
                    if (cached != null) { _config = cached; _configAt = DateTime.Now; return cached; }
                }
            }
            catch { }
            _config = new LauncherConfig { ServerName = "telberix", ServerAddress = "mcfhm.example" };
            _configAt = DateTime.Now;
            return _config;
        }
    }

    /// <summary>
    /// Uses the cached config when it is fresh. When the gate blocks, it returns false whatever
    /// button is pressed; the dialog only offers the download.
    /// </summary>
    public async Task<bool> EnsureCanLaunchAsync()
    {
        var cfg = await GetConfigAsync();
        var gate = new UpdateService().EvaluateGate(cfg);
        if (!gate.Blocked) return true;
        IsLaunchBlocked = true;
        var dlg = new MessageDialogViewModel
        {
            Title = "需要更新启动器",
            Subtitle = $"当前版本 {PlatformInfo.AppVersion} 低于服务器要求的 {gate.Required}。",
            Body = "请下载新的 macOS 安装包后再启动游戏。",
            Glyph = "!",
            PrimaryText = "前往下载",
            SecondaryText = "取消",
            LinkText = "打开发布页",
            LinkUrl = UpdateService.ReleasesUrl
        };
        if (await ShowDialogAsync(dlg) == 1) PlatformInfo.OpenUrl(gate.DownloadUrl);
        return false;
    }

    // ============================================================ 账户

    public async Task LoginAsync()
    {
        // A null session means login did not complete, and nothing changes.
        var session = await Coordinator.LoginAsync();
        if (session == null) return;
        Profile.SetSession(session);
        RefreshSidebarAccount();
        await Profile.RefreshAsync();
    }

    public async Task LogoutAsync()
    {
        // The user must confirm first; declining leaves the session untouched.
        if (!await Ui.ConfirmAsync("退出登录", "退出后需要重新登录 Microsoft 账户才能进入服务器。存档与设置会保留。", "退出登录", "取消"))
            return;
        AuthService.Shared.Logout();
        Profile.SetSession(null);
        RefreshSidebarAccount();
        Toast("已退出登录");
    }

    // ============================================================ 整合包

    public async Task InstallPackWithUiAsync(ModpackInfo pack)
    {
        var dialog = new ProgressDialogViewModel
        {
            Title = "安装整合包",
            Subtitle = $"{pack.Name} {pack.Version} · Minecraft {pack.McVersion}",
            Stage = "连接下载源…"
        };
        using var cts = new CancellationTokenSource();
        // Cancelling in the dialog cancels the token passed to InstallAsync, which surfaces as the
        // OperationCanceledException handled below.
        dialog.CancelRequested += () => cts.Cancel();
        // The dialog task is not awaited yet, so the install runs while the dialog is open.
        var dialogTask = ShowDialogAsync(dialog);
        try
        {
            // Progress<T> posts each report to the synchronization context that is current when it
            // is created.
            var progress = new Progress<GameInstallProgress>(p => dialog.Report(p));
            await Packs.InstallAsync(pack, progress, cts.Token);
            // Each outcome closes the progress dialog and awaits its task before any toast or
            // error dialog, so the progress dialog is gone first.
            dialog.Close(1);
            await dialogTask;
            Toast(pack.Name + " 已安装");
            await Home.RefreshAsync();
            await SettingsPage.RefreshAsync();
        }
        catch (OperationCanceledException)
        {
            dialog.Close(0);
            await dialogTask;
            Toast("已取消安装");
        }
        catch (Exception ex)
        {
            dialog.Close(0);
            await dialogTask;
            await ShowErrorAsync("安装失败", ex.Message);
        }
    }

    // ============================================================ 启动器更新

    public async Task CheckUpdateAsync(bool manual, LauncherConfig? config = null)
    {
        // If there is no update, the banner is hidden, with a toast only for a manual check. For
        // an automatic, unforced update, the banner and a toast are shown. For a manual check or a
        // forced update, the banner is shown and then the update dialog.
        var cfg = config ?? await GetConfigAsync();
        var svc = new UpdateService();
        var result = svc.Check(cfg);
        if (!result.HasUpdate)
        {
            IsUpdateVisible = false;
            if (manual) Toast("已经是最新版本");
            return;
        }
        UpdateText = "发现新版本 v" + result.Latest;
        IsUpdateVisible = true;
        if (!manual && !result.Forced)
        {
            Toast("发现新版本 v" + result.Latest);
            return;
        }
        await svc.ShowManualUpdateAsync(result);
    }

    public async Task ShowErrorAsync(string title, string message)
    {
        await ShowDialogAsync(new MessageDialogViewModel
        {
            Title = title,
            Body = message,
            Glyph = "!",
            PrimaryText = "知道了",
            ShowClose = false
        });
    }

    /// <summary>
    /// Selecting index 3 also starts the settings refresh (outside mock mode) before the section is
    /// set.
    /// </summary>
    public void OpenSettings(string section)
    {
        SelectedIndex = 3;
        SettingsPage.SetSection(section);
    }

    /// <summary>
    /// Any value other than "light" or "dark" follows the system theme. Nothing changes when no
    /// Application is current.
    /// </summary>
    public void ApplyTheme(string theme)
    {
        if (Avalonia.Application.Current is { } app)
            app.RequestedThemeVariant = theme switch
            {
                "light" => ThemeVariant.Light,
                "dark" => ThemeVariant.Dark,
                _ => ThemeVariant.Default
            };
    }

    public void RefreshSidebarAccount()
    {
        // Mock mode returns early so the demo account set by ApplyMock is not overwritten by the
        // saved session.
        if (IsMockMode) return;
        var session = AuthService.Shared.LoadSaved();
        if (session?.IsLoggedIn == true)
        {
            AccountName = session.Name;
            AccountSubtitle = "Microsoft 正版";
            // The path is exposed even when the skin file is absent; HasAvatar tells the view
            // whether the file exists yet.
            var path = AuthService.SkinCachePath(session.Uuid);
            AvatarPath = path;
            HasAvatar = File.Exists(path);
        }
        else
        {
            AccountName = "未登录";
            AccountSubtitle = "登录 Microsoft 账户";
            AvatarPath = "";
            HasAvatar = false;
        }
        // Runs for both signed-in and signed-out states, so the profile page reloads as well.
        Profile.Reload();
    }

    // ============================================================ 弹窗 / Toast

    public Task<int> ShowDialogAsync(DialogViewModel dialog)
    {
        // There is one dialog slot, so a new dialog replaces the visible one. The earlier task
        // stays pending until that dialog closes, and the Dialog == dialog check then leaves the
        // newer dialog in place.
        var tcs = new TaskCompletionSource<int>();
        // Declared first so the lambda can remove itself; the handler runs at most once per
        // dialog.
        Action<int> handler = null!;
        handler = result =>
        {
            dialog.CloseRequested -= handler;
            // Posting to the UI thread lets a close be requested from any thread. TrySetResult
            // ignores a second completion.
            Dispatcher.UIThread.Post(() =>
            {
                if (Dialog == dialog) Dialog = null;
                tcs.TrySetResult(result);
            });
        };
        dialog.CloseRequested += handler;
        Dialog = dialog;
        return tcs.Task;
    }

    public void Toast(string message)
    {
        // Posted so background work can call it. A new message replaces the current one and
        // restarts the 2.8 s hide timer.
        Dispatcher.UIThread.Post(() =>
        {
            ToastText = message;
            HasToast = true;
            _toastTimer.Stop();
            _toastTimer.Start();
        });
    }

    public void Shutdown()
    {
        // Only a classic desktop lifetime is shut down; under any other lifetime the call does
        // nothing.
        if (Avalonia.Application.Current?.ApplicationLifetime
            is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime lifetime)
            lifetime.Shutdown();
    }

    public async Task<string?> PickJavaExecutableAsync()
    {
        // Returns null when there is no window or storage provider, when the picker is cancelled,
        // or when the chosen file has no local path.
        if (Window?.StorageProvider == null) return null;
        var files = await Window.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "选择 Java 可执行文件",
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("Java 可执行文件") { Patterns = new[] { "java" } },
                new FilePickerFileType("所有文件") { Patterns = new[] { "*" } }
            }
        });
        return files.FirstOrDefault()?.TryGetLocalPath();
    }

    public void RefreshAccountUi() => RefreshSidebarAccount();

    public void RefreshStatusUi() => _ = RefreshStatusSafeAsync();

    public void SetAlwaysOnTop(bool topmost)
    {
        if (Window != null) Window.Topmost = topmost;
    }

    private async Task RefreshStatusSafeAsync()
    {
        // Skipped in mock mode or while a refresh is already running. Errors are swallowed so a
        // failing timer tick does not crash the app.
        if (IsMockMode || _refreshing) return;
        _refreshing = true;
        try { await Home.RefreshAsync(); }
        catch { }
        finally { _refreshing = false; }
    }

    // ============================================================ Mock

    public void ApplyMock()
    {
        // Writes demo values into the shared Settings object and fills every page from in-memory
        // objects; no network call is made.
        IsMockMode = true;
        // Stored as a round-trip ("o") string two hours before now.
        Settings.LastLaunchAt = DateTime.Now.AddHours(-2).ToString("o");
        Settings.AccountName = "QuasaTia";
        Settings.JavaMajor = 21;
        Settings.JavaPath = "";
        About.SetMockMac();

        var theme = Environment.GetEnvironmentVariable("BRAVELIO_MOCK_THEME");
        ApplyTheme(string.IsNullOrEmpty(theme) ? "light" : theme);

        var config = new LauncherConfig
        {
            ServerName = "telberix",
            ServerAddress = "mcfhm.example",
            MinLauncherVersion = "1.4.0",
            Announcement = new AnnouncementInfo
            {
                Enabled = true,
                Title = "telberix 1.4.0 已上线",
                Level = "info",
                Body = "四端统一完成：Windows、Android、iOS 与 macOS 共用同一套账号、线路与封禁策略。首次进入请预留约 40 分钟下载整合包。",
                LinkText = "查看更新日志",
                LinkUrl = "https://ds.mcfhm.example"
            },
            Modpacks = new ModpackManifest
            {
                Default = "fanhua",
                List =
                {
                    new ModpackInfo
                    {
                        Id = "fanhua", Name = "繁花梦整合包", McVersion = "26.3", Loader = "fabric",
                        LoaderVersion = "0.17.3", Version = "1.0.0", SizeBytes = 44_564_480, Recommended = true
                    }
                }
            }
        };
        var status = new ServerStatus
        {
            Online = true,
            Version = "26.3",
            PlayersOnline = 12,
            PlayersMax = 30,
            LatencyMs = 46,
            PlaytimeTotalSeconds = 5280,
            Worlds =
            {
                new WorldStatus { Name = "world", Environment = "overworld", Players = 9, Day = 318, Time = "清晨", Weather = "晴", Difficulty = "困难" },
                new WorldStatus { Name = "world_nether", Environment = "nether", Players = 2, Day = 318, Time = "夜晚", Weather = "—", Difficulty = "困难" },
                new WorldStatus { Name = "world_the_end", Environment = "the_end", Players = 1, Day = 318, Time = "—", Weather = "—", Difficulty = "困难" }
            }
        };
        var session = new AuthSession
        {
            Name = "QuasaTia",
            Uuid = "7c1f0e2d9a4b4f6c8d3e5a1b2c3d4e5f",
            Xuid = "2535400000000000",
            McAccessToken = "mock",
            RefreshToken = "mock",
            SkinVariant = "classic",
            Capes =
            {
                new CapeInfo { Id = "mock-cape", Name = "telberix · 2026", Url = "", Active = true }
            }
        };
        var stats = new PlayerStats
        {
            Found = true,
            Name = "QuasaTia",
            Online = true,
            PlaytimeSeconds = 88200,
            TodaySeconds = 5400,
            WeekSeconds = 23400,
            FirstPlayed = new DateTime(2025, 8, 16)
        };

        // Stored as if freshly fetched, so later GetConfigAsync calls in mock mode return this
        // config.
        _config = config;
        _configAt = DateTime.Now;
        Home.ApplyMock(config, status);
        Profile.ApplyMock(session, stats);
        Changelog.LoadMock();
        SettingsPage.Reload();
        AccountName = session.Name;
        AccountSubtitle = "Microsoft 正版";
        AvatarPath = AuthService.SkinCachePath(session.Uuid);
        HasAvatar = File.Exists(AvatarPath);
        UpdateText = "发现新版本 v1.4.0";
        // The update text is prepared, but the banner stays hidden.
        IsUpdateVisible = false;
    }
}
