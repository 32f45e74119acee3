/*
 * A dialog view-model that gets a Java runtime at or above a required major version in one of
 * three ways: choosing from a local scan, downloading one, or picking an executable. Building it
 * starts a rescan, which fills Choices in ascending major order and preselects a runtime. Confirm,
 * download and pick each store ResultJavaPath and ResultMajor before closing with 1, and cancel
 * closes with 0. The async operations share Busy and Status for feedback, and the commands start
 * them without awaiting.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using JalveLia.Models;
using JalveLia.Services;
using Avalonia.Threading;

namespace JalveLia.ViewModels;

public sealed class JavaDialogViewModel : DialogViewModel
{
    /// <summary>
    /// Confirm and pick refuse any runtime below this major, the rescan prefers one at or above it,
    /// and the download asks for exactly this major.
    /// </summary>
    public int RequiredMajor { get; }
    public ObservableCollection<JavaRuntime> Choices { get; } = new();

    JavaRuntime? _selected;
    public JavaRuntime? Selected { get => _selected; set => Set(ref _selected, value); }

    bool _downloading;
    public bool Downloading { get => _downloading; set => Set(ref _downloading, value); }

    double _progress;
    public double Progress { get => _progress; set => Set(ref _progress, value); }

    string _status = "";
    public string Status { get => _status; set => Set(ref _status, value); }

    bool _busy;
    public bool Busy { get => _busy; set => Set(ref _busy, value); }

    public ICommand ConfirmCommand { get; }
    public ICommand DownloadCommand { get; }
    public ICommand RescanCommand { get; }
    public ICommand PickCommand { get; }
    public ICommand CancelCommand { get; }

    public JavaDialogViewModel(int requiredMajor)
    {
        RequiredMajor = requiredMajor;
        Title = "需要 Java 运行时";
        Subtitle = $"当前版本需要 Java {requiredMajor} 或更高版本。可以自动下载，也可以指定本机已有的 JDK。";
        Glyph = "☕";

        // Confirm does nothing until a runtime is selected, and a too-old one is refused like a
        // picked file; an accepted one becomes the result.
        ConfirmCommand = new RelayCommand(() =>
        {
            if (Selected == null) return;
            if (Selected.Major < RequiredMajor)
            {
                Status = $"所选 Java 版本过低（Java {Selected.Major}），需要 Java {RequiredMajor} 或更高。";
                return;
            }
            ResultJavaPath = Selected.Path; ResultMajor = Selected.Major;
            Close(1);
        });
        // The commands discard the tasks, so they return at once and report outcomes only through
        // Status and the result properties.
        DownloadCommand = new RelayCommand(() => _ = DownloadAsync());
        RescanCommand = new RelayCommand(() => _ = RescanAsync());
        PickCommand = new RelayCommand(() => _ = PickAsync());
        CancelCommand = new RelayCommand(() => Close(0));

        // The rescan is not awaited, so Choices fill in after construction while the dialog is
        // already visible.
        _ = RescanAsync();
    }

    /// <summary>Resolved path + major version after confirm, for the caller.</summary>
    public string? ResultJavaPath { get; private set; }
    /// <summary>
    /// ResultMajor stays 0 and ResultJavaPath stays null unless one of the success paths sets them.
    /// </summary>
    public int ResultMajor { get; private set; }
    public string DownloadText => $"下载 Java {RequiredMajor}";

    async Task RescanAsync()
    {
        Busy = true;
        Status = "正在扫描本机 Java…";
        try
        {
            // force: true is passed on every rescan, including the one the constructor starts.
            var all = await JavaService.ScanAsync(force: true);
            Choices.Clear();
            foreach (var j in all.OrderBy(j => j.Major)) Choices.Add(j);
            // Because Choices are sorted ascending, this picks the lowest adequate major. For
            // example, with 8, 17 and 21 found and 17 required, it selects 17. If 25 is required,
            // none qualify, so it falls back to 8, which Confirm then refuses.
            Selected = Choices.FirstOrDefault(j => j.Major >= RequiredMajor) ?? Choices.FirstOrDefault();
            Status = Choices.Count == 0
                ? "没有找到可用的 Java，可以直接下载一个。"
                : $"找到 {Choices.Count} 个 Java 运行时。";
        }
        catch (Exception ex) { Status = "扫描失败：" + ex.Message; }
        finally { Busy = false; }
    }

    async Task DownloadAsync()
    {
        // Downloading is set before the first await, so a second click during a download returns
        // here.
        if (Downloading) return;
        Downloading = true; Busy = true; Status = $"正在下载 Java {RequiredMajor}…";
        try
        {
            // Each report is posted to the UI thread before it updates bound properties, and a
            // blank message falls back to the stage text.
            var prog = new Progress<LaunchProgressInfo>(p =>
                Dispatcher.UIThread.Post(() => { Progress = p.Percent; Status = string.IsNullOrWhiteSpace(p.Message) ? p.Stage : p.Message; }));
            var path = await JavaService.EnsureAsync(RequiredMajor, prog, default);
            // The major version is read back from the returned path rather than assumed to equal
            // RequiredMajor.
            var major = await JavaService.MajorVersionAsync(path);
            ResultJavaPath = path; ResultMajor = major;
            Status = $"Java {major} 已就绪";
            Close(1);
        }
        catch (Exception ex) { Status = "下载失败：" + ex.Message; }
        finally { Downloading = false; Busy = false; }
    }

    async Task PickAsync()
    {
        var path = await Ui.PickJavaAsync();
        // A null or blank path, such as from a cancelled picker or a missing host, returns before
        // Busy is touched.
        if (string.IsNullOrWhiteSpace(path)) return;
        Busy = true; Status = "正在校验所选 Java…";
        try
        {
            var major = await JavaService.MajorVersionAsync(path);
            if (major < RequiredMajor)
            {
                Status = $"所选 Java 版本过低（Java {major}），需要 Java {RequiredMajor} 或更高。";
                return;
            }
            ResultJavaPath = path; ResultMajor = major;
            Close(1);
        }
        finally { Busy = false; }
    }
}
