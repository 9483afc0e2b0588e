/*
 * Home page control for a borderless window. It shows an update badge driven by
 * VersionCheckService: it subscribes to the event and also reads the cached result. It loads
 * optional images from an Assets folder beside the app and handles top-bar dragging, minimising,
 * and closing after confirmation. A QR-code popup stays open while either of two hover flags is
 * set and closes 150 ms after both clear, using a shared timer. A second timer reverts the copy
 * button's label. The update badge leads into confirmation, then download through UpdateService
 * with progress shown on the badge.
 */
using System;
using DrariLor.ViewModels;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using DrariLor.Core;

namespace DrariLor.Views;

public partial class HomeView : UserControl
{
    // 二维码弹窗打开/关闭 Duration
    private static readonly System.Windows.Duration QqAnimDuration = new(TimeSpan.FromSeconds(0.2));

    // — 二维码弹窗悬停状态
    //   触发区 + Popup 容器两路上 MouseEnter/MouseLeave
    //   任一 hover 即保持打开，两路都脱离 150ms 后关闭
    private bool _qqHoverTrigger;
    /// <summary>
    /// Each MouseLeave starts _qqCloseTimer, and each MouseEnter stops it. For example, leaving the
    /// trigger and entering the popup 100 ms later cancels the pending close.
    /// </summary>
    private bool _qqHoverPopup;
    private readonly DispatcherTimer _qqCloseTimer = new()
    {
        Interval = TimeSpan.FromMilliseconds(150),
    };
    /// <summary>
    /// One timer serves every copy click; _qqCopyBtn records which button's label it restores.
    /// </summary>
    private readonly DispatcherTimer _qqCopyTimer = new()
    {
        Interval = TimeSpan.FromMilliseconds(1200),
    };
    private Button? _qqCopyBtn;
    /// <summary>角标对应的新版本。</summary>
    private VersionCheckService.VersionCheckResult? _update;

    public HomeView()
    {
        InitializeComponent();
        DataContext = new HomeViewModel();

        // 版本角标：检测可能早于本页创建完成，先看缓存结果
        VersionCheckService.NewVersionFound += ShowUpdateBadge;
        if (VersionCheckService.PendingResult is { } pending) ShowUpdateBadge(pending);

        // logo 从资源目录（EXE 旁）加载，失败不阻断
        var dir = AppDirHelper.AppDir;
        var logoPath = System.IO.Path.Combine(dir, "Assets", "logo.png");
        // Each image is assigned only when its file exists; otherwise the control keeps its
        // default source.
        if (System.IO.File.Exists(logoPath))
        {
            Logo.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(logoPath, UriKind.Absolute));
        }

        // 搜索胶囊图标
        var searchIconPath = System.IO.Path.Combine(dir, "Assets", "u25.png");
        if (System.IO.File.Exists(searchIconPath))
        {
            SearchIcon.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(searchIconPath, UriKind.Absolute));
        }

        // QQ 群二维码
        var qqQrPath = System.IO.Path.Combine(dir, "Assets", "qq-group-qrcode.jpeg");
        if (System.IO.File.Exists(qqQrPath))
        {
            QqQr.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(qqQrPath, UriKind.Absolute));
        }

        // 二维码弹窗 150ms 延迟关闭 Tick
        _qqCloseTimer.Tick += (_, _) =>
        {
            // Stopped first so the timer fires once per Start rather than repeating.
            _qqCloseTimer.Stop();
            // The flags are rechecked because a MouseEnter may have arrived before the tick.
            if (!_qqHoverTrigger && !_qqHoverPopup)
            {
                CloseQqPopup();
            }
        };

        // "复制"按钮文字回滚 Tick
        _qqCopyTimer.Tick += (_, _) =>
        {
            _qqCopyTimer.Stop();
            if (_qqCopyBtn != null)
            {
                _qqCopyBtn.Content = "复制";
            }
        };
    }

    /// <summary>二维码弹窗打开：Popup.IsOpen=true + 0→1 opacity + −6px→0 translate。</summary>
    private void OpenQqPopup()
    {
        // Reopening during a close animation restarts both animations from opacity 0 and offset
        // −6.
        QqPopup.IsOpen = true;
        QqPopupBorder.BeginAnimation(OpacityProperty,
            new DoubleAnimation(0, 1, QqAnimDuration) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
        if (QqPopupBorder.RenderTransform is TranslateTransform tt)
        {
            tt.BeginAnimation(TranslateTransform.YProperty,
                new DoubleAnimation(-6, 0, QqAnimDuration) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
        }
    }

    /// <summary>二维码弹窗关闭：opacity 1→0 + translate 移到 −6px 动画，完成后 IsOpen=false。</summary>
    private void CloseQqPopup()
    {
        QqPopupBorder.BeginAnimation(OpacityProperty,
            new DoubleAnimation(1, 0, QqAnimDuration) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn } });
        if (QqPopupBorder.RenderTransform is TranslateTransform tt)
        {
            // With only a target given, the slide starts from the current Y. The Completed handler
            // rechecks the flags because a MouseEnter within the 0.2 s may have reopened the
            // popup.
            var anim = new DoubleAnimation(-6, QqAnimDuration) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn } };
            anim.Completed += (_, _) =>
            {
                // 未被新的 MouseEnter 抢走（_qqHoverTrigger/Popup 都为 false）才关闭
                if (!_qqHoverTrigger && !_qqHoverPopup)
                {
                    QqPopup.IsOpen = false;
                }
            };
            tt.BeginAnimation(TranslateTransform.YProperty, anim);
        }
        else
        {
            // Without a TranslateTransform there is no completion to wait for, so the popup is
            // hidden at once.
            QqPopup.IsOpen = false;
        }
    }

    // — 顶栏拖动 + 窗口控制
    // 拖动热区含 logo 区 / 副标题区；按钮显式 Click 优先处理
    private void TopBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Clicks originating on buttons are skipped so they reach their own Click handlers instead
        // of starting a drag.
        if (e.Source is Button) return;
        // 热区按钮（官方网址等）有各自的 Click 处理，此处排除
        if (IsChildOf(e.OriginalSource as DependencyObject, ZoneOfficial)) return;
        if (e.ChangedButton == MouseButton.Left)
        {
            // DragMove requires the left button to be down, which this check ensures.
            Window.GetWindow(this)?.DragMove();
        }
    }

    private void BtnMin_Click(object sender, RoutedEventArgs e)
    {
        var w = Window.GetWindow(this);
        if (w != null) w.WindowState = WindowState.Minimized;
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        var w = Window.GetWindow(this);
        // 关闭前二次确认
        if (ConfirmDialog.Show(w!, "关闭确认", "确认关闭 DrariLor 客户端？", "确认关闭", "取消") ?? false)
            w?.Close();
        // 取消 → 留在当前页（DialogResult != true 直接返回）
    }

    /// <summary>顶栏官网热区 → 打开官网主页。</summary>
    private void HotZoneOfficial_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        OpenUrl("https://drarilor.example/");
    }

    /// <summary>QQ 群热区 → 直接复制群号到剪贴板，Button 文字 1200ms 后 reset"复制"。</summary>
    private void BtnCopyQq_Click(object sender, RoutedEventArgs e)
    {
        // Marks the routed Click handled so ancestor elements do not also process it.
        e.Handled = true;
        CopyText("123456789");
        if (sender is Button btn)
        {
            _qqCopyBtn = btn;
            btn.Content = "已复制";
            // 重点击重启 1200ms 计时
            _qqCopyTimer.Stop();
            _qqCopyTimer.Start();
        }
    }

    // QQ 群入口：直接复制群号到剪贴板，不打开任何外链。
    private static void CopyText(string text)
    {
        // CopyText 是底层剪贴板写入，失败什么也不返回。
        try { Clipboard.SetText(text); } catch { /* 剪贴板忙时静默 */ }
    }

    // — 二维码弹窗 hover 状态（触发区与 Popup 容器各自的 MouseEnter/Leave）
    private void QqZone_MouseEnter(object sender, MouseEventArgs e)
    {
        // Cancels any pending close, then opens or replays the open animation.
        _qqHoverTrigger = true;
        _qqCloseTimer.Stop();
        OpenQqPopup();
    }
    private void QqZone_MouseLeave(object sender, MouseEventArgs e)
    {
        _qqHoverTrigger = false;
        _qqCloseTimer.Start();
    }
    private void QqPopupBorder_MouseEnter(object sender, MouseEventArgs e)
    {
        _qqHoverPopup = true;
        _qqCloseTimer.Stop();
    }
    private void QqPopupBorder_MouseLeave(object sender, MouseEventArgs e)
    {
        _qqHoverPopup = false;
        _qqCloseTimer.Start();
    }

    private static void OpenUrl(string url)
    {
        // UseShellExecute is set so the URL goes to the shell's default handler rather than being
        // run as an executable.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch { /* 用户侧失败，无信息上报 */ }
    }

    private void ShowUpdateBadge(VersionCheckService.VersionCheckResult result)
    {
        // Stored for BtnUpdate_Click, which acts on the most recent result shown.
        _update = result;
        BtnUpdate.Content = "新版本 " + result.Version;
        BtnUpdate.Visibility = Visibility.Visible;
    }

    /// <summary>角标 → 确认升级则下载并交给 Z10Updater；"稍后"则清掉缓存结果并隐藏角标。</summary>
    private async void BtnUpdate_Click(object sender, RoutedEventArgs e)
    {
        // Without a shown result the click does nothing.
        if (_update is not { } update) return;
        var w = Window.GetWindow(this);
        // Choosing "稍后" or closing the dialog clears the cache, so views created later show no
        // badge until another check finds a newer version.
        if (!(ConfirmDialog.Show(w!, "发现新版本 " + update.Version, update.ReleaseNotes, "立即升级", "稍后") ?? false))
        {
            VersionCheckService.ClearPending();
            BtnUpdate.Visibility = Visibility.Collapsed;
            return;
        }
        try
        {
            // A Progress created on the UI thread posts reports back to it, so updating the button
            // text from the callback is allowed.
            await UpdateService.DownloadAndApplyAsync(update, new Progress<int>(n => BtnUpdate.Content = $"下载中 {n}%"));
        }
        catch (UpdateService.UpdateException ex)
        {
            ConfirmDialog.Show(w!, "升级失败", ex.Message);
            // Restores the badge text, replacing the last "下载中" percentage.
            ShowUpdateBadge(update);
        }
    }

    /// <summary>由宿主在页面切换到本首页时调用，刷新首页数据。</summary>
    public void Refresh()
    {
        (DataContext as HomeViewModel)?.Refresh();
    }

    private void SearchCapsule_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // click 胶囊任一点 focus 内嵌 TextBox（用户点在 padding/icon 上时也能 focus）
        SearchBox.Focus();
        // Marked handled so the bubbling MouseDown does not reach ancestor handlers such as
        // Root_MouseDown, which would clear the focus just set.
        e.Handled = true;
    }

    private void Root_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // 空白区域 click 让 TextBox 失焦
        if (e.Source != SearchBox && !IsChildOf(e.Source as DependencyObject, SearchBox))
        {
            // A click outside the search box and its visual descendants removes keyboard focus.
            Keyboard.ClearFocus();
        }
    }

    /// <summary>
    /// Walks up the visual tree with VisualTreeHelper.GetParent until it reaches parent or the
    /// root. A null child or parent yields false.
    /// </summary>
    private static bool IsChildOf(DependencyObject? child, DependencyObject parent)
    {
        if (child == null || parent == null) return false;
        while (child != null)
        {
            if (child == parent) return true;
            child = System.Windows.Media.VisualTreeHelper.GetParent(child);
        }
        return false;
    }
}
