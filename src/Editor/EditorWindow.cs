/*
 * Loads one video into a media player and lets the user crop it, cut it into kept ranges and place
 * subtitles, then encodes the result to a new MP4. Opening a file only records `_openingPath` and
 * starts the player. `OnMediaOpened` then builds the `EditModel`, resets the undo history and
 * enables the tools, and every handler returns early while `_model` is null. Each model `Changed`
 * event restarts a half-second timer that commits a snapshot string to `EditHistory`, and it
 * queues a single `Refresh` that redraws the stage, the crop overlay and the subtitle elements.
 * Undo and redo first flush that pending commit and then apply a stored snapshot under
 * `_restoring`, so the restore is not recorded as a new edit. While `_exportCancel` is non-null an
 * export is in flight, and opening files, dropping files and closing the window all check it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;
using Path = System.IO.Path;

namespace ScreenBlackbox.Settings.Editor;

/// <summary>영상 편집기 창. 모델은 <see cref="EditModel"/>이, 히스토리는 <see cref="EditHistory"/>가, 인코딩은 <see cref="ExportRunner"/>가 맡고 여기는 UI뿐이다.</summary>
public partial class EditorWindow : Window
{
    /// <summary>
    /// Font name given to a new subtitle when there is no earlier line to copy settings from.
    /// </summary>
    private const string DefaultFont = "Malgun Gothic";
    /// <summary>
    /// Half-width, in on-screen preview pixels rather than source pixels, of the square around each
    /// crop handle where a press or hover counts as hitting it; the drawn handle is only 5 pixels
    /// each way, so the hit area is larger than what is painted.
    /// </summary>
    private const double HandleSize = 10;
    // ---- 창 ----

    /// <summary>편집기 창을 띄운다(이미 열려 있으면 그 창을 쓴다). path가 null이면 열 파일을 고르게 한다.</summary>
    public static EditorWindow Open(string settingsPath, string clipFolder, string? path)
    {
        // Only one editor window is kept per application: if one already exists it is reused and
        // brought forward instead of creating a second.
        var existing = Application.Current.Windows.OfType<EditorWindow>().FirstOrDefault();
        if (existing is null)
        {
            existing = new EditorWindow(settingsPath, clipFolder);
            existing.Show();
        }
        else
        {
            if (existing.WindowState == WindowState.Minimized) existing.WindowState = WindowState.Normal;
            existing.Activate();
        }

        // Both branches end in `OpenFile`, so a request to open another file in a reused window
        // still asks before discarding unsaved edits.
        if (path is not null) existing.OpenFile(path);
        else existing.AskForFile();
        return existing;
    }

    // 편집기는 자기 리소스를 쓴다 — 설정창이 LoadComponent로 만든 창엔 메인 창 리소스가 연결되지 않는다.
    private static string T(string key) => Application.Current.TryFindResource(key) as string ?? key;

    /// <summary>
    /// A null (indeterminate) `IsChecked` counts as not in crop mode.
    /// </summary>
    private bool IsCropMode => CropTab.IsChecked ?? false;

    private readonly string _settingsPath;
    private readonly string _clipFolder;
    /// <summary>
    /// Holds model snapshot strings; `Reset` on each newly opened file means undo never crosses
    /// from one file into another.
    /// </summary>
    private readonly EditHistory _history = new();
    /// <summary>
    /// Debounce timer: `OnModelChanged` restarts it on every change, and when it fires the current
    /// snapshot is committed as one history entry.
    /// </summary>
    private readonly DispatcherTimer _commitTimer;
    /// <summary>
    /// Installed font families with a display name, sorted for the font combo box; built once in
    /// the constructor.
    /// </summary>
    private readonly List<FontItem> _fonts;

    /// <summary>
    /// Null until media opens successfully; nearly every handler returns early while it is null.
    /// </summary>
    private EditModel? _model;
    private string? _openingPath;       // 연결 중인 원본. OnMediaOpened에서 _model로 승격된다.
    private string? _exportedState;     // 마지막으로 저장한 상태 — 저장한 편집 상태면 다시 묻지 않고 닫는다.
    /// <summary>
    /// Tracks whether this window told the player to play, since the media player is driven
    /// manually through `Play` and `Pause`.
    /// </summary>
    private bool _playing;
    /// <summary>
    /// True only while an undo or redo snapshot is being applied, so the resulting `Changed` events
    /// do not restart the commit timer and record the restore as a fresh edit.
    /// </summary>
    private bool _restoring;
    private bool _syncing;              // 비율 버튼·새 파일 로딩처럼 이벤트를 흘려보낼 필요가 없을 때 막는 플래그.
    /// <summary>
    /// Coalesces bursts of `Changed` notifications into a single queued `Refresh`.
    /// </summary>
    private bool _refreshQueued;
    private double _position;           // 타임라인 시계 — 재생 중엔 화면 위치와 같고, 정지하면 Seek한 자리가 남는다.
    /// <summary>
    /// Non-null only while an export runs; `OpenFile`, `OnExport`, `OnDragOver` and `OnClosing` use
    /// it as the "exporting" flag.
    /// </summary>
    private CancellationTokenSource? _exportCancel;

    public EditorWindow(string settingsPath, string clipFolder)
    {
        InitializeComponent();
        _settingsPath = settingsPath;
        _clipFolder = clipFolder;

        _commitTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        _commitTimer.Tick += (_, _) => CommitHistory();
        _history.Changed += UpdateUndoButtons;

        // Font names are shown in the current UI language when the family provides one, otherwise
        // by `FontFamily.Source`.
        var language = System.Windows.Markup.XmlLanguage.GetLanguage(CultureInfo.CurrentUICulture.IetfLanguageTag);
        _fonts = Fonts.SystemFontFamilies
            .Select(f => new FontItem(f.FamilyNames.TryGetValue(language, out var name) ? name : f.Source, f))
            .OrderBy(f => f.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        FontBox.ItemsSource = _fonts;

        // Pausing before seeking keeps `OnRendering` from immediately moving the position away
        // again.
        TimelineView.SeekRequested += t =>
        {
            Pause();
            Seek(t);
        };
        TimelineView.SelectionChanged += UpdateTrimPanel;
        TimelineView.SubtitleClicked += s =>
        {
            SubtitleTab.IsChecked = true;
            SubtitleList.SelectedItem = s;
        };
        // Per-frame callback that follows playback; it is a static event, so `OnClosed`
        // unsubscribes to let the window be released.
        CompositionTarget.Rendering += OnRendering;

        // Tools stay disabled and a drop hint is shown until a file has opened.
        SetEditing(false);
        PreviewMessage.Text = T("Editor.DropHint");
        UpdateUndoButtons();
    }

    /// <summary>파일을 열되, 다른 편집 중인 파일이 있으면 확인을 받고 바꾼다.</summary>
    public bool AskForFile()
    {
        // The dialog starts in the clip folder when nothing is open, otherwise in the folder of
        // the current file.
        var dialog = new OpenFileDialog
        {
            Filter = T("Editor.OpenFilter"),
            InitialDirectory = _model is null ? _clipFolder : Path.GetDirectoryName(_model.Path),
        };
        // `ShowDialog` returns a nullable bool; Cancel or closing the dialog yields false and
        // nothing is opened.
        if (dialog.ShowDialog(this) != true) return false;
        OpenFile(dialog.FileName);
        return true;
    }

    public void OpenFile(string path)
    {
        // Ignored while an export is running, so the model being encoded is never replaced.
        if (_exportCancel is not null) return;
        // Normalized to a full path so the later same-file check in `OnExport` compares like with
        // like.
        path = Path.GetFullPath(path);
        if (_commitTimer.IsEnabled) CommitHistory(); // 대기 중인 변경도 편집으로 세고 묻는다
        // Asks only when there are edits that differ from the last exported state; declining
        // leaves the current file untouched.
        if (_model is not null && HasUnsavedEdits)
        {
            if (MessageBox.Show(this, T("Editor.DiscardEdits"), T("Editor.Title"),
                    MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
        }

        // Tear down everything tied to the old file first; with `_model` null, input handlers
        // ignore events until `OnMediaOpened` builds the new model.
        Pause();
        _model = null;
        TimelineView.Model = null;
        SubtitleList.ItemsSource = null;
        SubtitleLayer.Children.Clear();
        _subtitleElements.Clear();
        CropLayer.Children.Clear();
        SetEditing(false);

        // 열리는 경로를 기억해 두었다가 OnMediaOpened에서 모델을 만든다.
        _openingPath = path;
        // File name and title update right away, even though the media may still fail to open.
        FileNameText.Text = Path.GetFileName(path);
        FileInfoText.Text = "";
        Title = Path.GetFileName(path) + " - " + T("Editor.Title");
        PreviewMessage.Text = "";
        // Closing releases the previous media before the new source is assigned.
        Player.Close();
        Player.Source = new Uri(path);
        Player.Play(); // 재생하지 않으면 첫 프레임이 그려지지 않는다
    }

    private void OnMediaOpened(object sender, RoutedEventArgs e)
    {
        // Pauses at once after the `Play` issued in `OpenFile`, so the first frame is drawn but
        // playback does not continue.
        Player.Pause();
        _playing = false;

        var path = _openingPath;
        var w = Player.NaturalVideoWidth;
        var h = Player.NaturalVideoHeight;
        // Some media have no known duration; it is treated as 0, which fails the check below.
        var duration = Player.NaturalDuration.HasTimeSpan ? Player.NaturalDuration.TimeSpan.TotalSeconds : 0;
        // Rejected when no open is pending, either dimension is below 16 pixels, or the duration
        // is not positive; for example an 8×8 clip shows the open-failed message and no model is
        // built.
        if (path is null || w < 16 || h < 16 || duration <= 0)
        {
            PreviewMessage.Text = T("Editor.OpenFailed");
            return;
        }

        // The frame rate is read from the MP4 itself, and 60 is used when it cannot be determined.
        _model = new EditModel(path, w, h, duration, Mp4Info.FrameRate(path) ?? 60);
        _model.Changed += OnModelChanged;
        // The history starts at the untouched state and `_exportedState` is cleared, so the new
        // file counts as never saved.
        _history.Reset(_model.Snapshot());
        _exportedState = null;

        // The player is sized to the video's pixel dimensions, so stage coordinates equal source
        // pixels and crop offsets can be applied directly.
        Player.Width = w;
        Player.Height = h;
        TimelineView.Model = _model;
        SubtitleList.ItemsSource = _model.Subtitles;
        SetEditing(true);
        SyncRatioButtons();
        Refresh();
        // Starts at the beginning after the first `Refresh` has laid out the stage.
        Seek(0);
    }

    private void OnMediaFailed(object sender, ExceptionRoutedEventArgs e)
    {
        // Clearing the model makes all editing handlers inert until another file opens
        // successfully.
        _model = null;
        SetEditing(false);
        PreviewMessage.Text = T("Editor.OpenFailed") + "\n" + e.ErrorException?.Message;
    }

    private void SetEditing(bool enabled)
    {
        Tools.IsEnabled = enabled;
        ExportButton.IsEnabled = enabled;
        TimelineView.IsEnabled = enabled;
        PlayButton.IsEnabled = enabled;
    }

    /// <summary>
    /// True only when the history has edits and the current snapshot differs from the last exported
    /// one; for example edit, export, then undo gives a snapshot different from the exported one,
    /// so closing asks again.
    /// </summary>
    private bool HasUnsavedEdits => _model is not null && _history.HasEdits && _model.Snapshot() != _exportedState;

    // ---- 재생 ----

    private void Seek(double t)
    {
        // Out-of-range times are clamped, e.g. −0.2 becomes 0 and anything past the end becomes
        // `Duration`; `ShowPosition` then updates the clock even while paused.
        if (_model is null) return;
        t = Math.Clamp(t, 0, _model.Duration);
        Player.Position = TimeSpan.FromSeconds(t);
        ShowPosition(t);
    }

    private void Play()
    {
        // At or within one frame of the end of the last kept range, playback restarts from the
        // first kept range; otherwise it resumes at `NextKept(_position)`, falling back to the
        // first kept start when that returns null. E.g. kept [0–5] and [8–10] at 60 fps with the
        // position at 9.99: 9.99 ≥ 10 − 0.0167, so playback restarts at 0.
        if (_model is null || _playing) return;
        // 끝에 선 채로 재생을 누르면 처음부터가 기대한 동작이다.
        var target = _position >= _model.Kept[^1].End - _model.FrameTime
            ? _model.Kept[0].Start
            : _model.NextKept(_position) ?? _model.Kept[0].Start;
        // Skips a redundant seek when already within half a millisecond of the target.
        if (Math.Abs(target - _position) > 0.0005) Seek(target);
        Player.Play();
        _playing = true;
        PlayButton.Content = "\uE769"; // 재생 중에는 누르면 일시정지
        ShowPosition(target);
    }

    private void Pause()
    {
        // No-op when not playing, so callers can pause unconditionally.
        if (!_playing) return;
        Player.Pause();
        _playing = false;
        PlayButton.Content = "\uE768";
        // The position is read back from the player because playback has moved it since the last
        // seek.
        ShowPosition(Player.Position.TotalSeconds);
    }

    /// <summary>재생 중 지운 구간에 들어서면 다음 남길 구간으로 점프한다.</summary>
    private void OnRendering(object? sender, EventArgs e)
    {
        // Runs every rendered frame while playing: inside a removed range it jumps to the next
        // kept start; if there is none, it pauses and parks one frame before the end of the last
        // kept range.
        if (_model is null || !_playing) return;
        var t = Player.Position.TotalSeconds;
        if (!_model.IsKept(t))
        {
            var next = _model.NextKept(t);
            if (next is null) { Pause(); Seek(_model.Kept[^1].End - _model.FrameTime); return; }
            Player.Position = TimeSpan.FromSeconds(next.Value);
            t = next.Value;
        }
        // Keeps the playhead scrolled into view on the timeline.
        TimelineView.EnsureVisible(t);
        ShowPosition(t);
    }

    private void OnMediaEnded(object sender, RoutedEventArgs e)
    {
        Pause();
        // The natural end of the media may lie in a removed range, so the position is parked on
        // the last kept frame instead.
        if (_model is not null) Seek(_model.Kept[^1].End - _model.FrameTime);
    }

    private void ShowPosition(double t)
    {
        // The single place where `_position` changes; it also drives the timeline playhead, the
        // time text and which subtitles are visible.
        _position = t;
        TimelineView.Position = t;
        if (_model is not null) PositionText.Text = TimeText.Format(t) + " / " + TimeText.Format(_model.Duration);
        UpdateSubtitleVisibility();
    }

    private void OnPlayPause(object sender, RoutedEventArgs e)
    {
        if (_playing) Pause();
        else Play();
    }

    private void Step(double seconds)
    {
        if (_model is null) return;
        Pause();
        // Moves relative to the timeline clock rather than the player, runs through `_model.Snap`,
        // and then `Seek` clamps the result to the video.
        Seek(_model.Snap(_position + seconds));
    }

    /// <summary>
    /// With no model the step is 0, and `Step` returns early anyway.
    /// </summary>
    private void OnFrameBack(object sender, RoutedEventArgs e) => Step(-(_model?.FrameTime ?? 0));
    private void OnFrameForward(object sender, RoutedEventArgs e) => Step(_model?.FrameTime ?? 0);

    // 영상 클릭으로 재생/정지 — 자막 클릭은 각 요소에서 소비되므로 여기까지 오지 않는다.
    private void OnPreviewClick(object sender, MouseButtonEventArgs e)
    {
        // Ignored in crop mode so pressing the preview there does not toggle playback.
        if (_model is null || IsCropMode) return;
        if (_playing) Pause();
        else Play();
    }

    // ---- 모델 알림 ----

    /// <summary>표시·입력 컨트롤을 다시 맞추고 히스토리를 예약한다. 한 번에 여러 변경이 와도 한 번에 처리하게 묶는다.</summary>
    private void OnModelChanged()
    {
        // Changes applied by `Restore` skip the timer so they are not committed as new history.
        if (!_restoring)
        {
            // 타이머를 껐다 다시 켜면 간격이 새로 시작된다 — 계속 치는 입력도 마지막 변경에서 0.5초 뒤에 저장된다.
            _commitTimer.Stop();
            _commitTimer.Start();
        }

        // Only one `Refresh` is queued at a time; it runs at Render priority after the current
        // burst of changes.
        if (_refreshQueued) return;
        _refreshQueued = true;
        Dispatcher.BeginInvoke(DispatcherPriority.Render, (Action)Refresh);
    }

    private void CommitHistory()
    {
        // Stopping first means a pending tick cannot commit the same state a second time.
        _commitTimer.Stop();
        if (_model is not null) _history.Commit(_model.Snapshot());
    }

    private void Restore(string state)
    {
        if (_model is null) return;
        // The selected row index is kept across the restore and clamped to the new count, e.g.
        // index 3 with 2 lines left selects 1, and with no lines the index becomes −1 (no
        // selection).
        var index = SubtitleList.SelectedIndex;
        _restoring = true;
        _model.Restore(state);
        _restoring = false;
        SubtitleList.SelectedIndex = Math.Min(index, _model.Subtitles.Count - 1);
        SyncRatioButtons();
        Refresh();
    }

    private void OnUndo(object sender, RoutedEventArgs e) => Undo();
    private void OnRedo(object sender, RoutedEventArgs e) => Redo();

    private void Undo()
    {
        if (_model is null) return;
        // Pending changes are committed first so undo steps back over them instead of discarding
        // them.
        if (_commitTimer.IsEnabled) CommitHistory();
        if (_history.CanUndo) Restore(_history.Undo());
    }

    private void Redo()
    {
        if (_model is null) return;
        // Same flush as `Undo`, so redo sees an up-to-date history.
        if (_commitTimer.IsEnabled) CommitHistory();
        if (_history.CanRedo) Restore(_history.Redo());
    }

    private void UpdateUndoButtons()
    {
        UndoButton.IsEnabled = _history.CanUndo;
        RedoButton.IsEnabled = _history.CanRedo;
    }

    private void Refresh()
    {
        // Cleared first, so model changes made during this refresh queue another one.
        _refreshQueued = false;
        if (_model is null) return;
        LayoutStage();
        // 드래그 중이면 자막을 다시 만들지 않는다 — 누른 요소가 빠지면 마우스 캡처가 사라진다.
        if (_draggedSubtitle is null) RebuildSubtitles();
        TimelineView.InvalidateVisual();

        var c = _model.Crop;
        // The result size and length are appended only when something would differ from the
        // source: a crop, more than one kept range, a kept length shorter than the full length by
        // over a millisecond, or any subtitle.
        FileInfoText.Text =
            string.Format(T("Editor.Info"), _model.Width, _model.Height, _model.Fps.ToString("0.##"), TimeText.Format(_model.Duration)) +
            (_model.IsCropped || _model.Kept.Count > 1 || _model.KeptDuration < _model.Duration - 0.001 || _model.Subtitles.Count > 0
                ? "   →   " + string.Format(T("Editor.Result"), c.Width, c.Height, TimeText.Format(_model.KeptDuration))
                : "");
        CropSizeText.Text = string.Format(T("Editor.Crop.Size"), c.Width, c.Height);
        KeptText.Text = string.Format(T("Editor.Trim.Result"), TimeText.Format(_model.KeptDuration), _model.Kept.Count);
        // Reset is offered under the same trim test used for the result text above.
        ResetCutsButton.IsEnabled = _model.Kept.Count > 1 || _model.KeptDuration < _model.Duration - 0.001;
        NoSubtitlesText.Visibility = _model.Subtitles.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        SubtitleEditor.Visibility = SubtitleList.SelectedItem is null ? Visibility.Collapsed : Visibility.Visible;
        UpdateTrimPanel();
    }

    // ---- 도구 탭 ----

    private void OnTabChanged(object sender, RoutedEventArgs e)
    {
        // Ignored until the window has loaded, so tab events raised during construction do
        // nothing.
        if (!IsLoaded) return;
        // Entering crop mode pauses playback.
        if (IsCropMode) Pause();
        Refresh();
    }

    private void OnPreviewSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // The preview scale changes with the area size, and both the crop overlay and the outline
        // thickness depend on that scale.
        DrawCropOverlay();
        UpdateOutline();
    }

    private void LayoutStage()
    {
        if (_model is null) return;
        var c = _model.Crop;
        // Crop mode shows the whole frame so the box can be edited; otherwise the stage is only
        // crop-sized and the player is shifted by (−X, −Y), e.g. crop (100, 50, 1280, 720) puts
        // the player at (−100, −50).
        if (IsCropMode)
        {
            Stage.Width = _model.Width;
            Stage.Height = _model.Height;
            Canvas.SetLeft(Player, 0);
            Canvas.SetTop(Player, 0);
        }
        else
        {
            Stage.Width = c.Width;
            Stage.Height = c.Height;
            Canvas.SetLeft(Player, -c.X);
            Canvas.SetTop(Player, -c.Y);
        }
        // The subtitle layer always matches the crop size, because subtitle positions are
        // fractions of the cropped output.
        SubtitleLayer.Width = c.Width;
        SubtitleLayer.Height = c.Height;
        SubtitleLayer.Visibility = IsCropMode ? Visibility.Collapsed : Visibility.Visible;
        CropLayer.Visibility = IsCropMode ? Visibility.Visible : Visibility.Collapsed;
        DrawCropOverlay();
    }

    /// <summary>무대(Stage)를 통째로 PreviewArea에 맞추는 Viewbox의 배율과 자리 — 그릴 자리를 잡을 때마다 필요하다. 무대가 새로 그려지기 전(크기를 알 수 없음)이면 기본값.</summary>
    private (double scale, Vector offset) StageTransform()
    {
        var w = Stage.Width;
        var h = Stage.Height;
        // A NaN or non-positive stage size (not yet laid out) gives scale 1 and no offset.
        if (double.IsNaN(w) || w <= 0 || h <= 0) return (1, default);
        // Fits the stage inside the preview and centers it, e.g. stage 1920×1080 in a 960×600 area
        // gives scale min(0.5, 0.556) = 0.5 and offset (0, 30).
        var scale = Math.Min(PreviewArea.ActualWidth / w, PreviewArea.ActualHeight / h);
        return (scale, new Vector((PreviewArea.ActualWidth - w * scale) / 2, (PreviewArea.ActualHeight - h * scale) / 2));
    }

    private void SyncRatioButtons()
    {
        if (_model is null) return;
        // `_syncing` makes the `Checked` events raised by setting `IsChecked` here return early in
        // `OnRatioChecked` instead of writing back to the model.
        _syncing = true;
        foreach (RadioButton b in RatioPanel.Children) b.IsChecked = (string?)b.Tag == _model.Ratio;
        _syncing = false;
    }

    private void OnRatioChecked(object sender, RoutedEventArgs e)
    {
        // Each ratio button carries its ratio key in `Tag`, the same value stored in
        // `_model.Ratio`.
        if (_syncing || _model is null || sender is not RadioButton { Tag: string r }) return;
        _model.Ratio = r;
    }

    private void DrawCropOverlay()
    {
        // The overlay is rebuilt from scratch on every call; everything is in preview coordinates,
        // mapped from source pixels through `x` and `y`.
        CropLayer.Children.Clear();
        if (_model is null || !IsCropMode) return;
        var (scale, o) = StageTransform();
        var c = _model.Crop;
        double x(double v) => o.X + v * scale;
        double y(double v) => o.Y + v * scale;
        double l = x(c.X), t = y(c.Y), r = x(c.X + c.Width), b = y(c.Y + c.Height);

        // 밖을 반투명으로 덮는다 — 무엇이 남는지가 한눈에 보이게.
        var shade = new SolidColorBrush(Color.FromArgb(160, 0, 0, 0));
        // Four shade bands: top, bottom, and left and right strips between the top and bottom
        // edges of the box; `Rect` drops zero-size bands when the box touches the frame edge.
        Rect(o.X, o.Y, x(_model.Width), t, shade);
        Rect(o.X, b, x(_model.Width), y(_model.Height), shade);
        Rect(o.X, t, l, b, shade);
        Rect(r, t, x(_model.Width), b, shade);

        // 자르는 틀 + 3×3 가이드.
        var guide = new SolidColorBrush(Color.FromArgb(90, 255, 255, 255));
        // Rule-of-thirds lines are 1-pixel-wide rectangles, e.g. l = 0, r = 300 puts vertical
        // lines at 100 and 200.
        for (var i = 1; i <= 2; i++)
        {
            Rect(l + (r - l) * i / 3, t, l + (r - l) * i / 3 + 1, b, guide);
            Rect(l, t + (b - t) * i / 3, r, t + (b - t) * i / 3 + 1, guide);
        }
        Rect(l, t, r, b, null, Brushes.White, 1.5);

        // Each handle is drawn as a 10×10 square centered on its corner or edge midpoint.
        foreach (var (kx, ky) in Handles())
        {
            var hx = kx < 0 ? l : kx > 0 ? r : (l + r) / 2;
            var hy = ky < 0 ? t : ky > 0 ? b : (t + b) / 2;
            Rect(hx - 5, hy - 5, hx + 5, hy + 5, Brushes.White, new SolidColorBrush(Color.FromRgb(0x28, 0x28, 0x28)), 1);
        }

        // 크기 표시.
        var tag = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(200, 0, 0, 0)),
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(6, 2, 6, 2),
            IsHitTestVisible = false,
            Child = new TextBlock { Text = $"{c.Width} × {c.Height}", Foreground = Brushes.White, FontSize = 12 },
        };
        // The size label sits just inside the top-left corner of the box.
        Canvas.SetLeft(tag, l + 6);
        Canvas.SetTop(tag, t + 6);
        CropLayer.Children.Add(tag);
    }

    /// <summary>자르는 틀의 손잡이 — 네 모서리, 그리고 비율이 자유일 때만 네 변의 가운데.</summary>
    private IEnumerable<(int Kx, int Ky)> Handles()
    {
        // `kx` and `ky` are −1 for left/top, 1 for right/bottom and 0 for a midpoint; the four
        // corners always exist.
        yield return (-1, -1); yield return (1, -1); yield return (-1, 1); yield return (1, 1);
        // The edge-midpoint handles are added only when `RatioValue` is null.
        if (_model?.RatioValue is not null) yield break;
        yield return (0, -1); yield return (0, 1); yield return (-1, 0); yield return (1, 0);
    }

    /// <summary>미리보기 좌표를 원본 영상 좌표로 바꾼다.</summary>
    private Point ToSource(Point p)
    {
        var (scale, o) = StageTransform();
        // Inverse of `StageTransform`; in crop mode the stage is the whole frame, so the result is
        // in source pixels. E.g. scale 0.5 with offset (0, 30) maps (100, 130) to (200, 200).
        return new Point((p.X - o.X) / scale, (p.Y - o.Y) / scale);
    }

    private enum CropDrag { None, New, Move, Resize }

    private CropDrag _cropDrag;
    private Point _cropAnchor;          // 새로 그릴 때는 고정되는 모서리, 손잡이를 잡았을 때는 반대쪽 모서리
    private Point _cropGrab;            // 틀 안쪽을 잡았을 때 잡은 자리
    /// <summary>
    /// Crop as it was at press time; all drag math is relative to this, not to the live crop.
    /// </summary>
    private Int32Rect _cropStart;
    /// <summary>
    /// Direction (−1, 0 or 1) of the grabbed handle; 0 means that axis is not resized.
    /// </summary>
    private int _cropHandleX, _cropHandleY;

    private void OnCropDown(object sender, MouseButtonEventArgs e)
    {
        if (_model is null) return;
        var mouse = e.GetPosition(CropLayer);
        var p = ToSource(mouse);
        var (scale, o) = StageTransform();
        var c = _model.Crop;
        _cropStart = c;
        _cropDrag = CropDrag.None;

        // Handles are tested before the inside check, so a handle on the box edge wins over
        // moving; the first match in `Handles` order is taken.
        foreach (var (kx, ky) in Handles())
        {
            double hx = o.X + (kx < 0 ? c.X : kx > 0 ? c.X + c.Width : c.X + c.Width / 2.0) * scale;
            double hy = o.Y + (ky < 0 ? c.Y : ky > 0 ? c.Y + c.Height : c.Y + c.Height / 2.0) * scale;
            if (Math.Abs(mouse.X - hx) > HandleSize || Math.Abs(mouse.Y - hy) > HandleSize) continue;
            _cropDrag = CropDrag.Resize;
            _cropHandleX = kx;
            _cropHandleY = ky;
            // The anchor is the opposite corner, e.g. the bottom-left handle (−1, 1) on box (X, Y,
            // W, H) anchors at (X+W, Y); for a midpoint handle the unused axis simply takes `c.X`
            // or `c.Y`.
            _cropAnchor = new Point(kx < 0 ? c.X + c.Width : c.X, ky < 0 ? c.Y + c.Height : c.Y);
            break;
        }
        if (_cropDrag == CropDrag.None)
        {
            bool inside = p.X >= c.X && p.X <= c.X + c.Width && p.Y >= c.Y && p.Y <= c.Y + c.Height;
            // Moving is offered only once a crop exists; pressing inside the uncropped full frame
            // starts drawing a new box instead.
            if (inside && _model.IsCropped)
            {
                _cropDrag = CropDrag.Move;
                _cropGrab = p;
            }
            else
            {
                _cropDrag = CropDrag.New;
                // The anchor of a new box is clamped to the frame, so drawing can start from
                // outside the video.
                _cropAnchor = new Point(Math.Clamp(p.X, 0, _model.Width), Math.Clamp(p.Y, 0, _model.Height));
                // A new box then behaves like dragging a corner, with both axes free.
                _cropHandleX = _cropHandleY = 1;
            }
        }

        // Capturing keeps move and up events arriving when the pointer leaves the layer.
        CropLayer.CaptureMouse();
        e.Handled = true;
    }

    private void OnCropMove(object sender, MouseEventArgs e)
    {
        if (_model is null) return;
        var mouse = e.GetPosition(CropLayer);
        // Without capture this is only a hover, which updates the cursor.
        if (!CropLayer.IsMouseCaptured)
        {
            UpdateCropCursor(mouse);
            return;
        }
        var p = ToSource(mouse);
        var c = _cropStart;

        switch (_cropDrag)
        {
            case CropDrag.Move:
                // Moves the start box by the distance the pointer travelled in source pixels,
                // rounded to whole pixels.
                _model.Crop = new Int32Rect(
                    (int)Math.Round(c.X + p.X - _cropGrab.X),
                    (int)Math.Round(c.Y + p.Y - _cropGrab.Y),
                    c.Width, c.Height);
                break;
            case CropDrag.New:
                // The threshold is in screen pixels: the source-space distance times the scale,
                // e.g. 10 source pixels at scale 0.5 is 5 and is ignored.
                if ((p - _cropAnchor).Length * StageTransform().scale < 6) return; // 실수 한 번에 틀이 생기지 않게
                // 원본 비율에서 새로 그리면 자유 비율로 바꾼다.
                if (_model.Ratio == "original") SetRatioQuietly("free");
                // `DragCrop` gets the press-time box, the anchor and the current point, with both
                // axes free.
                _model.Crop = _model.DragCrop(_cropStart, _cropAnchor, p, true, true);
                break;
            case CropDrag.Resize:
                // A midpoint handle resizes only its own axis, e.g. the top handle (0, −1) passes
                // false for X and true for Y.
                _model.Crop = _model.DragCrop(_cropStart, _cropAnchor, p, _cropHandleX != 0, _cropHandleY != 0);
                break;
        }
        DrawCropOverlay();
    }

    private void OnCropUp(object sender, MouseButtonEventArgs e)
    {
        // Redrawn after release so the final box is shown.
        _cropDrag = CropDrag.None;
        CropLayer.ReleaseMouseCapture();
        DrawCropOverlay();
    }

    private void SetRatioQuietly(string ratio)
    {
        // Only called from `OnCropMove` after its null check; the button sync runs under
        // `_syncing`, so it does not feed back into the model.
        _model!.Ratio = ratio;
        SyncRatioButtons();
    }

    private void UpdateCropCursor(Point mouse)
    {
        if (_model is null) return;
        var (scale, o) = StageTransform();
        var c = _model.Crop;
        // Uses the same hit tests as `OnCropDown`, so the cursor shows what a press would do
        // there.
        foreach (var (kx, ky) in Handles())
        {
            double hx = o.X + (kx < 0 ? c.X : kx > 0 ? c.X + c.Width : c.X + c.Width / 2.0) * scale;
            double hy = o.Y + (ky < 0 ? c.Y : ky > 0 ? c.Y + c.Height : c.Y + c.Height / 2.0) * scale;
            if (Math.Abs(mouse.X - hx) > HandleSize || Math.Abs(mouse.Y - hy) > HandleSize) continue;
            // Top/bottom midpoints get vertical arrows, left/right get horizontal ones, and the
            // corners where `kx` equals `ky` (top-left and bottom-right) get the NW–SE diagonal.
            CropLayer.Cursor = kx == 0 ? Cursors.SizeNS : ky == 0 ? Cursors.SizeWE
                : kx == ky ? Cursors.SizeNWSE : Cursors.SizeNESW;
            return;
        }
        var p = ToSource(mouse);
        var inside = p.X >= c.X && p.X <= c.X + c.Width && p.Y >= c.Y && p.Y <= c.Y + c.Height;
        CropLayer.Cursor = inside && _model.IsCropped ? Cursors.SizeAll : Cursors.Cross;
    }

    // ---- 다듬기 탭 ----

    /// <summary>선택 범위가 바뀌면(재생 헤드·뷰에서 바뀐 것까지 전부) 상자와 버튼을 맞춘다. 포커스가 있는 상자는 건드리지 않는다.</summary>
    private void UpdateTrimPanel()
    {
        var has = TimelineView.HasSelection;
        // A focused box is left alone so the text being typed is not overwritten.
        if (!SelStartBox.IsKeyboardFocused) SelStartBox.Text = has ? TimeText.Format(TimelineView.SelectionStartTime) : "";
        if (!SelEndBox.IsKeyboardFocused) SelEndBox.Text = has ? TimeText.Format(TimelineView.SelectionEndTime) : "";
        KeepButton.IsEnabled = has;
        RemoveButton.IsEnabled = has;
        ClearSelectionButton.IsEnabled = has;
        // The trim message is cleared only once a selection exists.
        if (has) TrimMessage.Text = "";
    }

    // 재생 헤드에서 시작/끝을 잡는다 — 반대쪽 끝이 맞는 쪽에 있으면 그대로 두고, 아니면 영상 끝/처음까지 잡는다.
    private void OnMarkStart(object sender, RoutedEventArgs e) => MarkStart();
    private void OnMarkEnd(object sender, RoutedEventArgs e) => MarkEnd();

    private void MarkStart()
    {
        if (_model is null) return;
        // E.g. selection 2–8 with the playhead at 5 gives 5–8; with the playhead at 9 it gives 9
        // to the end of the video.
        var end = TimelineView.HasSelection && TimelineView.SelectionEndTime > _position ? TimelineView.SelectionEndTime : _model.Duration;
        TimelineView.SetSelection(_position, end);
    }

    private void MarkEnd()
    {
        if (_model is null) return;
        // Mirror of `MarkStart`, e.g. selection 2–8 with the playhead at 1 gives 0–1.
        var start = TimelineView.HasSelection && TimelineView.SelectionStartTime < _position ? TimelineView.SelectionStartTime : 0;
        TimelineView.SetSelection(start, _position);
    }

    /// <summary>
    /// Typed times are applied when the box loses keyboard focus as well as on Enter.
    /// </summary>
    private void OnSelectionBoxCommit(object sender, KeyboardFocusChangedEventArgs e) => ApplySelectionBox(sender == SelStartBox);
    private void OnSelectionBoxKey(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) ApplySelectionBox(sender == SelStartBox);
    }

    /// <summary>입력한 시작/끝을 선택 범위에 반영한다(비면 없던 선택을 만들지 않는다). 잘못된 범위는 내용을 되돌린다.</summary>
    private void ApplySelectionBox(bool isStart)
    {
        if (_model is null) return;
        var box = isStart ? SelStartBox : SelEndBox;
        // An empty box with no selection is left as is and creates nothing.
        if (string.IsNullOrWhiteSpace(box.Text) && !TimelineView.HasSelection) return;
        // Unparseable text is not applied; `UpdateTrimPanel` rewrites whichever boxes are not
        // focused.
        if (!TimeText.TryParse(box.Text, out var t)) { UpdateTrimPanel(); return; }
        t = _model.Snap(t);

        // 선택이 없으면 반대쪽은 전체 기준 — 시작이면 끝까지, 끝이면 앞에서부터로 잡는다.
        var hadSelection = TimelineView.HasSelection;
        if (isStart)
        {
            // The end is the current selection end if it is later, else the other box's parsed
            // value if later, else the video end; e.g. with no selection, start 4 and an end box
            // reading 10 gives 4–10.
            var end = hadSelection && TimelineView.SelectionEndTime > t ? TimelineView.SelectionEndTime
                : TimeText.TryParse(SelEndBox.Text, out var other) && _model.Snap(other) > t ? _model.Snap(other) : _model.Duration;
            // An end at or before the start leaves the selection unchanged.
            if (end > t) TimelineView.SetSelection(t, end);
        }
        else
        {
            var start = hadSelection && TimelineView.SelectionStartTime < t ? TimelineView.SelectionStartTime
                : TimeText.TryParse(SelStartBox.Text, out var other) && _model.Snap(other) < t ? _model.Snap(other) : 0;
            if (t > start) TimelineView.SetSelection(start, t);
        }
        UpdateTrimPanel();
    }

    private void OnKeepSelection(object sender, RoutedEventArgs e) => ApplyCut(true);
    private void OnRemoveSelection(object sender, RoutedEventArgs e) => ApplyCut(false);

    private void ApplyCut(bool keep)
    {
        if (_model is null || !TimelineView.HasSelection) return;
        var start = TimelineView.SelectionStartTime;
        var end = TimelineView.SelectionEndTime;
        // 바꿀 것이 없거나 전부 지우게 되는 경우는 모델이 거부한다.
        if (!(keep ? _model.KeepOnly(start, end) : _model.Remove(start, end)))
        {
            TrimMessage.Text = T("Editor.Trim.Nothing");
            return;
        }
        // Only after the model accepts the cut does playback stop and the selection clear.
        Pause();
        TimelineView.ClearSelection();
        // 작업한 자리(남기기는 고른 구간의 시작, 지우기는 지운 구간의 끝)에서 이어지는 남길 구간으로 옮긴다.
        Seek(_model.NextKept(keep ? start : end) ?? _model.Kept[0].Start);
    }

    private void OnClearSelection(object sender, RoutedEventArgs e) => TimelineView.ClearSelection();
    /// <summary>
    /// `ResetCuts` notifies through the model's `Changed` event, which refreshes the panels.
    /// </summary>
    private void OnResetCuts(object sender, RoutedEventArgs e) => _model?.ResetCuts();

    // ---- 자막 탭 — 한 번에 한 줄을 들여다본다 ----

    private Subtitle? SelectedSubtitle => SubtitleList.SelectedItem as Subtitle;

    private void OnAddSubtitle(object sender, RoutedEventArgs e)
    {
        if (_model is null) return;
        Pause();
        double start, end;
        if (TimelineView.HasSelection)
        {
            start = TimelineView.SelectionStartTime;
            end = TimelineView.SelectionEndTime;
        }
        else
        {
            // Without a selection the line starts at the playhead but no later than half a second
            // before the end (never below 0) and lasts up to 3 seconds, e.g. duration 10 with the
            // playhead at 9.8 gives 9.5–10.
            start = Math.Min(_position, Math.Max(_model.Duration - 0.5, 0));
            end = Math.Min(start + 3, _model.Duration);
        }
        // 직전 줄과 같은 글꼴/크기/정렬로 시작해 연달아 만들 때 다시 맞추지 않게 한다.
        var last = _model.Subtitles.LastOrDefault();
        // With no previous line the defaults apply; the size follows the crop height, e.g. 1080 ×
        // 0.055 = 59.4, rounded to 59.
        var sub = new Subtitle
        {
            Text = T("Editor.Sub.Default"),
            Start = start,
            End = end,
            Font = last?.Font ?? DefaultFont,
            Size = last?.Size ?? Math.Round(_model.Crop.Height * 0.055),
            Bold = last?.Bold ?? false,
            Align = last?.Align ?? TextAlign.Center,
            X = last?.X ?? 0.5,
            Y = last?.Y ?? 0.88,
            Color = last?.Color ?? Colors.White,
            ColorOpacity = last?.ColorOpacity ?? 1,
            Background = last?.Background ?? Colors.Black,
            BackgroundOpacity = last?.BackgroundOpacity ?? 0.6,
        };
        _model.Subtitles.Add(sub);
        // Selecting the new line runs `OnSubtitleSelected`, which shows the editor panel and
        // updates the timeline.
        SubtitleList.SelectedItem = sub;
        SubtitleList.ScrollIntoView(sub);
        Seek(start);
        // Focus is queued through the dispatcher, so it is applied after this handler and the
        // selection change have finished.
        Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
        {
            SubtitleTextBox.Focus();
            SubtitleTextBox.SelectAll();
        });
    }

    private void OnSubtitleSelected(object sender, SelectionChangedEventArgs e)
    {
        var sub = SelectedSubtitle;
        // The timeline highlights the same line as the list.
        TimelineView.SelectedSubtitle = sub;
        SubtitleEditor.Visibility = sub is null ? Visibility.Collapsed : Visibility.Visible;
        if (sub is null) return;

        // 재생 헤드가 다른 줄에 있으면 보고 있는 줄로 옮긴다 — 보이지 않는 줄을 고쳐 쓰는 일을 막는다.
        _syncing = true;
        // Matched by family source or any localized family name, ignoring case; an unknown font
        // leaves nothing selected. `_syncing` keeps `OnFontChanged` from writing this back.
        FontBox.SelectedItem = _fonts.FirstOrDefault(f => string.Equals(f.Family.Source, sub.Font, StringComparison.OrdinalIgnoreCase)
                                                       || f.Family.FamilyNames.Values.Any(n => string.Equals(n, sub.Font, StringComparison.OrdinalIgnoreCase)));
        _syncing = false;
        if (!sub.IsShownAt(_position))
        {
            Pause();
            Seek(sub.Start);
        }
        UpdateSubtitleVisibility();
    }

    private void OnFontChanged(object sender, SelectionChangedEventArgs e)
    {
        e.Handled = true; // 이 콤보는 줄 목록이 아니라 선택한 줄에만 적용한다
        if (_syncing || SelectedSubtitle is not { } sub || FontBox.SelectedItem is not FontItem f) return;
        // The stored value is `Family.Source`, not the localized display name.
        sub.Font = f.Family.Source;
    }

    // Enter를 누르면 입력한 시간을 바로 반영한다.
    private void OnTimeBoxKey(object sender, KeyEventArgs e)
    {
        // Pushes the typed value into the binding immediately instead of waiting for focus to
        // leave the box.
        if (e.Key == Key.Enter && sender is TextBox b) b.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
    }

    private void OnSubtitleStartHere(object sender, RoutedEventArgs e)
    {
        if (SelectedSubtitle is not { } sub || _model is null) return;
        // If the playhead is at or past the end, the end moves too and the length is kept, capped
        // at the video end; e.g. 2–5 with the playhead at 7 becomes 7–10, or 7–8 if the video is 8
        // seconds long.
        if (_position >= sub.End) sub.End = Math.Min(_position + (sub.End - sub.Start), _model.Duration);
        sub.Start = _position;
    }

    private void OnSubtitleEndHere(object sender, RoutedEventArgs e)
    {
        if (SelectedSubtitle is not { } sub || _model is null) return;
        // A playhead at or before the start is ignored, so the end never lands before the start.
        if (_position > sub.Start) sub.End = _position;
    }

    /// <summary>정렬을 바꾸면 가로 자리도 그 정렬에 맞는 자리로 옮겨 글이 바로 알맞은 쪽으로 붙게 한다.</summary>
    private void OnAlignChecked(object sender, RoutedEventArgs e)
    {
        if (SelectedSubtitle is not { } sub || sender is not FrameworkElement { Tag: string tag }) return;
        var align = Enum.Parse<TextAlign>(tag);
        if (sub.Align == align) return;
        sub.Align = align;
        // Presets: left aligns at 0.05 of the width, right at 0.95, center at 0.5.
        sub.X = align switch { TextAlign.Left => 0.05, TextAlign.Right => 0.95, _ => 0.5 };
    }

    private void OnPositionPreset(object sender, RoutedEventArgs e)
    {
        if (SelectedSubtitle is not { } sub || sender is not FrameworkElement { Tag: string tag }) return;
        // The preset `Tag` is parsed with the invariant culture so the decimal point reads the
        // same in any locale.
        sub.Y = double.Parse(tag, CultureInfo.InvariantCulture);
    }

    private void OnDeleteSubtitle(object sender, RoutedEventArgs e) => DeleteSelectedSubtitle();

    private void DeleteSelectedSubtitle()
    {
        if (_model is not { } model || SelectedSubtitle is not { } sub) return;
        var index = SubtitleList.SelectedIndex;
        model.Subtitles.Remove(sub);
        // The same row index stays selected, clamped, e.g. deleting the last of 3 lines at index 2
        // selects index 1.
        SubtitleList.SelectedIndex = Math.Min(index, model.Subtitles.Count - 1);
    }

    // ---- 미리보기에 올려 놓은 자막 ----

    // 자막마다 미리보기에 올린 요소 — 모양은 SubtitleRenderer가 만든다.
    private readonly Dictionary<Subtitle, FrameworkElement> _subtitleElements = [];

    private void RebuildSubtitles()
    {
        // Every element is recreated; this also removes the shared outline, which `UpdateOutline`
        // adds back.
        SubtitleLayer.Children.Clear();
        _subtitleElements.Clear();
        if (_model is null) return;
        var w = _model.Crop.Width;
        var h = _model.Crop.Height;
        foreach (var sub in _model.Subtitles)
        {
            // Lines with empty text get no element, so they are neither shown nor outlined.
            if (string.IsNullOrEmpty(sub.Text)) continue;
            var view = SubtitleRenderer.Build(sub, w);
            // Measured at unlimited size to get the natural size that `TopLeft` needs for
            // placement.
            view.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            var at = SubtitleRenderer.TopLeft(sub, view.DesiredSize, w, h);
            Canvas.SetLeft(view, at.X);
            Canvas.SetTop(view, at.Y);
            // `Tag` lets the mouse handlers find which subtitle an element belongs to.
            view.Tag = sub;
            view.Cursor = Cursors.SizeAll;
            view.MouseLeftButtonDown += OnSubtitleMouseDown;
            view.MouseMove += OnSubtitleMouseMove;
            view.MouseLeftButtonUp += OnSubtitleMouseUp;
            SubtitleLayer.Children.Add(view);
            _subtitleElements[sub] = view;
        }
        UpdateSubtitleVisibility();
    }

    private void UpdateSubtitleVisibility()
    {
        var selected = SelectedSubtitle;
        // In the subtitle tab while paused, the selected line stays visible outside its time range
        // at 45% opacity.
        var showAll = (SubtitleTab.IsChecked ?? false) && !_playing;
        foreach (var (sub, view) in _subtitleElements)
        {
            var visible = sub.IsShownAt(_position);
            view.Visibility = visible || (showAll && sub == selected) ? Visibility.Visible : Visibility.Collapsed;
            view.Opacity = visible ? 1 : 0.45;
        }
        UpdateOutline();
    }

    /// <summary>
    /// A single dashed rectangle shared by all lines and moved to whichever line is selected.
    /// </summary>
    private readonly Rectangle _outline = new()
    {
        Stroke = new SolidColorBrush(Color.FromRgb(0xFF, 0xD5, 0x4F)),
        StrokeDashArray = new DoubleCollection { 4, 3 },
        IsHitTestVisible = false,
    };

    private void UpdateOutline()
    {
        // Re-added when missing because `RebuildSubtitles` clears the layer.
        if (!SubtitleLayer.Children.Contains(_outline)) SubtitleLayer.Children.Add(_outline);
        if (!(SubtitleTab.IsChecked ?? false) || _playing || SelectedSubtitle is not { } sub || !_subtitleElements.TryGetValue(sub, out var view))
        {
            _outline.Visibility = Visibility.Collapsed;
            return;
        }
        // 미리보기 배율로 나눠 화면에서는 같은 두께·여백으로 보이게 한다.
        var transform = StageTransform();
        // Converts screen pixels to stage units, e.g. scale 0.5 gives s = 2, so a 3-unit stroke
        // appears 1.5 pixels wide; the 0.01 floor keeps the division bounded.
        var s = 1 / Math.Max(transform.scale, 0.01);
        _outline.StrokeThickness = 1.5 * s;
        _outline.Width = view.DesiredSize.Width + 8 * s;
        _outline.Height = view.DesiredSize.Height + 8 * s;
        Canvas.SetLeft(_outline, Canvas.GetLeft(view) - 4 * s);
        Canvas.SetTop(_outline, Canvas.GetTop(view) - 4 * s);
        _outline.Visibility = Visibility.Visible;
    }

    // ---- 미리보기에서 끌어 옮기기 — 글상자의 기준이 되는 점을 잡고 옮긴다. 선택하기만 했을 때는 아무 것도 하지 않는다. ----

    private Subtitle? _draggedSubtitle;
    private Vector _subtitleGrab;

    private void OnSubtitleMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (_model is null || sender is not FrameworkElement { Tag: Subtitle sub } view) return;
        // Set before the tab is checked, so the Refresh that runs does not rebuild away the pressed
        // element before it captures the mouse.
        _draggedSubtitle = sub;
        Pause();
        SubtitleTab.IsChecked = true;
        SubtitleList.SelectedItem = sub;
        var mouse = e.GetPosition(SubtitleLayer);
        // Offset between the press point and the subtitle's anchor (X, Y as fractions of the
        // layer), e.g. layer 1280×720 with X 0.5 and Y 0.88 puts the anchor at (640, 633.6), and a
        // press at (700, 640) gives (60, 6.4).
        _subtitleGrab = mouse - new Point(sub.X * SubtitleLayer.Width, sub.Y * SubtitleLayer.Height);
        view.CaptureMouse();
        e.Handled = true;
    }

    private void OnSubtitleMouseMove(object sender, MouseEventArgs e)
    {
        // Moves are processed only while this element holds the mouse capture.
        if (_draggedSubtitle is not { } sub || sender is not FrameworkElement view || !view.IsMouseCaptured) return;
        var w = SubtitleLayer.Width;
        var h = SubtitleLayer.Height;
        var at = e.GetPosition(SubtitleLayer) - _subtitleGrab;
        // Snaps to the center within 1.5% of the width, e.g. 19.2 pixels on a 1280-wide layer.
        if (sub.Align == TextAlign.Center && Math.Abs(at.X - w / 2) < w * 0.015) at.X = w / 2; // 정중앙 근처는 달라붙게
        sub.X = at.X / w;
        sub.Y = at.Y / h;
        // The element is repositioned in place rather than rebuilt, keeping the captured element
        // alive during the drag.
        var tl = SubtitleRenderer.TopLeft(sub, view.DesiredSize, w, h);
        Canvas.SetLeft(view, tl.X);
        Canvas.SetTop(view, tl.Y);
        UpdateOutline();
    }

    private void OnSubtitleMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement view) view.ReleaseMouseCapture();
        if (_draggedSubtitle is null) return; // 선택만 했다
        _draggedSubtitle = null;
        e.Handled = true;
        RebuildSubtitles(); // 정착한 자리로 다시 그린다
    }

    // ---- 저장 ----

    private async void OnExport(object sender, RoutedEventArgs e)
    {
        // A second export cannot start while one is running.
        if (_model is null || _exportCancel is not null) return;
        Pause();
        // Commits pending changes so the exported state is also a history entry.
        CommitHistory();

        var source = _model.Path;
        var folder = Path.GetDirectoryName(source)!;
        var baseName = Path.GetFileNameWithoutExtension(source) + "_edit";
        var candidate = baseName;
        // Picks the first free name, e.g. clip.mp4 suggests clip_edit.mp4, then clip_edit2.mp4,
        // clip_edit3.mp4 and so on.
        for (var n = 2; File.Exists(Path.Combine(folder, candidate + ".mp4")); n++) candidate = $"{baseName}{n}";

        var dialog = new SaveFileDialog
        {
            InitialDirectory = folder,
            FileName = candidate + ".mp4",
            DefaultExt = ".mp4",
            AddExtension = true,
            Filter = T("Editor.SaveFilter"),
            OverwritePrompt = true,
        };
        if (dialog.ShowDialog(this) != true) return;
        // Writing over the source is refused, comparing full paths without regard to case.
        if (string.Equals(Path.GetFullPath(dialog.FileName), Path.GetFullPath(source), StringComparison.OrdinalIgnoreCase))
        {
            MessageBox.Show(this, T("Editor.SameFile"), T("Editor.Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var output = dialog.FileName;
        // The snapshot is taken before encoding, so on success `_exportedState` matches what was
        // encoded.
        var state = _model.Snapshot();
        ExportTitle.Text = T("Editor.Exporting");
        ExportDetail.Text = Path.GetFileName(output);
        ExportProgress.Value = 0;
        ExportProgress.Visibility = Visibility.Visible;
        ExportRunningButtons.Visibility = Visibility.Visible;
        ExportDoneButtons.Visibility = Visibility.Collapsed;
        ExportOverlay.Visibility = Visibility.Visible;

        _exportCancel = new CancellationTokenSource();
        // `Progress` is created on the UI thread, so its callback runs there and can touch
        // controls; the fraction is shown as a percentage, e.g. 0.42 as 42%.
        var progress = new Progress<double>(p =>
        {
            ExportProgress.Value = p;
            ExportDetail.Text = $"{Path.GetFileName(output)} · {p:P0}";
        });
        string result;
        try
        {
            result = await ExportRunner.RunAsync(_model, output, _settingsPath, progress, _exportCancel.Token);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or Win32Exception)
        {
            result = "failed"; // 저장 폴더가 막혔거나 다른 프로그램이 파일을 잡고 있거나 엔진이 깨진 경우
        }
        // A cancel request counts even if the runner returned a different result.
        var canceled = _exportCancel.IsCancellationRequested;
        // Cleared before updating the UI, so opening files and exporting are allowed again.
        _exportCancel = null;
        if (canceled || result == "canceled")
        {
            ExportOverlay.Visibility = Visibility.Collapsed;
            return;
        }

        ExportProgress.Visibility = Visibility.Collapsed;
        ExportRunningButtons.Visibility = Visibility.Collapsed;
        ExportDoneButtons.Visibility = Visibility.Visible;
        var ok = result == "done";
        ShowInFolderButton.Visibility = ok ? Visibility.Visible : Visibility.Collapsed;
        PlayExportedButton.Visibility = ok ? Visibility.Visible : Visibility.Collapsed;
        if (ok)
        {
            _exportedFile = output;
            _exportedState = state;
            ExportTitle.Text = T("Editor.Done");
            ExportDetail.Text = output;
        }
        else
        {
            ExportTitle.Text = T("Editor.Failed");
            // The result names a resource key; `T` returns the key itself when the resource is
            // missing, so a text still starting with "Editor.Error." falls back to the generic
            // failure message.
            ExportDetail.Text = result switch
            {
                // 엔진 자체의 문제라 저장 경로와는 무관한 안내가 필요하다.
                "engine" => T("Engine.Missing"),
                _ => T("Editor.Error." + result) is var m && !m.StartsWith("Editor.Error.") ? m : T("Editor.Error.failed"),
            };
        }
    }

    private void OnCancelExport(object sender, RoutedEventArgs e)
    {
        _exportCancel?.Cancel();
        // The overlay stays up until `RunAsync` returns and `OnExport` hides it.
        ExportTitle.Text = T("Editor.Canceling");
    }

    private string? _exportedFile;

    private void OnCloseOverlay(object sender, RoutedEventArgs e) => ExportOverlay.Visibility = Visibility.Collapsed;

    private void OnShowExported(object sender, RoutedEventArgs e)
    {
        if (_exportedFile is null) return;
        // Opens Explorer with the exported file selected; the path is quoted.
        Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + _exportedFile + "\"") { UseShellExecute = true })?.Dispose();
    }

    private void OnPlayExported(object sender, RoutedEventArgs e)
    {
        if (_exportedFile is null) return;
        // Opens the exported file with its associated application through the shell.
        Process.Start(new ProcessStartInfo(_exportedFile) { UseShellExecute = true })?.Dispose();
    }

    private void OnOpenOther(object sender, RoutedEventArgs e) => AskForFile();

    // ---- 입력 처리 ----

    private void OnDragOver(object sender, DragEventArgs e)
    {
        // Drops are accepted only for files and only while no export is running.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) && _exportCancel is null ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void OnDrop(object sender, DragEventArgs e)
    {
        // Only the first dropped file is opened.
        if (e.Data.GetData(DataFormats.FileDrop) is string[] files && files.Length > 0) OpenFile(files[0]);
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Runs as a preview handler, so shortcuts see keys before focused controls do; all
        // shortcuts are off while the export overlay is shown.
        if (_model is null || ExportOverlay.Visibility == Visibility.Visible) return;
        var ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);

        // 실행 취소/다시 하기 — 표준 단축키. 텍스트 칸은 자기 실행 취소가 있어 손대지 않고 넘긴다.
        if (ctrl && e.Key == Key.Z && Keyboard.FocusedElement is not TextBoxBase) { if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) Redo(); else Undo(); e.Handled = true; return; }
        if (ctrl && e.Key == Key.Y && Keyboard.FocusedElement is not TextBoxBase) { Redo(); e.Handled = true; return; }
        if (Keyboard.FocusedElement is TextBoxBase or ComboBox || ctrl) return; // 입력 중인 상자에서는 재생 단축키가 글자 입력을 막지 않는다

        var bySecond = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
        switch (e.Key)
        {
            case Key.Space: OnPlayPause(this, e); break;
            // Shift steps by one second, otherwise by one frame.
            case Key.Left: Step(bySecond ? -1 : -_model.FrameTime); break;
            case Key.Right: Step(bySecond ? 1 : _model.FrameTime); break;
            case Key.Home: Pause(); Seek(0); break;
            // Parks one frame before the end instead of at the very end.
            case Key.End: Pause(); Seek(_model.Duration - _model.FrameTime); break;
            case Key.I: MarkStart(); break;
            case Key.O: MarkEnd(); break;
            // Delete removes the selected subtitle in the subtitle tab, otherwise removes the
            // selected time range.
            case Key.Delete: if (SubtitleTab.IsChecked ?? false) DeleteSelectedSubtitle(); else ApplyCut(false); break;
            case Key.Escape: TimelineView.ClearSelection(); break;
            // Unlisted keys return without `Handled`, so they reach the focused control normally.
            default: return;
        }
        e.Handled = true;
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        // During an export, OK cancels it and lets the window close without the unsaved-edits
        // prompt; Cancel keeps the window open.
        if (_exportCancel is not null)
        {
            if (MessageBox.Show(this, T("Editor.CancelExport"), T("Editor.Title"),
                    MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
            {
                e.Cancel = true;
                return;
            }
            _exportCancel.Cancel();
            return;
        }
        if (_commitTimer.IsEnabled) CommitHistory(); // 대기 중인 마지막 변경까지 실행 취소 기록에 넣은 뒤에 묻는다
        // Declining the discard prompt keeps the window open.
        if (HasUnsavedEdits && MessageBox.Show(this, T("Editor.DiscardEdits"), T("Editor.Title"),
                MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
        {
            e.Cancel = true;
        }
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        // Detaches the per-frame handler and stops the timer, then closes the media.
        CompositionTarget.Rendering -= OnRendering;
        _commitTimer.Stop();
        Player.Close();
    }

    /// <summary>
    /// Takes edges (left, top, right, bottom) rather than a size and skips empty or inverted boxes;
    /// every rectangle goes into `CropLayer` and ignores hit testing, so presses reach the layer's
    /// own handlers.
    /// </summary>
    private void Rect(double l, double t, double r, double b, Brush? fill, Brush? stroke = null, double thickness = 0)
    {
        if (r - l <= 0 || b - t <= 0) return;
        var rect = new Rectangle { Width = r - l, Height = b - t, Fill = fill, Stroke = stroke, StrokeThickness = thickness, IsHitTestVisible = false };
        Canvas.SetLeft(rect, l);
        Canvas.SetTop(rect, t);
        CropLayer.Children.Add(rect);
    }

    private sealed record class FontItem(string Name, FontFamily Family)
    {
        /// <summary>
        /// The combo box shows items through `ToString`, so the display name is used as the label.
        /// </summary>
        public override string ToString() => Name;
    }
}
