/*
 * Backs two pages, an about page and a settings page, with view models that read from and write to
 * one shared LauncherSettings object held through MainViewModel. AboutViewModel only reads. It
 * formats version, system, paths, Java and memory, and builds a multi-line diagnostics text, which
 * the settings page also copies through _main.About. SettingsViewModel copies the settings into
 * backing fields in LoadFromSettings while _loading is set. After that, each property setter
 * writes its value back into the settings object and persists it through SettingsStore. The Java
 * list, modpack rows and cache size are filled by fire-and-forget tasks started in the constructor
 * and refreshed again by RefreshAsync.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using JalveLia.Models;
using JalveLia.Services;

namespace JalveLia.ViewModels
{
    /// <summary>
    /// Values are computed on each read, so a binding only shows new settings after RefreshAsync
    /// raises the matching property names.
    /// </summary>
    public sealed class AboutViewModel : PageViewModel
    {
        private readonly MainViewModel _main;
        /// <summary>
        /// Once SetMockMac sets this, nothing here clears it. Build, OsText, DataPath, GamePath,
        /// JavaPath and three diagnostics lines then return fixed macOS strings instead of real
        /// machine data.
        /// </summary>
        private bool _mockMac;

        public override string NavTitle => "关于";

        public string Version => PlatformInfo.AppVersion;
        public string Build => _mockMac ? $"{PlatformInfo.AppVersion} · macOS arm64" : PlatformInfo.BuildLabel;
        public string OsText => _mockMac ? "macOS 15.1 · Apple Silicon"
            : (PlatformInfo.IsMac ? $"macOS · {PlatformInfo.ArchLabel}"
                : (PlatformInfo.IsWindows ? $"Windows · {PlatformInfo.ArchLabel}" : $"Linux · {PlatformInfo.ArchLabel}"));
        public string DataPath => _mockMac ? "~/Library/Application Support/BravelioLauncher" : DataPaths.Root;
        public string GamePath => _mockMac ? "~/Library/Application Support/BravelioLauncher/minecraft" : DataPaths.GameRoot;
        /// <summary>
        /// A blank or whitespace-only saved path shows the automatic-selection text instead of an
        /// empty line.
        /// </summary>
        public string JavaPath => _mockMac ? "自动选择（Adoptium 21）"
            : (string.IsNullOrWhiteSpace(_main.Settings.JavaPath) ? "自动选择" : _main.Settings.JavaPath);
        public string MemoryText => $"{_main.Settings.MemoryMb} MB · Minecraft {_main.Settings.McVersion}";
        public string McVersion => $"Minecraft {_main.Settings.McVersion} · {_main.Settings.Loader.ToUpperInvariant()}";

        public ICommand OpenDataCommand { get; }
        public ICommand OpenGameCommand { get; }
        public ICommand CopyDiagCommand { get; }
        public ICommand CheckUpdateCommand { get; }
        public ICommand OpenSiteCommand { get; }
        public ICommand OpenReleasesCommand { get; }
        public ICommand OpenCommunityCommand { get; }

        public AboutViewModel(MainViewModel main)
        {
            _main = main;
            OpenDataCommand = new RelayCommand(() => PlatformInfo.OpenPath(DataPaths.Root));
            OpenGameCommand = new RelayCommand(() => PlatformInfo.OpenPath(DataPaths.GameRoot));
            // Diagnostics runs at click time, so the copied text reflects the settings at that
            // moment, not at construction.
            CopyDiagCommand = new RelayCommand(() => Ui.Copy(Diagnostics()));
            CheckUpdateCommand = new AsyncCommand(() => _main.CheckUpdateAsync(manual: true));
            OpenSiteCommand = new RelayCommand(() => PlatformInfo.OpenUrl("https://site.example"));
            OpenReleasesCommand = new RelayCommand(() => PlatformInfo.OpenUrl("https://github.com/example-user/BravelioLauncher/releases"));
            OpenCommunityCommand = new RelayCommand(() => PlatformInfo.OpenUrl("https://community.example"));
        }

        /// <summary>
        /// No change notification is raised here, so bound values switch to the mock strings only
        /// after the next RefreshAsync.
        /// </summary>
        public void SetMockMac() => _mockMac = true;

        /// <summary>
        /// Saved auth is loaded again on every call. Each of the nine entries becomes one line,
        /// joined with the platform newline. In mock mode the account line is built from
        /// _main.AccountName instead of AuthService diagnostics.
        /// </summary>
        public string Diagnostics()
        {
            var auth = AuthService.Shared.LoadSaved();
            var os = _mockMac ? "macOS 15.1 / arm64" : $"{Environment.OSVersion.VersionString} / {PlatformInfo.ArchLabel}";
            var java = _mockMac ? "21 / 自动选择" : $"{_main.Settings.JavaMajor} / {_main.Settings.JavaPath}";
            var account = _mockMac ? $"{_main.AccountName}（Microsoft 正版）" : AuthService.Shared.Diagnostics(auth);
            var lines = new[]
            {
                $"繁花梦启动器 {PlatformInfo.AppVersion} (macOS)",
                $"构建: {Build}",
                $"系统: {os}",
                $"物理内存: {PlatformInfo.TotalPhysicalMb()} MB",
                $"Java: {java}",
                $"内存: {_main.Settings.MemoryMb} MB",
                $"服务器: {_main.Settings.McVersion} / {_main.Settings.Loader}",
                $"数据目录: {DataPath}",
                $"账户: {account}",
            };
            return string.Join(Environment.NewLine, lines);
        }

        /// <summary>
        /// Rebuilt on each read, including a fresh auth load, so it changes on screen only when
        /// RefreshAsync raises it.
        /// </summary>
        public string DiagnosticsText => Diagnostics();

        public override Task RefreshAsync()
        {
            // Version is not in this list, so it keeps whatever value the binding first read.
            RaiseAll(nameof(JavaPath), nameof(MemoryText), nameof(McVersion), nameof(Build), nameof(OsText),
                nameof(DataPath), nameof(GamePath), nameof(DiagnosticsText));
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Every setter follows the same pattern: Set returns false for an unchanged value and the
    /// method stops. Otherwise the value is mirrored into _settings, side effects run, and Save
    /// persists unless _loading is set.
    /// </summary>
    public sealed class SettingsViewModel : PageViewModel
    {
        private readonly MainViewModel _main;
        private readonly LauncherSettings _settings;
        /// <summary>
        /// Section index 0 to 3: 0 launch, 1 download, 2 ui, 3 tools. The Is*Section flags compare
        /// against it.
        /// </summary>
        private int _section;
        /// <summary>
        /// True while fields are rewritten from settings or from a Java scan. Save,
        /// ApplyJavaSelection and the SelectedJavaIndex setter do nothing during that time.
        /// </summary>
        private bool _loading;
        /// <summary>
        /// Index into JavaOptions. 0 is the automatic entry, and n ≥ 1 maps to JavaRuntimes[n - 1].
        /// </summary>
        private int _selectedJavaIndex;
        private double _memory;
        private int _selectedResolution;
        private bool _fullscreen;
        private bool _autoConnect;
        private string _jvmArgs = "";
        private bool _optimizeMemory;
        private int _themeIndex;
        private bool _reduceMotion;
        private bool _alwaysOnTop;
        private int _sourceIndex;
        private string _cacheSize = "—";

        public override string NavTitle => "设置";

        public bool IsLaunchSection => _section == 0;
        public bool IsDownloadSection => _section == 1;
        public bool IsUiSection => _section == 2;
        public bool IsToolSection => _section == 3;

        public int SelectedJavaIndex
        {
            get => _selectedJavaIndex;
            // The box writes back while its list is being replaced; those writes are ignored.
            set { if (!_loading && Set(ref _selectedJavaIndex, value)) ApplyJavaSelection(); }
        }

        public string PlayerName => string.IsNullOrWhiteSpace(_settings.AccountName) ? "未登录" : _settings.AccountName;

        public string JavaHint => JavaRuntimes.Count == 0 ? "未检测到本机 Java，可在启动时自动下载" : $"已检测 {JavaRuntimes.Count} 个 Java 运行时";

        public double MemoryValue
        {
            get => _memory;
            set
            {
                // Snaps to the nearest multiple of 256 with banker's rounding, then applies a 512
                // floor. 3000 → 11.72 → 12 → 3072, 640 → 2.5 → 2 → 512, and 300 → 256 → raised to
                // 512. There is no upper cap here; MaxMemory only bounds the slider.
                var v = Math.Round(value / 256.0) * 256.0;
                if (v < 512) v = 512;
                if (!Set(ref _memory, v)) return;
                _settings.MemoryMb = (int)v;
                RaiseAll(nameof(MemoryText), nameof(MemoryCaption));
                Save();
            }
        }

        /// <summary>
        /// Physical memory minus 1024, capped at 16384 and never below 2048. With 8192 MB it is
        /// 7168, with 32768 it is 16384, and with 2048 it is 1024, raised to 2048.
        /// </summary>
        public double MaxMemory => Math.Max(2048, Math.Min(16384, PlatformInfo.TotalPhysicalMb() - 1024));
        public string MemoryText => $"{(int)MemoryValue} MB";
        /// <summary>
        /// 12000 MB shows as "11.7 GB" and 16384 MB as "16 GB" under the 0.# format.
        /// </summary>
        public string MemoryCaption => $"物理内存 {PlatformInfo.TotalPhysicalMb() / 1024.0:0.#} GB · 建议 {PlatformInfo.RecommendedMemoryMb()} MB";

        public int SelectedResolution
        {
            get => _selectedResolution;
            set
            {
                if (!Set(ref _selectedResolution, value)) return;
                // The clamp keeps an out-of-range index from throwing: 9 stores the last entry and
                // -1 stores the first. The field keeps the raw value.
                _settings.Resolution = Resolutions[Math.Clamp(value, 0, Resolutions.Count - 1)];
                Save();
            }
        }

        public bool Fullscreen
        {
            get => _fullscreen;
            set { if (Set(ref _fullscreen, value)) { _settings.Fullscreen = value; Save(); } }
        }

        public bool AutoConnect
        {
            get => _autoConnect;
            set { if (Set(ref _autoConnect, value)) { _settings.AutoConnect = value; Save(); } }
        }

        public string JvmArgs
        {
            get => _jvmArgs;
            set { if (Set(ref _jvmArgs, value)) { _settings.JvmArgs = value; Save(); } }
        }

        public bool OptimizeMemory
        {
            get => _optimizeMemory;
            set { if (Set(ref _optimizeMemory, value)) { _settings.OptimizeMemoryBeforeLaunch = value; Save(); } }
        }

        public int ThemeIndex
        {
            get => _themeIndex;
            set
            {
                if (!Set(ref _themeIndex, value)) return;
                // Any index other than 1 or 2 is saved as "system". ApplyTheme runs immediately,
                // so the change shows before it is saved.
                _settings.Theme = value switch { 1 => "light", 2 => "dark", _ => "system" };
                _main.ApplyTheme(_settings.Theme);
                RaiseAll(nameof(IsThemeSystem), nameof(IsThemeLight), nameof(IsThemeDark));
                Save();
            }
        }

        public bool ReduceMotion
        {
            get => _reduceMotion;
            set { if (Set(ref _reduceMotion, value)) { _settings.ReduceMotion = value; Save(); } }
        }

        public bool IsThemeSystem => _themeIndex == 0;
        public bool IsThemeLight => _themeIndex == 1;
        public bool IsThemeDark => _themeIndex == 2;

        public bool AlwaysOnTop
        {
            get => _alwaysOnTop;
            set
            {
                if (!Set(ref _alwaysOnTop, value)) return;
                _settings.AlwaysOnTop = value;
                // With no host window, the flag is only saved and is applied whenever the host
                // next reads it.
                Ui.Host?.SetAlwaysOnTop(value);
                Save();
            }
        }

        public int SourceIndex
        {
            get => _sourceIndex;
            set
            {
                if (!Set(ref _sourceIndex, value)) return;
                // Index 1 selects the official source and every other value selects the mirror.
                // The static GameInstaller flag is switched at once, so downloads already in
                // progress elsewhere may see the change.
                _settings.DownloadSource = value == 1 ? "official" : "mirror";
                GameInstaller.UseMirror = value != 1;
                Save();
            }
        }

        public ObservableCollection<JavaRuntime> JavaRuntimes { get; } = [];
        /// <summary>
        /// Replaced by a new list on every scan rather than changed in place, because a plain List
        /// raises no change events. Raising JavaOptions makes the box pick up the new list.
        /// </summary>
        public List<string> JavaOptions { get; private set; } = ["自动选择（推荐）"];
        public List<string> Resolutions { get; } = ["1280 × 720", "1440 × 900", "1600 × 900", "1920 × 1080", "2560 × 1440"];
        public List<string> Themes { get; } = ["跟随系统", "浅色", "深色"];
        public List<string> DownloadSources { get; } = ["BMCLAPI 镜像（推荐）", "Mojang 官方源"];
        public ObservableCollection<ModpackRowViewModel> Modpacks { get; } = [];
        public bool HasModpacks => Modpacks.Count > 0;
        public string CacheSize
        {
            get => _cacheSize;
            private set => Set(ref _cacheSize, value);
        }

        public ICommand SectionCommand { get; }
        public ICommand SetThemeCommand { get; }
        public ICommand ScanJavaCommand { get; }
        public ICommand PickJavaCommand { get; }
        public ICommand OpenDataCommand { get; }
        public ICommand OpenGameCommand { get; }
        public ICommand OpenLauncherLogCommand { get; }
        public ICommand OpenGameLogCommand { get; }
        public ICommand CopyDiagCommand { get; }
        public ICommand ClearCacheCommand { get; }
        public ICommand CheckUpdateCommand { get; }
        public ICommand ResetCommand { get; }
        public ICommand RefreshPacksCommand { get; }

        public SettingsViewModel(MainViewModel main, LauncherSettings settings)
        {
            _main = main;
            _settings = settings;
            // A null command parameter falls back to index 0: the launch section, or the system
            // theme.
            SectionCommand = new RelayCommand<int?>(i => SetSection(i ?? 0));
            SetThemeCommand = new RelayCommand<int?>(i => ThemeIndex = i ?? 0);
            ScanJavaCommand = new AsyncCommand(ScanJavaAsync);
            PickJavaCommand = new AsyncCommand(PickJavaAsync);
            OpenDataCommand = new RelayCommand(() => PlatformInfo.OpenPath(DataPaths.Root));
            OpenGameCommand = new RelayCommand(() => PlatformInfo.OpenPath(DataPaths.GameRoot));
            OpenLauncherLogCommand = new RelayCommand(() => PlatformInfo.OpenPath(Path.Combine(DataPaths.Logs, "launcher.log")));
            OpenGameLogCommand = new RelayCommand(() => PlatformInfo.OpenPath(DataPaths.GameLogs));
            CopyDiagCommand = new RelayCommand(() => Ui.Copy(_main.About.Diagnostics()));
            ClearCacheCommand = new AsyncCommand(ClearCacheAsync);
            CheckUpdateCommand = new AsyncCommand(() => _main.CheckUpdateAsync(manual: true));
            ResetCommand = new AsyncCommand(ResetAsync);
            RefreshPacksCommand = new AsyncCommand(() => RefreshPackRowsAsync(true));

            // Fields must be loaded first, since the scans below compare against _settings. The
            // three tasks are not awaited, and each one catches its own exceptions.
            LoadFromSettings();
            _ = ScanJavaAsync();
            _ = RefreshPackRowsAsync(false);
            _ = UpdateCacheSizeAsync();
        }

        private void LoadFromSettings()
        {
            _loading = true;
            _memory = _settings.MemoryMb;
            _fullscreen = _settings.Fullscreen;
            _autoConnect = _settings.AutoConnect;
            _jvmArgs = _settings.JvmArgs;
            _optimizeMemory = _settings.OptimizeMemoryBeforeLaunch;
            // Any unrecognised theme string maps to index 0, the system theme.
            _themeIndex = _settings.Theme switch { "light" => 1, "dark" => 2, _ => 0 };
            _reduceMotion = _settings.ReduceMotion;
            _alwaysOnTop = _settings.AlwaysOnTop;
            _sourceIndex = _settings.DownloadSource == "official" ? 1 : 0;
            // Every installer follows the saved source, including after a restart or a reset.
            GameInstaller.UseMirror = _sourceIndex != 1;
            // An unknown saved resolution selects the first entry and corrects _settings in memory
            // only. The correction is persisted by the next Save from any setter.
            var resIndex = Resolutions.IndexOf(_settings.Resolution);
            _selectedResolution = resIndex >= 0 ? resIndex : 0;
            if (resIndex < 0) _settings.Resolution = Resolutions[0];
            _loading = false;
            // Raised after _loading is cleared. SelectedJavaIndex is not in the list because
            // ScanJavaAsync restores and raises it.
            RaiseAll(
                nameof(MemoryValue), nameof(MemoryText), nameof(MemoryCaption), nameof(MaxMemory),
                nameof(Fullscreen), nameof(AutoConnect), nameof(JvmArgs), nameof(OptimizeMemory),
                nameof(ThemeIndex), nameof(ReduceMotion), nameof(AlwaysOnTop), nameof(SelectedResolution),
                nameof(SourceIndex), nameof(PlayerName), nameof(JavaHint));
        }

        public void SetSection(string key)
        {
            // Unknown keys open the launch section. Only the download section refreshes the cache
            // size, because that is where it is shown.
            var index = key switch { "download" => 1, "ui" => 2, "tools" => 3, _ => 0 };
            SetSection(index);
            if (index == 1) _ = UpdateCacheSizeAsync();
        }

        public void SetSection(int index)
        {
            // Out-of-range values are clamped: 7 becomes 3 and -1 becomes 0.
            _section = Math.Clamp(index, 0, 3);
            RaiseAll(nameof(IsLaunchSection), nameof(IsDownloadSection), nameof(IsUiSection), nameof(IsToolSection));
        }

        /// <summary>
        /// Re-reads fields from the same settings object without rescanning Java or refreshing
        /// packs.
        /// </summary>
        public void Reload() => LoadFromSettings();

        private void ApplyJavaSelection()
        {
            if (_loading) return;
            // Index 0, or an index past the runtime list, clears both path and major, which means
            // automatic selection at launch.
            if (_selectedJavaIndex <= 0 || _selectedJavaIndex > JavaRuntimes.Count)
            {
                _settings.JavaPath = "";
                _settings.JavaMajor = 0;
            }
            else
            {
                var j = JavaRuntimes[_selectedJavaIndex - 1];
                _settings.JavaPath = j.Path;
                _settings.JavaMajor = j.Major;
            }
            Save();
            Raise(nameof(JavaHint));
        }

        private async Task ScanJavaAsync()
        {
            try
            {
                var list = await JavaService.ScanAsync();
                JavaRuntimes.Clear();
                // Sorted by major version, then by path, so with 8, 17 and 21 detected the box
                // lists them in that order after the automatic entry.
                foreach (var j in list.OrderBy(j => j.Major).ThenBy(j => j.Path)) JavaRuntimes.Add(j);
                JavaOptions = ["自动选择（推荐）"];
                JavaOptions.AddRange(JavaRuntimes.Select(j => j.Display));
                _loading = true;
                var index = 0;
                if (!string.IsNullOrWhiteSpace(_settings.JavaPath))
                {
                    // Exact, case-sensitive match. The same path written with different casing
                    // falls back to index 0.
                    var found = JavaRuntimes.ToList().FindIndex(j => string.Equals(j.Path, _settings.JavaPath, StringComparison.Ordinal));
                    if (found >= 0) index = found + 1;
                }
                // Set through the field, not the setter, so a rescan never writes settings. If the
                // saved path is not among the scanned runtimes the box shows auto, yet _settings.JavaPath
                // keeps the saved value.
                _selectedJavaIndex = index;
                RaiseAll(nameof(JavaOptions), nameof(SelectedJavaIndex), nameof(JavaHint));
                _loading = false;
            }
            catch (Exception ex) { Ui.Toast("扫描 Java 失败：" + ex.Message); }
        }

        private async Task PickJavaAsync()
        {
            var file = await Ui.PickJavaAsync();
            if (string.IsNullOrWhiteSpace(file)) return;
            // A major version of zero or less marks the file as not a usable Java executable, and
            // nothing is saved.
            var major = await JavaService.MajorVersionAsync(file);
            if (major <= 0) { Ui.Toast("这个文件不是可用的 Java 可执行文件"); return; }
            // Saved before the rescan so the rescan finds this path and selects its entry.
            _settings.JavaPath = file;
            _settings.JavaMajor = major;
            Save();
            await ScanJavaAsync();
            Ui.Toast($"已选择 Java {major}");
            RaiseAll(nameof(JavaHint), nameof(PlayerName));
        }

        private async Task RefreshPackRowsAsync(bool force)
        {
            try
            {
                // force is passed through to GetConfigAsync. The refresh command forces it, while
                // the constructor and RefreshAsync do not.
                var config = await _main.GetConfigAsync(force);
                Modpacks.Clear();
                foreach (var pack in config.Modpacks.List)
                {
                    var installed = ModpackService.GetInstalled(pack.Id);
                    // Ready needs three things: a recorded install, an equivalent version, and
                    // IsReady passing. Installed 1.2 against offered 1.3 gives the "有更新" status
                    // with an "更新" button. No install record gives "未安装".
                    var ready = installed != null && VersionCompare.Equivalent(installed.Version, pack.Version) && ModpackService.IsReady(pack.Id, pack);
                    var row = new ModpackRowViewModel
                    {
                        Id = pack.Id,
                        Name = pack.Name,
                        Meta = $"Minecraft {pack.McVersion} · {pack.Loader.ToUpperInvariant()} · v{pack.Version}",
                        Size = Fmt.Size(pack.SizeBytes),
                        Status = ready ? "已安装" : (installed == null ? "未安装" : "有更新"),
                        ButtonText = ready ? "重新安装" : (installed == null ? "安装" : "更新"),
                        Installed = ready,
                        Command = new AsyncCommand(() => _main.InstallPackWithUiAsync(pack)),
                    };
                    Modpacks.Add(row);
                }
                Raise(nameof(HasModpacks));
            }
            catch { }
        }

        private async Task UpdateCacheSizeAsync()
        {
            try
            {
                long total = 0;
                // Sums file sizes in all subfolders. Files that vanish or cannot be read are
                // skipped, and a missing folder counts as 0.
                if (Directory.Exists(DataPaths.Downloads))
                {
                    foreach (var f in Directory.EnumerateFiles(DataPaths.Downloads, "*", SearchOption.AllDirectories))
                    {
                        try { total += new FileInfo(f).Length; } catch { }
                    }
                }
                CacheSize = Fmt.Size(total);
            }
            catch { CacheSize = "—"; }
            // All work above runs before this await, so the caller gets a task that is already
            // complete.
            await Task.CompletedTask;
        }

        private async Task ClearCacheAsync()
        {
            try
            {
                if (Directory.Exists(DataPaths.Downloads))
                {
                    // Only files are deleted; the folders stay. A file that fails to delete is
                    // skipped and counted again by the size refresh below.
                    foreach (var f in Directory.EnumerateFiles(DataPaths.Downloads, "*", SearchOption.AllDirectories))
                    {
                        try { File.Delete(f); } catch { }
                    }
                }
                await UpdateCacheSizeAsync();
                Ui.Toast("下载缓存已清理");
            }
            catch (Exception ex) { Ui.Toast("清理失败：" + ex.Message); }
        }

        private async Task ResetAsync()
        {
            // Nothing changes unless the user confirms the dialog.
            if (!await Ui.ConfirmAsync("恢复默认设置", "将重置内存、分辨率、Java 与界面选项。账号、整合包与存档不会受影响。", "恢复默认")) return;
            // OptimizeMemoryBeforeLaunch and the account name are not touched by the reset.
            _settings.MemoryMb = PlatformInfo.RecommendedMemoryMb();
            _settings.Resolution = "1280 × 720";
            _settings.Fullscreen = false;
            _settings.AutoConnect = true;
            _settings.JvmArgs = "";
            _settings.JavaPath = "";
            _settings.JavaMajor = 0;
            _settings.Theme = "system";
            _settings.ReduceMotion = false;
            _settings.AlwaysOnTop = false;
            _settings.DownloadSource = "mirror";
            // Saved first, then reloaded into the fields. LoadFromSettings bypasses the setters,
            // so the theme and always-on-top side effects are re-run by the next two lines.
            Save();
            LoadFromSettings();
            _main.ApplyTheme(_settings.Theme);
            Ui.Host?.SetAlwaysOnTop(false);
            // With JavaPath now empty, the rescan selects the automatic entry.
            await ScanJavaAsync();
            Ui.Toast("已恢复默认设置");
        }

        private void Save()
        {
            // Writes during loading are dropped, so restoring fields never triggers a save.
            if (_loading) return;
            SettingsStore.Save(_settings);
        }

        public override async Task RefreshAsync()
        {
            // The account name may have changed on another page since this view model was built.
            Raise(nameof(PlayerName));
            await UpdateCacheSizeAsync();
            // A pack installed meanwhile changes its row's state.
            await RefreshPackRowsAsync(false);
        }
    }
}
