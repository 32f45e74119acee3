/*
 * Builds bindable release rows from the changelog in the launcher config, or from fixed sample
 * releases in mock mode. RefreshAsync fetches the config through MainViewModel, rebuilds Releases
 * from scratch, then raises IsEmpty. IsEmpty is computed from Releases.Count, and the collection's
 * own change events do not notify it. Each item row turns its raw Type string into a label and two
 * brushes by matching groups of aliases.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Media;
using JalveLia.Models;
using JalveLia.Services;

namespace JalveLia.ViewModels;

public sealed class ChangelogItemVm
{
    public string Text { get; init; } = "";
    public string Type { get; init; } = "";
    /// <summary>
    /// Matching is exact and case-sensitive, so "Added" or "add " falls to the default label.
    /// English and Chinese aliases of one kind share a label.
    /// </summary>
    public string TypeText => Type switch
    {
        "add" or "new" or "added" or "新增" => "新增",
        "fix" or "fixed" or "修复" => "修复",
        "tweak" or "调整" or "changed" or "improve" or "优化" => "优化",
        "remove" or "removed" or "移除" => "移除",
        "server" or "服务端" => "服务端",
        _ => "变更"
    };
    /// <summary>
    /// Unlike TypeText, the tweak/changed/improve group has no arm here, so those items get the
    /// default brush, the same as unknown types.
    /// </summary>
    public IBrush TypeBrush => Type switch
    {
        "add" or "new" or "added" or "新增" => Brush.Parse("#1D9A6C"),
        "fix" or "fixed" or "修复" => Brush.Parse("#C7791A"),
        "remove" or "removed" or "移除" => Brush.Parse("#D84A4A"),
        "server" or "服务端" => Brush.Parse("#6B7280"),
        _ => Brush.Parse("#5E6AD2")
    };
    /// <summary>
    /// Background counterpart of TypeBrush over the same alias groups; the two switches stay paired
    /// only when edited together.
    /// </summary>
    public IBrush TypeBg => Type switch
    {
        "add" or "new" or "added" or "新增" => Brush.Parse("#1A1D9A6C"),
        "fix" or "fixed" or "修复" => Brush.Parse("#1AC7791A"),
        "remove" or "removed" or "移除" => Brush.Parse("#1AD84A4A"),
        "server" or "服务端" => Brush.Parse("#148A919E"),
        _ => Brush.Parse("#1A5E6AD2")
    };
}

public sealed class ChangelogReleaseVm
{
    public string Version { get; init; } = "";
    public string Date { get; init; } = "";
    public string Label { get; init; } = "";
    public bool IsCurrent { get; init; }
    public System.Collections.Generic.List<ChangelogItemVm> Items { get; init; } = new();
}

public sealed class ChangelogViewModel : PageViewModel
{
    private readonly MainViewModel _main;

    public override string NavTitle => "云栖更新日志";
    public ObservableCollection<ChangelogReleaseVm> Releases { get; } = new();
    public bool IsEmpty => Releases.Count == 0;
    public ICommand RefreshCommand { get; }

    public ChangelogViewModel(MainViewModel main)
    {
        _main = main;
        RefreshCommand = new AsyncCommand(RefreshAsync);
    }

    public override async Task RefreshAsync()
    {
        // In mock mode the list comes from LoadMock, so a refresh leaves it untouched.
        if (_main.IsMockMode) return;
        // Releases is cleared only after the await, so if the config fetch throws, the previous
        // list stays.
        var cfg = await _main.GetConfigAsync(false);
        Releases.Clear();
        foreach (var r in cfg.Changelog)
        {
            // A release counts as current if the config flags it or if VersionCompare.Equivalent
            // matches its version to PlatformInfo.AppVersion, so an unflagged release can still be
            // highlighted.
            Releases.Add(new ChangelogReleaseVm
            {
                Version = r.Version,
                Date = r.Date,
                Label = r.Label,
                IsCurrent = r.Current || VersionCompare.Equivalent(r.Version, PlatformInfo.AppVersion),
                Items = r.Items.Select(i => new ChangelogItemVm { Text = i.Text, Type = i.Type }).ToList()
            });
        }
        Raise(nameof(IsEmpty));
    }

    /// <summary>
    /// Sample data for mock mode; only the first release is flagged current, and IsEmpty is raised
    /// at the end as in RefreshAsync.
    /// </summary>
    public void LoadMock()
    {
        Releases.Clear();
        Releases.Add(new ChangelogReleaseVm
        {
            Version = "1.4.0", Date = "2026.11.28", Label = "三端统一", IsCurrent = true,
            Items = {
                new ChangelogItemVm { Type = "add", Text = "Windows / Android / iOS 共用同一套服务器地址、版本闸门与封禁名单" },
                new ChangelogItemVm { Type = "add", Text = "整合包分发：首次启动自动下载并装配，更新时保留存档" },
                new ChangelogItemVm { Type = "fix", Text = "修复 IPv6 直连失败时没有及时切到樱花线路的问题" },
                new ChangelogItemVm { Type = "tweak", Text = "主页信息层级重排，公告与启动按钮更靠前" }
            }
        });
        Releases.Add(new ChangelogReleaseVm
        {
            Version = "1.3.2", Date = "2026.10.16", Label = "维护",
            Items = {
                new ChangelogItemVm { Type = "fix", Text = "修复部分网络环境下资源索引下载卡住的问题" },
                new ChangelogItemVm { Type = "tweak", Text = "Java 扫描支持 Homebrew 安装的 JDK" }
            }
        });
        Releases.Add(new ChangelogReleaseVm
        {
            Version = "1.3.0", Date = "2026.09.20", Label = "版本更新",
            Items = {
                new ChangelogItemVm { Type = "add", Text = "新增自动选路：IPv6 直连优先，失败时切到樱花穿透" },
                new ChangelogItemVm { Type = "add", Text = "服务器状态页加入维度、在线玩家与开服时间" },
                new ChangelogItemVm { Type = "fix", Text = "修复 macOS 上皮肤预览偶发空白的问题" },
                new ChangelogItemVm { Type = "tweak", Text = "启动参数改用 G1 与 Aikar 旗标，降低卡顿" }
            }
        });
        Raise(nameof(IsEmpty));
    }
}
