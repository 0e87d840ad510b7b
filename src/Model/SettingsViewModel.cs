/*
 * Binds the settings window to SettingsStore by section and key. Each store-backed getter passes a
 * default, and integer getters also pass a range applied on read. Every setter goes through the
 * private Set, which writes to the store and then re-raises the rate-control, size-estimate and
 * buffer-folder properties. The class also fills the combo-box choice lists, mirrors the startup
 * registration, tracks engine status and runs the update check and install flow. When the store
 * reports an outside change, it raises every property and LanguageChanged.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using System.Windows;
using ScreenBlackbox.Settings.Services;

namespace ScreenBlackbox.Settings.Model;

/// <summary>
/// 설정 창이 바인딩하는 ViewModel.
///
/// 값을 바꾸면 즉시 settings.json에 등록되고(SettingsStore가 debounce), 캡처 엔진이 변경을 감지해 적용한다.
/// 이 깃에서는 캡처 엔진이 없으므로 값을 JSON에 쓰기만 한다.
/// 다른 프론트에서는 {section, key}의 의미가 같기 때문에 이 클래스를 그대로 공유할 수 있다.
/// </summary>
public sealed class SettingsViewModel : ObservableObject
{
    private readonly SettingsStore _store;

    public SettingsViewModel(SettingsStore store)
    {
        _store = store;
        // A change made outside the window may include the language, so this raises
        // LanguageChanged along with every property.
        _store.ChangedExternally += () =>
        {
            OnAllPropertiesChanged();
            LanguageChanged?.Invoke();
        };
        // Fills the lists and _monitors before first use; WorstCaseBytes needs _monitors for the
        // monitor size.
        RefreshLists();
        // 실제 레지스트리 상태로 초기화 — 설정 파일을 신뢰하지 않는다(exe가 이사하면 Run 항목이 옛 경로를 가리킨다).
        _startWithWindows = StartupRegistration.IsEnabled();
    }

    public const string DefaultSaveHotkey = "Alt+F10";
    public const string DefaultToggleHotkey = "Alt+F9";

    /// <summary>언어가 외부(트레이의 원클릭 전환)에서 바뀌었을 때. 창은 UI 문자열을 코드에서 다시 쓰므로 바인딩 만으로는 갱신되지 않는다.</summary>
    public event Action? LanguageChanged;

    /// <summary>설정 파일 경로.</summary>
    public string SettingsPath => _store.FilePath;

    /// <summary>UI 문자열은 리소스(Resources/Strings.*.xaml)에서 가져온다 — 언어 전환은 DynamicResource가 처리하므로 코드는 키만 안다.</summary>
    private static string T(string key) => Application.Current.TryFindResource(key) as string ?? key;

    /// <summary>
    /// The property name comes from CallerMemberName. The derived values are raised after every
    /// write, whichever key changed.
    /// </summary>
    private void Set(string section, string key, JsonNode? value, [CallerMemberName] string? property = null)
    {
        _store.Set(section, key, value);
        OnPropertyChanged(property);
        // Rate control 계열 속성은 모드가 바뀌지 않아도 숫자가 바뀌면 계산값이 바뀐다.
        OnPropertyChanged(nameof(IsQualityMode));
        OnPropertyChanged(nameof(IsBitrateMode));
        OnPropertyChanged(nameof(Estimate));
        OnPropertyChanged(nameof(EstimateWarning));
        OnPropertyChanged(nameof(BufferFolderInfo));
    }

    // -------------------------------------------------- Replay

    public bool ReplayEnabled
    {
        get => _store.GetBool("replay", "enabled", true);
        set => Set("replay", "enabled", value);
    }

    public string BufferSeconds
    {
        // Exposed as a string to match the BufferChoices ids. The read is clamped to 10–3600 with
        // 300 as default, but the setter stores the parsed number as given.
        get => _store.GetInt("replay", "bufferSeconds", 300, 10, 3600).ToString();
        set => Set("replay", "bufferSeconds", int.Parse(value));
    }

    /// <summary>저장본 폴더. 비워 두면 기본값(동영상\ScreenBlackbox)을 쓴다 — 실제 경로를 써 넣지 않으므로 User 폴더가 바뀌어도 따라간다.</summary>
    public static string DefaultClipFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "ScreenBlackbox");

    public string ClipFolder
    {
        get
        {
            string f = _store.GetString("replay", "folder", "");
            // An empty stored value means the default folder under My Videos.
            return string.IsNullOrWhiteSpace(f) ? DefaultClipFolder : f;
        }
        // Choosing the default path (compared case-insensitively) stores an empty string, so the
        // location keeps following the user's video folder.
        set => Set("replay", "folder", string.Equals(value, DefaultClipFolder, StringComparison.OrdinalIgnoreCase) ? "" : value);
    }

    /// <summary>임시 버퍼 폴더. 비워 두면 기본값(%LOCALAPPDATA%\ScreenBlackbox\Buffer). 저장본 폴더와는 별개다.</summary>
    public static string DefaultBufferFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ScreenBlackbox", "Buffer");

    public string BufferFolder
    {
        get
        {
            string f = _store.GetString("replay", "bufferFolder", "");
            return string.IsNullOrWhiteSpace(f) ? DefaultBufferFolder : f;
        }
        set => Set("replay", "bufferFolder", string.Equals(value, DefaultBufferFolder, StringComparison.OrdinalIgnoreCase) ? "" : value);
    }

    /// <summary>디스크 공간 계산의 기준. 경로의 루트를 자르므로 → 뒤에 붙인 문자열이 루트로 남지 않게 정규화해서 넘긴다.</summary>
    private double BufferFreeBytes
    {
        get
        {
            try
            {
                // GetFullPath resolves relative paths before GetPathRoot takes the drive root that
                // DriveInfo needs.
                return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(BufferFolder))!).AvailableFreeSpace;
            }
            catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException)
            {
                return double.MaxValue; // 드라이브를 읽지 못하면 공간 경고를 내지 않는다
            }
        }
    }

    /// <summary>임시 버퍼 폴더 한 줄 안내 — 경로와 드라이브 여유 공간.</summary>
    public string BufferFolderInfo =>
        string.Format(T("Replay.Buffer.Info"), BufferFolder, FormatBytes(BufferFreeBytes));

    // -------------------------------------------------- 알림

    public bool NotifySound
    {
        get => _store.GetBool("notifications", "sound", true);
        set => Set("notifications", "sound", value);
    }

    public bool NotifyToast
    {
        get => _store.GetBool("notifications", "toast", true);
        set => Set("notifications", "toast", value);
    }

    // -------------------------------------------------- Video

    public string Monitor
    {
        get => _store.GetString("video", "monitor", "primary");
        // Null writes are ignored, keeping the stored monitor id.
        set { if (value is not null) Set("video", "monitor", value); }
    }

    public string Resolution
    {
        get => _store.GetString("video", "resolution", "native");
        set => Set("video", "resolution", value);
    }

    public string Fps
    {
        get => _store.GetInt("video", "fps", 60, 10, 240).ToString();
        set => Set("video", "fps", int.Parse(value));
    }

    public string Codec
    {
        get => _store.GetString("video", "codec", "h264");
        set => Set("video", "codec", value);
    }

    /// <summary>인코더. auto = GPU 하드웨어 가속이 되는 PC에서는 H.264 하드웨어, 아니면 소프트웨어.</summary>
    public string Encoder
    {
        get => _store.GetString("video", "encoder", "auto");
        set => Set("video", "encoder", value);
    }

    /// <summary>Rate control 방식. quality = CQP/CQ(화질 모드), bitrate = CBR/VBR(용량 모드).</summary>
    public string RateControl
    {
        get => _store.GetString("video", "rateControl", "quality");
        set => Set("video", "rateControl", value);
    }

    /// <summary>
    /// Any value other than "bitrate", including an unknown one, counts as quality mode.
    /// </summary>
    public bool IsQualityMode => RateControl != "bitrate";
    public bool IsBitrateMode => RateControl == "bitrate";

    public string Quality
    {
        get => _store.GetString("video", "quality", "high");
        set => Set("video", "quality", value);
    }

    /// <summary>비트레이트 모드의 목표값(Mbps).</summary>
    public int BitrateMbps
    {
        get => _store.GetInt("video", "bitrateMbps", 30, 1, 500);
        // Clamped before writing, matching the 1–500 range used on read.
        set => Set("video", "bitrateMbps", Math.Clamp(value, 1, 500));
    }

    public string EncoderPreset
    {
        get => _store.GetString("video", "encoderPreset", "balanced");
        set => Set("video", "encoderPreset", value);
    }

    public bool ShowCursor
    {
        get => _store.GetBool("video", "showCursor", true);
        set => Set("video", "showCursor", value);
    }

    /// <summary>버퍼가 차지할 수 있는 최대 용량 추정.</summary>
    public string Estimate
    {
        get
        {
            double worst = WorstCaseBytes();
            // Reuses the clamped BufferSeconds string, so the duration shown matches the value
            // used in WorstCaseBytes.
            int seconds = int.Parse(BufferSeconds);
            return string.Format(T("Video.Estimate"), FormatBytes(worst), FormatDuration(seconds));
        }
    }

    /// <summary>디스크에 안 들어갈 때만 채워진다.</summary>
    public string EstimateWarning
    {
        get
        {
            double free = BufferFreeBytes;
            // Warns unless the estimate plus a 1 GiB reserve fits. With 5 GiB free, a 4.5 GiB
            // estimate warns and a 3.9 GiB one does not. When the drive cannot be read, free is
            // double.MaxValue, so no warning appears.
            if (WorstCaseBytes() + 1024d * 1024 * 1024 <= free) return "";
            return string.Format(T("Video.Estimate.Limit"), FormatBytes(free));
        }
    }

    private double WorstCaseBytes()
    {
        // Matches the stored device name. "primary" or an unknown name falls back to the primary
        // monitor, and an empty list falls back to 1920x1080.
        MonitorInfo? m = _monitors.FirstOrDefault(m => m.DeviceName == Monitor) ?? _monitors.FirstOrDefault(m => m.IsPrimary);
        double width = m?.Width ?? 1920;
        double height = m?.Height ?? 1080;

        // 해상도 상한은 세로 기준이다.
        int cap = Resolution switch { "2160p" => 2160, "1440p" => 1440, "1080p" => 1080, "720p" => 720, _ => 0 };
        // Only scales down and keeps the aspect ratio: 2560x1440 capped at 1080p gives width
        // round(2560*1080/1440) = 1920.
        if (cap > 0 && cap < height)
        {
            width = Math.Round(width * cap / height);
            height = cap;
        }

        int fps = int.Parse(Fps);

        double bitsPerSecond;
        if (IsBitrateMode)
        {
            // Bitrate mode budgets 1.5 times the target. For example, 30 Mbps gives 45,000,000
            // bits/s, and over 300 s that is 1,687,500,000 bytes, shown as "1.6 GB".
            bitsPerSecond = BitrateMbps * 1_000_000d * 1.5;
        }
        else
        {
            double pixelsPerSecond = width * height * fps;
            // Bits per pixel by quality; "high" and unknown values use 0.16. For example,
            // 1920x1080 at 60 fps is 124,416,000 px/s, or 19,906,560 bits/s, which over 300 s is
            // 746,496,000 bytes, shown as "712 MB".
            double bpp = Quality switch { "low" => 0.06, "medium" => 0.1, "ultra" => 0.25, _ => 0.16 };
            bitsPerSecond = pixelsPerSecond * bpp;
        }

        return bitsPerSecond / 8 * int.Parse(BufferSeconds);
    }

    /// <summary>
    /// Uses binary units. Below 1 GiB the value is shown as whole megabytes.
    /// </summary>
    private static string FormatBytes(double bytes) =>
        bytes >= 1024d * 1024 * 1024
            ? $"{bytes / (1024d * 1024 * 1024):0.0} GB"
            : $"{bytes / (1024d * 1024):0} MB";

    private static string FormatDuration(int seconds)
    {
        // 45 uses the seconds text, 120 the minutes text with 2, and 90 the combined text with 1
        // and 30.
        if (seconds < 60) return string.Format(T("Unit.Seconds"), seconds);
        return seconds % 60 == 0
            ? string.Format(T("Unit.Minutes"), seconds / 60)
            : string.Format(T("Unit.MinutesSeconds"), seconds / 60, seconds % 60);
    }

    // -------------------------------------------------- Audio

    public bool DesktopEnabled
    {
        get => _store.GetBool("audio.desktop", "enabled", true);
        set => Set("audio.desktop", "enabled", value);
    }

    public string DesktopDevice
    {
        get => _store.GetString("audio.desktop", "device", "default");
        set { if (value is not null) Set("audio.desktop", "device", value); }
    }

    public int DesktopVolume
    {
        get => _store.GetInt("audio.desktop", "volume", 100, 0, 200);
        // Written as given; the 0–200 range is applied only when read back.
        set => Set("audio.desktop", "volume", value);
    }

    public bool MicEnabled
    {
        get => _store.GetBool("audio.microphone", "enabled", false);
        set => Set("audio.microphone", "enabled", value);
    }

    public string MicDevice
    {
        get => _store.GetString("audio.microphone", "device", "default");
        set { if (value is not null) Set("audio.microphone", "device", value); }
    }

    public int MicVolume
    {
        get => _store.GetInt("audio.microphone", "volume", 100, 0, 200);
        set => Set("audio.microphone", "volume", value);
    }

    public string AudioTracks
    {
        get => _store.GetString("audio", "tracks", "mixed+separate");
        set => Set("audio", "tracks", value);
    }

    public string AudioBitrate
    {
        // Read clamped to 96–192 kbps with 160 as default, and kept as a string to match the combo
        // ids.
        get => _store.GetInt("audio", "bitrateKbps", 160, 96, 192).ToString();
        set => Set("audio", "bitrateKbps", int.Parse(value));
    }

    // -------------------------------------------------- Hotkeys

    public string SaveHotkey
    {
        get => _store.GetString("hotkeys", "saveReplay", DefaultSaveHotkey);
        set => Set("hotkeys", "saveReplay", value);
    }

    public string ToggleHotkey
    {
        get => _store.GetString("hotkeys", "toggleReplay", DefaultToggleHotkey);
        set => Set("hotkeys", "toggleReplay", value);
    }

    // -------------------------------------------------- General

    public string Language
    {
        get => _store.GetString("general", "language", "ko");
        set
        {
            Set("general", "language", value);
            // Raised here as well as on outside change, so the window rewrites its code-set
            // strings after either path.
            LanguageChanged?.Invoke(); // ko/en 둘 다 DynamicResource이므로 창은 문자열을 코드에서 다시 쓴다(트레이의 원클릭 전환도 여기를 탄다)
        }
    }

    public bool StartWithWindows
    {
        get => _startWithWindows;
        set
        {
            // Reads the registry back instead of trusting the requested value, then copies the
            // result into the file.
            StartupRegistration.Set(value);
            _startWithWindows = StartupRegistration.IsEnabled();
            // 파일은 설정 창을 다시 연 화면을 위해 맞춘다(원본은 레지스트리).
            Set("general", "startWithWindows", _startWithWindows);
        }
    }

    private bool _startWithWindows;

    /// <summary>엔진 상태. false면 버퍼를 굴리지 않는다 — 설정 창 상단에 경고로 보여 준다</summary>
    public bool EngineRunning
    {
        get => _engineRunning;
        set
        {
            // Held only in memory and never written to the store; the three dependent properties
            // are raised together.
            if (_engineRunning == value) return;
            _engineRunning = value;
            OnPropertyChanged(nameof(EngineRunning));
            OnPropertyChanged(nameof(EngineStopped));
            OnPropertyChanged(nameof(EngineStatusText));
        }
    }
    private bool _engineRunning;

    /// <summary>XAML의 Visibility 바인딩이 불리언 역변환을 표준으로 지원하지 않으므로 따로 준다.</summary>
    public bool EngineStopped => !_engineRunning;

    public string EngineStatusText => T(_engineRunning ? "Engine.Running" : "Engine.Stopped");

    // -------------------------------------------------- Updates

    /// <summary>업데이트 섹션에 표시할 상태 문구(최신/새 버전/다운로드 중).</summary>
    public string UpdateStatus
    {
        get => _updateStatus;
        private set { _updateStatus = value; OnPropertyChanged(nameof(UpdateStatus)); }
    }
    /// <summary>확인이 발견한 새 버전. "지금 설치"는 이것을 내려받는다.</summary>
    private UpdateInfo? _update;
    private string _updateStatus = "";
    private bool _updateBusy;

    /// <summary>"지금 설치" 버튼 활성 조건 — 확인으로 새 버전을 발견한 상태.</summary>
    public bool UpdateAvailable => _update is not null && !_updateBusy;
    /// <summary>"확인" 버튼 활성 조건 — 엔드포인트가 채워져 있고 진행 중인 작업이 없을 때(NotConfigured/확인 중/다운로드 중).</summary>
    public bool CanCheckUpdates => UpdateService.IsConfigured && !_updateBusy;

    /// <summary>
    /// Both button conditions depend on the busy flag, so both are raised on each change.
    /// </summary>
    private void SetUpdateBusy(bool busy)
    {
        _updateBusy = busy;
        OnPropertyChanged(nameof(UpdateAvailable));
        OnPropertyChanged(nameof(CanCheckUpdates));
    }

    public async Task CheckForUpdatesAsync()
    {
        // Without a configured endpoint, only the message is set and the busy flag is left
        // untouched.
        if (!UpdateService.IsConfigured) { UpdateStatus = T("Update.NotConfigured"); return; }
        SetUpdateBusy(true);
        UpdateStatus = T("Update.Checking");
        try
        {
            // A null result means no newer version. That also clears any previously found update,
            // which disables "install now".
            _update = await UpdateService.CheckAsync();
            UpdateStatus = _update is null
                ? string.Format(T("Update.UpToDate"), Version)
                : string.Format(T("Update.Available"), _update.Version.ToString(3), Version);
        }
        catch (InvalidOperationException)
        {
            _update = null;
            UpdateStatus = T("Update.Failed");
        }
        // Reached after success or the caught failure, so the check button becomes usable again.
        SetUpdateBusy(false);
    }

    /// <summary>내려받아 인스톨러를 실행한다. 설정 창의 더티 상태를 먼저 디스크에 쓴다. 성공 시 true.</summary>
    public async Task<bool> InstallUpdateAsync()
    {
        // Requires a prior check that found an update.
        if (_update is null) return false;
        SetUpdateBusy(true);
        try
        {
            // Progress reports a fraction that is multiplied by 100 for the message. It is created
            // on the calling thread, so updates are posted back to that context.
            var progress = new Progress<double>(p => UpdateStatus = string.Format(T("Update.Downloading"), p * 100));
            string installer = await UpdateService.DownloadAsync(_update, progress);
            // Writes any pending debounced changes to disk before the installer starts.
            _store.Flush();
            UpdateStatus = T("Update.Installing");
            UpdateService.Install(installer);
            // Busy stays set on success, so both buttons remain disabled while the installer runs.
            return true;
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            UpdateStatus = T("Update.DownloadFailed");
            // Busy is cleared only on failure, letting the user retry.
            SetUpdateBusy(false);
            return false;
        }
    }

    /// <summary>
    /// Formats as major.minor.build, or an empty string when the assembly has no version.
    /// </summary>
    public string Version =>
        typeof(SettingsViewModel).Assembly.GetName().Version is { } v
            ? $"{v.Major}.{v.Minor}.{v.Build}"
            : "";

    // -------------------------------------------------- 목록

    private IReadOnlyList<MonitorInfo> _monitors = Array.Empty<MonitorInfo>();

    /// <summary>
    /// The instances stay fixed for binding; RefreshLists replaces only their contents.
    /// </summary>
    public ObservableCollection<Choice> BufferChoices { get; } = new();
    public ObservableCollection<Choice> MonitorChoices { get; } = new();
    public ObservableCollection<Choice> OutputDevices { get; } = new();
    public ObservableCollection<Choice> InputDevices { get; } = new();

    /// <summary>목록을 콤보에 채우고, 선택값은 목록에 없어도 그대로 보여준다(장치가 분리된 경우)</summary>
    public void RefreshLists()
    {
        // The preset durations are listed first. A stored value outside the presets, such as 45,
        // is appended and labelled with its duration rather than the not-connected text.
        Replace(BufferChoices, BufferSeconds, new[] { 30, 60, 120, 180, 300, 600, 900, 1200, 1800 }
            .Select(s => new Choice(s.ToString(), FormatDuration(s))), FormatDuration(int.Parse(BufferSeconds)));

        // Re-enumerated on each refresh; WorstCaseBytes reads this snapshot.
        _monitors = Monitors.List();
        Replace(MonitorChoices, Monitor,
            new[] { new Choice("primary", T("Video.Monitor.Primary")) }
                .Concat(_monitors.Select(m => new Choice(m.DeviceName,
                    string.Format(T("Video.Monitor.Item"), m.Number, m.Width, m.Height) + (m.IsPrimary ? T("Video.Monitor.PrimaryTag") : "")))));

        Replace(OutputDevices, DesktopDevice,
            new[] { new Choice("default", T("Audio.DefaultDevice")) }
                .Concat(AudioDevices.Outputs().Select(d => new Choice(d.Id, d.Name))));
        Replace(InputDevices, MicDevice,
            new[] { new Choice("default", T("Audio.DefaultDevice")) }
                .Concat(AudioDevices.Inputs().Select(d => new Choice(d.Id, d.Name))));

        // Raised after repopulating so the combos reselect the stored ids in the new lists.
        OnPropertyChanged(nameof(Monitor));
        OnPropertyChanged(nameof(DesktopDevice));
        OnPropertyChanged(nameof(MicDevice));
        OnPropertyChanged(nameof(BufferSeconds));
        OnPropertyChanged(nameof(EngineStatusText));
        OnPropertyChanged(nameof(BufferFolderInfo));
        OnPropertyChanged(nameof(Estimate));
        OnPropertyChanged(nameof(EstimateWarning));
    }

    private static void Replace(ObservableCollection<Choice> target, string selectedId, IEnumerable<Choice> items, string? missingLabel = null)
    {
        target.Clear();
        foreach (var c in items) target.Add(c);

        // Appends the stored id when no entry matches, so the selection still shows, labelled as
        // not connected unless a label is given.
        if (target.All(c => c.Id != selectedId))
            target.Add(new Choice(selectedId, missingLabel ?? T("Common.NotConnected")));
    }
}
