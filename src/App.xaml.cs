using System.IO;
using System.Windows;
using ScreenBlackbox.Settings.Editor;
using ScreenBlackbox.Settings.Model;
using ScreenBlackbox.Settings.Services;

namespace ScreenBlackbox.Settings;

/// <summary>시작점. 설정 파일과 ViewModel을 만들고, 인수로 파일이 오면 편집기를, 아니면 설정 창을 띄운다.</summary>
public partial class App : Application
{
    private SettingsStore? _store;

    private void OnStartup(object sender, StartupEventArgs e)
    {
        // settings.json sits in the program's LocalApplicationData folder, the parent of the default buffer folder.
        string folder = Path.GetDirectoryName(SettingsViewModel.DefaultBufferFolder)!;
        _store = new SettingsStore(Path.Combine(folder, "settings.json"));
        var vm = new SettingsViewModel(_store);
        ApplyLanguage(vm);
        vm.LanguageChanged += () => ApplyLanguage(vm);

        if (e.Args.Length > 0 && File.Exists(e.Args[0])) EditorWindow.Open(vm.SettingsPath, vm.ClipFolder, e.Args[0]);
        else new SettingsWindow(vm).Show();
    }

    /// <summary>
    /// Swaps the one merged string dictionary (ko unless the setting is en), then rebuilds the lists
    /// whose names the view model formats from those strings.
    /// </summary>
    private void ApplyLanguage(SettingsViewModel vm)
    {
        string language = vm.Language == "en" ? "en" : "ko";
        Resources.MergedDictionaries.Clear();
        Resources.MergedDictionaries.Add(new ResourceDictionary
        {
            Source = new Uri($"pack://application:,,,/Resources/Strings.{language}.xaml"),
        });
        vm.RefreshLists();
    }

    private void OnExit(object sender, ExitEventArgs e) => _store?.Flush();
}
