/*
 * Dialog view models share one close contract: a dialog calls Close with an int result, and
 * whoever shows it listens on CloseRequested. The message dialog turns its primary button into 1
 * and its secondary and close buttons into 0. The progress dialog is fed from background work
 * through Report, which queues every update onto the UI thread. Its cancel only raises
 * CancelRequested and leaves closing to the owner. The login dialog raises Cancelled before
 * closing with 0.
 */
using System;
using System.Windows.Input;
using JalveLia.Services;
using JalveLia.Models;
using Avalonia.Threading;

namespace JalveLia.ViewModels
{
    // ===== 弹窗基类 =====
    public abstract class DialogViewModel : ObservableObject
    {
        /// <summary>
        /// Carries the result code to the owner; if nothing is attached, Close does nothing.
        /// </summary>
        public event Action<int>? CloseRequested;
        public void Close(int result) => CloseRequested?.Invoke(result);

        public string Title { get; set; } = "";
        public string Subtitle { get; set; } = "";
        public string Glyph { get; set; } = "";
        public bool CanCloseWithEsc { get; set; } = true;
        protected DialogViewModel() { }
    }

    public sealed class MessageDialogViewModel : DialogViewModel
    {
        public string Body { get; set; } = "";
        public string? Badge { get; set; }
        public string PrimaryText { get; set; } = "知道了";
        public string? SecondaryText { get; set; }
        /// <summary>
        /// Whitespace-only text counts as absent, so setting SecondaryText to " " still hides the
        /// secondary button.
        /// </summary>
        public bool HasSecondary => !string.IsNullOrWhiteSpace(SecondaryText);
        public bool HasBadge => !string.IsNullOrWhiteSpace(Badge);
        public bool ShowClose { get; set; } = true;
        public string? LinkText { get; set; }
        public string? LinkUrl { get; set; }
        /// <summary>
        /// The link appears only when both its label and its target are non-blank.
        /// </summary>
        public bool HasLink => !string.IsNullOrWhiteSpace(LinkText) && !string.IsNullOrWhiteSpace(LinkUrl);
        public bool ScrollBody { get; set; }          // 长文本滚动区
        public bool PrimaryIsDestructive { get; set; } // 主按钮为危险样式
        public string? Caption { get; set; }

        public ICommand PrimaryCommand { get; }
        public ICommand SecondaryCommand { get; }
        public ICommand LinkCommand { get; }
        public ICommand CloseCommand { get; }

        public MessageDialogViewModel()
        {
            // Secondary and close both give 0, so a caller cannot tell which of them dismissed the
            // dialog.
            PrimaryCommand = new RelayCommand(() => Close(1));
            SecondaryCommand = new RelayCommand(() => Close(0));
            CloseCommand = new RelayCommand(() => Close(0));
            // A blank LinkUrl makes the command do nothing.
            LinkCommand = new RelayCommand(() =>
            {
                if (!string.IsNullOrWhiteSpace(LinkUrl))
                    PlatformInfo.OpenUrl(LinkUrl);
            });
        }
    }

    public sealed class ProgressDialogViewModel : DialogViewModel
    {
        public bool CanCancel { get => _canCancel; set => Set(ref _canCancel, value); }
        public ICommand CancelCommand { get; }
        public event Action? CancelRequested;
        private bool _canCancel = true;
        /// <summary>
        /// These defaults show an indeterminate, cancellable bar until the first Report lands.
        /// </summary>
        private bool _indeterminate = true;
        private string _stage = "准备中…";
        private string _detail = "";
        private double _progress;

        public double Progress { get => _progress; set => Set(ref _progress, value); }
        public bool IsIndeterminate { get => _indeterminate; set => Set(ref _indeterminate, value); }
        public string Stage { get => _stage; set => Set(ref _stage, value); }
        public string Detail { get => _detail; set => Set(ref _detail, value); }

        public ProgressDialogViewModel()
        {
            Glyph = "↓";
            // With Esc disabled, a running job can be stopped only through CancelCommand.
            CanCloseWithEsc = false;
            // Clearing CanCancel lets the view drop the cancel button, and the stage text changes
            // at once. The dialog stays open until its owner reacts to CancelRequested and closes
            // it.
            CancelCommand = new RelayCommand(() => { CanCancel = false; Stage = "正在取消…"; CancelRequested?.Invoke(); });
        }

        public void Report(string stage, double percent, string detail)
        {
            // Report may be called from worker threads because the assignments are posted to the
            // Avalonia UI thread and run there later, not inside this call.
            Dispatcher.UIThread.Post(() =>
            {
                Stage = stage;
                // The bar value is clamped, for example 150 shows 100. The indeterminate test
                // reads the raw value instead: 0 or any negative spins, while 0.5 gives a
                // determinate bar at 0.5.
                Progress = Math.Clamp(percent, 0, 100);
                IsIndeterminate = percent <= 0.01;
                Detail = detail;
            });
        }

        /// <summary>
        /// Both progress types use the same stage keys and map them to labels through StageText.
        /// </summary>
        public void Report(GameInstallProgress p) => Report(StageText(p.Stage), p.Percent, p.Message);
        public void Report(LaunchProgressInfo p) => Report(StageText(p.Stage), p.Percent, p.Message);

        /// <summary>
        /// Any unrecognised key, including null, falls back to the generic preparing label.
        /// </summary>
        private static string StageText(string stage) => stage switch
        {
            "meta" => "读取版本信息",
            "client" => "下载客户端",
            "libs" => "安装依赖库",
            "natives" => "解压本地库",
            "assets" => "同步游戏资源",
            "fabric" => "装配 Fabric",
            "pack" => "准备整合包",
            "java" => "准备 Java",
            "done" => "完成",
            _ => "准备中"
        };
    }

    public sealed class LoginDialogViewModel : DialogViewModel
    {
        private string _userCode = "";
        private string _status = "正在向 Microsoft 申请登录代码…";
        /// <summary>
        /// Busy starts true because the dialog opens before a user code has arrived.
        /// </summary>
        private bool _busy = true;
        private string _countdown = "";

        public string UserCode { get => _userCode; set => Set(ref _userCode, value); }
        public string Status { get => _status; set => Set(ref _status, value); }
        public bool Busy { get => _busy; set => Set(ref _busy, value); }
        public string Countdown { get => _countdown; set => Set(ref _countdown, value); }

        public string VerificationUri { get; set; } = "https://www.microsoft.com/link";
        public ICommand OpenBrowserCommand { get; }
        public ICommand CopyCodeCommand { get; }
        public ICommand CancelCommand { get; }
        public event Action? Cancelled;

        public LoginDialogViewModel()
        {
            Title = "登录 Microsoft 账户";
            Subtitle = "使用正版账户进入繁花梦，登录信息只保存在本机。";
            Glyph = "◈";
            OpenBrowserCommand = new RelayCommand(() => PlatformInfo.OpenUrl(VerificationUri));
            CopyCodeCommand = new RelayCommand(() => Ui.Copy(UserCode));
            // Cancelled runs before Close, so the owner's cancel handlers run before its
            // CloseRequested handlers see result 0.
            CancelCommand = new RelayCommand(() => { Cancelled?.Invoke(); Close(0); });
        }
    }
}
