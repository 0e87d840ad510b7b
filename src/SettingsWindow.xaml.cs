using System.Windows;
using ScreenBlackbox.Settings.Editor;
using ScreenBlackbox.Settings.Model;
using ScreenBlackbox.Settings.Services;

namespace ScreenBlackbox.Settings;

/// <summary>설정 창. 값은 전부 <see cref="SettingsViewModel"/>에 바인딩되고 여기는 버튼과 엔진 상태뿐이다.</summary>
public partial class SettingsWindow : Window
{
    private readonly SettingsViewModel _vm;

    public SettingsWindow(SettingsViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;
        _vm.EngineRunning = EngineControl.IsRunning;
    }

    /// <summary>The engine may have started or stopped while the window was in the background.</summary>
    private void OnActivated(object? sender, EventArgs e) => _vm.EngineRunning = EngineControl.IsRunning;

    private async void OnCheckUpdates(object sender, RoutedEventArgs e) => await _vm.CheckForUpdatesAsync();

    /// <summary>On success the program shuts down so that the installer can replace it.</summary>
    private async void OnInstallUpdate(object sender, RoutedEventArgs e)
    {
        if (await _vm.InstallUpdateAsync()) Application.Current.Shutdown();
    }

    private void OnOpenEditor(object sender, RoutedEventArgs e) => EditorWindow.Open(_vm.SettingsPath, _vm.ClipFolder, null);
}
