/*
 * Code-behind for the main window: it builds the view model with clipboard and auto-startup
 * services, makes it the DataContext, and answers the view model's requests to open the update
 * window, confirm a disconnect or confirm a restart after a language change. Once loaded, it
 * forces layout passes on the header grid, first right away and then again at Loaded priority, and
 * attaches hover colour changes to three header buttons. When another launch signals
 * Program.ProgramStarted, the wait fires on a thread-pool thread and the handler posts to the UI
 * thread to show and restore this window. Tab buttons set CurrentTab by index, and link buttons
 * open pages through the shell. Failures are shown in StatusMessage instead of being thrown.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using PRILEDEX.Desktop.Services;
using PRILEDEX.Shared.ViewModels;
using ReactiveUI;

namespace PRILEDEX.Desktop.Views
{
/// <summary>
/// MainWindow.xaml에 대한 상호 작용 논리
/// </summary>
public partial class MainWindow : Window
{
/// <summary>
/// The one view model for this window, set in the constructor; every handler below reads or writes
/// it.
/// </summary>
private readonly MainWindowViewModel _viewModel;
public MainWindow()
{
InitializeComponent();
// Runs after InitializeComponent, because the named ServerList control exists only after that.
ServerList.ItemTemplate = CreateServerItemTemplate();

        var clipboardService = new ClipboardService();
        var autoStartupService = new AutoStartupService();
        _viewModel = new MainWindowViewModel(clipboardService);
        // The auto-startup service is handed over by a setter after construction, unlike the
        // clipboard service, which goes in through the constructor.
        _viewModel.SetAutoStartupService(autoStartupService); // 자동 시작 서비스 주입
        DataContext = _viewModel;
// 업데이트 창 열기 요청 처리
_viewModel.OnUpdateWindowRequested += OpenUpdateWindow;

// 연결 종료 확인 다이얼로그 요청 처리
_viewModel.OnConfirmDisconnectRequested += ShowConfirmDisconnectDialog;

// 언어 변경 재시작 다이얼로그 요청 처리
_viewModel.OnLanguageRestartRequested += ShowLanguageRestartDialog;

// 로드 후 레이아웃 강제 갱신
Loaded += MainWindow_Loaded;

// 윈도우가 로드된 후 호버 효과 설정
Loaded += (s, e) => {
// Runs on Loaded because FindControl results and the Parent chains used for hover wiring depend on
// the built tree.
SetupHoverEffects();
};

// 중복 실행 시 창 활성화 (null일 수 있음)
if (Program.ProgramStarted != null)
{
// With executeOnlyOnce false the wait re-arms after each signal, so every later launch that sets
// the event brings this window back, not just the first.
ThreadPool.RegisterWaitForSingleObject(Program.ProgramStarted, OnProgramStarted, null, Timeout.Infinite, false);
}
}

/// <summary>
/// Runs on a thread-pool thread each time the event is signalled. The wait is infinite, so timeout
/// is false here.
/// </summary>
private void OnProgramStarted(object state, bool timeout)
{
// Posted because window methods must run on the UI thread, not on the thread-pool thread that runs
// this callback.
Dispatcher.UIThread.Post(() =>
{
ShowHideWindow(true);
}, DispatcherPriority.Default);
}

public void ShowHideWindow(bool show)
{
if (show)
{
Show();
// Show does not restore a minimized window, so it is set to Normal before Activate brings it to
// the front.
if (WindowState == WindowState.Minimized)
{
WindowState = WindowState.Normal;
}

Activate();
Focus(NavigationMethod.Unspecified); // 창 포커스 안정성 개선
}
else
{
// Hide keeps the window object alive, so a later ShowHideWindow(true) can show it again.
Hide();
}
}

private void SetupHoverEffects()
{
// 로고 호버 효과
var logoIcon = this.FindControl<TextBlock>("LogoIcon");
var logoText = this.FindControl<TextBlock>("LogoText");
// The logo button is reached by going two parents up from the icon. If that nesting changes, the
// pattern match fails and the logo gets no hover effect.
if (logoIcon?.Parent?.Parent is Button logoButton)
{
logoButton.PointerEntered += (s, e) =>
{
// Each pointer event creates a new brush. The entered colour and the exited colour form a pair, so
// both lambdas must be changed together.
if (logoIcon != null) logoIcon.Foreground = new SolidColorBrush(Color.Parse("#0078D4"));
if (logoText != null) logoText.Foreground = new SolidColorBrush(Color.Parse("#0078D4"));
};
logoButton.PointerExited += (s, e) =>
{
if (logoIcon != null) logoIcon.Foreground = new SolidColorBrush(Color.Parse("#333"));
if (logoText != null) logoText.Foreground = new SolidColorBrush(Color.Parse("#333"));
};
}

// 구독 버튼 호버 효과
var subscribeIcon = this.FindControl<TextBlock>("SubscribeIcon");
var subscribeText = this.FindControl<TextBlock>("SubscribeText");
var subscribeButton = this.FindControl<Button>("SubscribeButton");
// A missing button skips its hover wiring, and each text element is null-checked on its own.
if (subscribeButton != null)
{
subscribeButton.PointerEntered += (s, e) =>
{
if (subscribeIcon != null) subscribeIcon.Foreground = new SolidColorBrush(Color.Parse("#66BB6A"));
if (subscribeText != null) subscribeText.Foreground = new SolidColorBrush(Color.Parse("#66BB6A"));
};
subscribeButton.PointerExited += (s, e) =>
{
if (subscribeIcon != null) subscribeIcon.Foreground = new SolidColorBrush(Color.Parse("#4CAF50"));
if (subscribeText != null) subscribeText.Foreground = new SolidColorBrush(Color.Parse("#4CAF50"));
};
}

// 공지사항 버튼 호버 효과
var announcementIcon = this.FindControl<TextBlock>("AnnouncementIcon");
var announcementText = this.FindControl<TextBlock>("AnnouncementText");
var announcementButton = this.FindControl<Button>("AnnouncementButton");
if (announcementButton != null)
{
announcementButton.PointerEntered += (s, e) =>
{
if (announcementIcon != null) announcementIcon.Foreground = new SolidColorBrush(Color.Parse("#546E7A"));
if (announcementText != null) announcementText.Foreground = new SolidColorBrush(Color.Parse("#546E7A"));
};
announcementButton.PointerExited += (s, e) =>
{
if (announcementIcon != null) announcementIcon.Foreground = new SolidColorBrush(Color.Parse("#78909C"));
if (announcementText != null) announcementText.Foreground = new SolidColorBrush(Color.Parse("#78909C"));
};
}
}

private void MainWindow_Opened(object sender, EventArgs e)
{
// 창이 열린 후 HeaderGrid 강제 렌더링 갱신 (더 강력하게)
UpdateLayout();
// Same refresh as the first pass in MainWindow_Loaded: it invalidates the grid and its direct
// children and forces an immediate layout pass.
var headerGrid = this.FindControl<Grid>("HeaderGrid");
if (headerGrid != null)
{
headerGrid.InvalidateMeasure();
headerGrid.InvalidateArrange();
headerGrid.UpdateLayout();

// HeaderGrid 내부의 모든 Button 강제 갱신
foreach (var child in headerGrid.Children)
{
// Only direct children are invalidated. Nested descendants are laid out again through their
// parent's pass.
if (child is Avalonia.Controls.Control control)
{
control.InvalidateMeasure();
control.InvalidateArrange();
}
}
}
}

private void MainWindow_Loaded(object sender, RoutedEventArgs e)
{
// XAML 로드 후 강제 렌더링 갱신 (더 강력하게)
UpdateLayout();
var headerGrid = this.FindControl<Grid>("HeaderGrid");
if (headerGrid != null)
{
headerGrid.InvalidateMeasure();
headerGrid.InvalidateArrange();
headerGrid.UpdateLayout();

// HeaderGrid 내부의 모든 Button 강제 갱신
foreach (var child in headerGrid.Children)
{
if (child is Avalonia.Controls.Control control)
{
control.InvalidateMeasure();
control.InvalidateArrange();
}
}
}

// 추가로 렌더링 강제 갱신
Avalonia.Threading.Dispatcher.UIThread.Post(() =>
{
// The second pass runs after the current dispatcher work, at Loaded priority, so the header is
// measured again once pending layout has settled. The grid is looked up again inside the closure.
UpdateLayout();
var headerGridPost = this.FindControl<Grid>("HeaderGrid");
if (headerGridPost != null)
{
headerGridPost.InvalidateMeasure();
headerGridPost.InvalidateArrange();
headerGridPost.UpdateLayout();
foreach (var child in headerGridPost.Children)
{
if (child is Avalonia.Controls.Control control)
{
control.InvalidateMeasure();
control.InvalidateArrange();
}
}
}
}, Avalonia.Threading.DispatcherPriority.Loaded);
}

private void HomeButton_Click(object sender, RoutedEventArgs e)
{
// Indices 0, 1 and 2 must match how the view maps CurrentTab to visible content.
_viewModel.CurrentTab = 0; // 0 = Home
}

private void SettingsButton_Click(object sender, RoutedEventArgs e)
{
_viewModel.CurrentTab = 1; // 1 = Settings
}

private void MyPageButton_Click(object sender, RoutedEventArgs e)
{
_viewModel.CurrentTab = 2; // 2 = MyPage
}

private void OpenMyPageWeb_Click(object sender, RoutedEventArgs e)
{
try
{
// 고정 웹 주소 열기
Process.Start(new ProcessStartInfo("https://vpn-portal.example/mypage") { UseShellExecute = true });
}
catch (Exception ex)
{
_viewModel.StatusMessage = $"마이페이지를 열 수 없습니다: {ex.Message}";
}
}

private void OpenAboutWindow_Click(object sender, RoutedEventArgs e)
{
try
{
var aboutWindow = new AboutWindow();
// The about window is modal to this one, but the returned task is not awaited, so the handler
// returns at once and only errors raised while creating or starting the window reach the catch.
aboutWindow.ShowDialog(this);
}
catch (Exception ex)
{
_viewModel.StatusMessage = $"앱 정보 창을 열 수 없습니다: {ex.Message}";
}
}

/// <summary>
/// Invoked through OnUpdateWindowRequested. The window opens without an owner and is not modal.
/// </summary>
private void OpenUpdateWindow()
{
// UI 스레드에서 실행되므로 Show()로 창 표시
try
{
var updateWindow = new UpdateWindow();
updateWindow.Show();
}
catch (Exception ex)
{
_viewModel.StatusMessage = $"업데이트 윈도우를 열 수 없습니다: {ex.Message}";
}
}

private void LogoButton_Click(object sender, RoutedEventArgs e)
{
try
{
Process.Start(new ProcessStartInfo("https://vpn-portal.example") { UseShellExecute = true });
}
catch (Exception ex)
{
_viewModel.StatusMessage = $"홈페이지를 열 수 없습니다: {ex.Message}";
}
}

private void SubscribeButton_Click(object sender, RoutedEventArgs e)
{
try
{
Process.Start(new ProcessStartInfo("https://vpn-portal.example/register") { UseShellExecute = true });
}
catch (Exception ex)
{
_viewModel.StatusMessage = $"구독 페이지를 열 수 없습니다: {ex.Message}";
}
}

private void AnnouncementButton_Click(object sender, RoutedEventArgs e)
{
try
{
Process.Start(new ProcessStartInfo("https://vpn-portal.example/announcements") { UseShellExecute = true });
}
catch (Exception ex)
{
_viewModel.StatusMessage = $"공지사항 페이지를 열 수 없습니다: {ex.Message}";
}
}

private async System.Threading.Tasks.Task<bool> ShowConfirmDisconnectDialog(string message)
{
try
{
// Modal to this window; awaiting it suspends the caller until the user picks a button.
var result = await MsBox.Avalonia.MessageBoxManager
.GetMessageBoxStandard("연결 확인", message, MsBox.Avalonia.Enums.ButtonEnum.YesNo)
.ShowWindowDialogAsync(this);

// Only Yes gives true. No or closing the box without a choice gives false.
return result == MsBox.Avalonia.Enums.ButtonResult.Yes;
}
catch (Exception ex)
{
// 다이얼로그 표시 실패 시 기본적으로 진행 허용하지 않음
_viewModel.StatusMessage = $"다이얼로그 표시 오류: {ex.Message}";
return false;
}
}

private async System.Threading.Tasks.Task<bool> ShowLanguageRestartDialog()
{
try
{
// The text is fixed in three languages, so it reads the same whichever language is active.
var title = "Language / 언어 / 语言";
var message = "To fully apply the language change, the app must restart.\n" +
"Would you like to restart now?\n\n" +
"언어 변경을 완전히 적용하려면 앱을 재시작해야 합니다.\n" +
"지금 재시작하시겠습니까?\n\n" +
"要完全应用语言更改，需要重新启动应用程序。\n" +
"您要立即重新启动吗?";
var result = await MsBox.Avalonia.MessageBoxManager
.GetMessageBoxStandard(title, message, MsBox.Avalonia.Enums.ButtonEnum.YesNo)
.ShowWindowDialogAsync(this);
return result == MsBox.Avalonia.Enums.ButtonResult.Yes;
}
catch (Exception)
{
// A failure here returns false without setting StatusMessage, unlike the other handlers.
return false;
}
}
}
}
