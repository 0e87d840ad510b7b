/*
 * Draws a zoomable time strip for an EditModel and turns mouse input into seek, selection and
 * subtitle-click events. All geometry goes through the visible window _viewStart.._viewEnd: X maps
 * seconds to pixels, and TimeAt maps pixels back to seconds, clamped to the clip. OnRender paints
 * the ruler, the removed and kept band, the subtitle lanes, the selection and the playhead in that
 * order, so later layers sit on top. A press on a subtitle bar only reports that subtitle. Any
 * other press starts a small press, move and release sequence: moving past DragThreshold turns it
 * into a selection, and a still release seeks. Setting Model resets the view and the selection,
 * while Position and SelectedSubtitle only repaint.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace ScreenBlackbox.Settings.Editor;

/// <summary>타임라인. 눈금, 남길/지운 구간, 자막 막대, 선택 범위, 재생 헤드를 그리고 클릭·끌기·휠을 받는다.</summary>
public sealed class Timeline : FrameworkElement
{
    /// <summary>
    /// Band fills the height left between the ruler at the top and the LaneCount subtitle lanes at
    /// the bottom.
    /// </summary>
    private const double RulerHeight = 20;
    private const double LaneHeight = 20;
    private const int LaneCount = 2;
    /// <summary>A press that moves less than this many pixels is a click (seek), not a selection.</summary>
    private const double DragThreshold = 3;

    /// <summary>
    /// Freezing makes these static brushes and pens unmodifiable, so every timeline instance can
    /// share them.
    /// </summary>
    private static readonly Brush Background = Frozen(Color.FromRgb(0x20, 0x20, 0x20));
    private static readonly Brush RulerBrush = Frozen(Color.FromRgb(0x9A, 0x9A, 0x9A));
    private static readonly Brush RemovedBrush = Frozen(Color.FromRgb(0x3A, 0x3A, 0x3A));
    private static readonly Brush KeptBrush = Frozen(Color.FromRgb(0x2E, 0x6F, 0xB8));
    private static readonly Brush SubtitleBrush = Frozen(Color.FromRgb(0x6B, 0x5B, 0x95));
    private static readonly Brush SelectedSubtitleBrush = Frozen(Color.FromRgb(0xFF, 0xD5, 0x4F));
    private static readonly Brush SelectionBrush = Frozen(Color.FromArgb(70, 255, 255, 255));
    private static readonly Pen SelectionPen = FrozenPen(Colors.White, 1);
    private static readonly Pen TickPen = FrozenPen(Color.FromRgb(0x60, 0x60, 0x60), 1);
    private static readonly Pen PlayheadPen = FrozenPen(Color.FromRgb(0xFF, 0x45, 0x45), 2);
    private static readonly Typeface LabelFace = new("Segoe UI");

    private EditModel? _model;
    private double _position;
    /// <summary>
    /// The visible window in seconds. Every pixel mapping divides by its width, so OnRender draws
    /// nothing while the window is empty.
    /// </summary>
    private double _viewStart, _viewEnd;
    private bool _hasSelection;
    private double _selectionStart, _selectionEnd;
    private Subtitle? _selectedSubtitle;
    /// <summary>
    /// _pressed is true from a press that hits no bar until release or loss of capture. _dragging
    /// becomes true once the pointer has moved DragThreshold pixels.
    /// </summary>
    private bool _pressed, _dragging;
    /// <summary>
    /// _pressTime is unsnapped; SetSelection snaps both ends later.
    /// </summary>
    private double _pressX, _pressTime;

    /// <summary>A click without moving: the time under the pointer, on the frame grid.</summary>
    public event Action<double>? SeekRequested;
    /// <summary>Every change of the selection, including clearing it.</summary>
    public event Action? SelectionChanged;
    /// <summary>
    /// Raised by a press on a bar; no press state begins, so that press never selects or seeks.
    /// </summary>
    public event Action<Subtitle>? SubtitleClicked;

    /// <summary>Setting it shows the whole clip and clears the selection; null draws nothing.</summary>
    public EditModel? Model
    {
        get => _model;
        set
        {
            _model = value;
            _viewStart = 0;
            // A null model gives the window 0..0, which OnRender treats as nothing to draw.
            _viewEnd = value?.Duration ?? 0;
            ClearSelection();
            InvalidateVisual();
        }
    }

    /// <summary>The playhead in seconds.</summary>
    public double Position
    {
        get => _position;
        set
        {
            _position = value;
            InvalidateVisual();
        }
    }

    public Subtitle? SelectedSubtitle
    {
        get => _selectedSubtitle;
        set
        {
            _selectedSubtitle = value;
            InvalidateVisual();
        }
    }

    public bool HasSelection => _hasSelection;
    public double SelectionStartTime => _selectionStart;
    public double SelectionEndTime => _selectionEnd;

    /// <summary>
    /// The ends are ordered, snapped to the frame grid and kept inside the clip; a selection that is
    /// empty after that clears.
    /// </summary>
    public void SetSelection(double a, double b)
    {
        if (_model is null) return;
        double start = _model.Snap(Math.Min(a, b)), end = _model.Snap(Math.Max(a, b));
        if (end <= start)
        {
            ClearSelection();
            return;
        }
        // An unchanged snapped range neither repaints nor raises SelectionChanged, so a drag that
        // stays within one frame does not flood listeners.
        if (_hasSelection && start == _selectionStart && end == _selectionEnd) return;
        _hasSelection = true;
        _selectionStart = start;
        _selectionEnd = end;
        InvalidateVisual();
        SelectionChanged?.Invoke();
    }

    public void ClearSelection()
    {
        if (!_hasSelection) return;
        _hasSelection = false;
        // Zeroes the ends so SelectionStartTime and SelectionEndTime read 0 whenever HasSelection
        // is false.
        _selectionStart = _selectionEnd = 0;
        InvalidateVisual();
        SelectionChanged?.Invoke();
    }

    /// <summary>When zoomed in, scrolls so that <paramref name="t"/> is on screen, a tenth of the view from the left edge.</summary>
    public void EnsureVisible(double t)
    {
        // Only scrolls when t lies outside the window. Example: view 10..20 and t=30 give
        // ScrollTo(29, 10), so the view becomes 29..39 if the clip is long enough.
        if (_model is null || (t >= _viewStart && t <= _viewEnd)) return;
        double span = _viewEnd - _viewStart;
        ScrollTo(t - span * 0.1, span);
    }

    private void ScrollTo(double start, double span)
    {
        if (_model is null) return;
        // The span is held between ten frame times (or the whole clip, if that is shorter) and the
        // whole clip. The start is then clamped so the view never runs past either end. Example:
        // Duration 10, span 2 and start 9.5 give the view 8..10.
        span = Math.Clamp(span, Math.Min(_model.Duration, _model.FrameTime * 10), _model.Duration);
        _viewStart = Math.Clamp(start, 0, _model.Duration - span);
        _viewEnd = _viewStart + span;
        InvalidateVisual();
    }

    /// <summary>
    /// X does no clamping: times outside the view map to negative pixels or pixels beyond the
    /// width, and callers clip or skip them.
    /// </summary>
    private double X(double t) => (t - _viewStart) / (_viewEnd - _viewStart) * ActualWidth;

    /// <summary>
    /// Math.Max(ActualWidth, 1) avoids dividing by zero before layout. The clamp pins drags past
    /// either edge to 0 or Duration.
    /// </summary>
    private double TimeAt(double x) =>
        Math.Clamp(_viewStart + x / Math.Max(ActualWidth, 1) * (_viewEnd - _viewStart), 0, _model?.Duration ?? 0);

    /// <summary>
    /// The height never goes negative when the control is shorter than the ruler plus the lanes.
    /// </summary>
    private Rect Band => new(0, RulerHeight, ActualWidth, Math.Max(ActualHeight - RulerHeight - LaneHeight * LaneCount, 0));

    /// <summary>Each subtitle's bar, in the first lane where it overlaps no earlier bar (the last lane takes the rest).</summary>
    private IEnumerable<(Subtitle Sub, Rect Bar)> SubtitleBars()
    {
        if (_model is null) yield break;
        // laneEnds holds the end time of the latest bar placed in each lane. Sorting by Start
        // makes this a first-fit packing.
        var laneEnds = new double[LaneCount];
        double top = ActualHeight - LaneHeight * LaneCount;
        foreach (Subtitle sub in _model.Subtitles.OrderBy(s => s.Start))
        {
            // Bars that only touch share a lane. Example: A 0-3, B 1-4 and C 3-5 give A lane 0
            // (which then ends at 3), B lane 1 (because 3 > 1), and C lane 0 (because 3 <= 3).
            int lane = Array.FindIndex(laneEnds, end => end <= sub.Start);
            // When every lane is busy, the bar goes into the last lane and overlaps what is there.
            if (lane < 0) lane = laneEnds.Length - 1;
            // Max keeps a short bar in the overflow lane from pulling that lane's end back.
            laneEnds[lane] = Math.Max(laneEnds[lane], sub.End);
            double left = X(sub.Start), right = X(sub.End);
            // Off-screen bars are skipped only after the lane bookkeeping, so scrolling never
            // changes which lane a bar sits in.
            if (right <= 0 || left >= ActualWidth) continue;
            // A minimum width of 2 px keeps very short subtitles visible and clickable. The bar is
            // inset 2 px at the top and bottom of its lane.
            yield return (sub, new Rect(left, top + lane * LaneHeight + 2, Math.Max(right - left, 2), LaneHeight - 4));
        }
    }

    protected override void OnRender(DrawingContext dc)
    {
        dc.DrawRectangle(Background, null, new Rect(RenderSize));
        // The background is always painted; nothing else is drawn without a model, with an empty
        // view or before layout.
        if (_model is null || _viewEnd <= _viewStart || ActualWidth <= 0) return;
        double pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;

        // Ruler: the smallest step that leaves 80 px between labels.
        double span = _viewEnd - _viewStart;
        double[] steps = [0.1, 0.2, 0.5, 1, 2, 5, 10, 15, 30, 60, 120, 300, 600, 900, 1800, 3600];
        // Picks the first step whose labels land at least 80 px apart, or 3600 when even an hour
        // is narrower. Example: width 800 and span 10 s give 0.5 → 40 px and 1 → 80 px, so the
        // step is 1 s.
        double step = steps.FirstOrDefault(s => s / span * ActualWidth >= 80, steps[^1]);
        // Starts at the first multiple of step at or after _viewStart, so labels fall on round
        // times.
        for (double t = Math.Ceiling(_viewStart / step) * step; t <= _viewEnd; t += step)
        {
            double x = X(t);
            dc.DrawLine(TickPen, new Point(x, RulerHeight - 6), new Point(x, RulerHeight));
            dc.DrawText(Text(TimeText.Format(t), RulerBrush, pixelsPerDip), new Point(x + 3, 2));
        }

        // The clip: removed footage dark, kept ranges coloured.
        Rect band = Band;
        dc.DrawRectangle(RemovedBrush, null, band);
        foreach (TimeRange r in _model.Kept)
        {
            // Kept ranges are clipped to the control so partly visible ranges draw only their
            // visible part.
            double left = Math.Max(X(r.Start), 0), right = Math.Min(X(r.End), ActualWidth);
            if (right > left) dc.DrawRectangle(KeptBrush, null, new Rect(left, band.Top, right - left, band.Height));
        }

        foreach (var (sub, bar) in SubtitleBars())
        {
            bool selected = sub == _selectedSubtitle;
            dc.DrawRectangle(selected ? SelectedSubtitleBrush : SubtitleBrush, null, bar);
            // The clip keeps a long label inside its bar; the Pop below must pair with this push.
            dc.PushClip(new RectangleGeometry(bar));
            dc.DrawText(Text(sub.Label, selected ? Brushes.Black : Brushes.White, pixelsPerDip), new Point(bar.Left + 4, bar.Top + 1));
            dc.Pop();
        }

        if (_hasSelection)
        {
            double left = X(_selectionStart), right = X(_selectionEnd);
            // The selection covers everything below the ruler, lanes included. It is at least 1 px
            // wide so a one-frame selection still shows.
            dc.DrawRectangle(SelectionBrush, SelectionPen, new Rect(left, RulerHeight, Math.Max(right - left, 1), Math.Max(ActualHeight - RulerHeight, 0)));
        }

        // Drawn last so the playhead is on top; a position outside the view simply draws
        // off-screen.
        double playhead = X(_position);
        dc.DrawLine(PlayheadPen, new Point(playhead, 0), new Point(playhead, ActualHeight));
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        if (_model is null) return;
        Point p = e.GetPosition(this);
        // Bars drawn later are on top, so checking them in reverse hits the visible bar first
        // where bars overlap in the last lane.
        foreach (var (sub, bar) in SubtitleBars().Reverse())
        {
            if (!bar.Contains(p)) continue;
            SubtitleClicked?.Invoke(sub);
            e.Handled = true;
            return;
        }
        _pressed = true;
        _dragging = false;
        _pressX = p.X;
        _pressTime = TimeAt(p.X);
        // Capture keeps move and release events arriving when the pointer leaves the control
        // during a drag.
        CaptureMouse();
        e.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (!_pressed) return;
        double x = e.GetPosition(this).X;
        // Once dragging, the press stays a drag even if the pointer comes back within the
        // threshold.
        if (!_dragging && Math.Abs(x - _pressX) < DragThreshold) return;
        _dragging = true;
        // SetSelection orders the ends, so dragging left of the press point works the same as
        // dragging right.
        SetSelection(_pressTime, TimeAt(x));
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        if (!_pressed) return;
        _pressed = false;
        ReleaseMouseCapture();
        // Only a still press seeks, to the time under the release point snapped to the frame grid.
        // A drag leaves its selection and does not seek.
        if (!_dragging && _model is not null) SeekRequested?.Invoke(_model.Snap(TimeAt(e.GetPosition(this).X)));
        e.Handled = true;
    }

    /// <summary>
    /// When capture is taken away, the press is forgotten; a later release does nothing.
    /// </summary>
    protected override void OnLostMouseCapture(MouseEventArgs e) => _pressed = false;

    /// <summary>The wheel zooms around the pointer; with Shift it scrolls.</summary>
    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        if (_model is null) return;
        double span = _viewEnd - _viewStart;
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
        {
            // A positive delta moves the view earlier by a tenth of its span; ScrollTo stops it at
            // the clip ends.
            ScrollTo(_viewStart - Math.Sign(e.Delta) * span * 0.1, span);
        }
        else
        {
            double x = e.GetPosition(this).X, anchor = TimeAt(x);
            // Each notch zooms in by 0.8 or out by 1.25, never wider than the clip.
            double next = Math.Min(span * (e.Delta > 0 ? 0.8 : 1.25), _model.Duration);
            // The start is chosen so the anchor time stays under the pointer. Example: view 0..10,
            // width 1000 and x=500 give anchor 5; zooming in gives 8 and start 5−0.5×8=1, so the
            // view is 1..9. ScrollTo's clamps can shift this near the ends.
            ScrollTo(anchor - x / Math.Max(ActualWidth, 1) * next, next);
        }
        e.Handled = true;
    }

    /// <summary>
    /// Labels use 11-DIP text, with pixelsPerDip so they render sharp at the monitor's DPI.
    /// </summary>
    private FormattedText Text(string text, Brush brush, double pixelsPerDip) =>
        new(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, LabelFace, 11, brush, pixelsPerDip);

    private static Brush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    private static Pen FrozenPen(Color color, double thickness)
    {
        var pen = new Pen(Frozen(color), thickness);
        pen.Freeze();
        return pen;
    }
}
