using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;

namespace ScreenBlackbox.Settings.Editor;

/// <summary>The full edit state of one open recording: geometry, kept ranges and subtitles.</summary>
public sealed class EditModel
{
    /// <summary>The crop can never collapse below this.</summary>
    public const int MinCropSize = 128;

    public EditModel(string path, int width, int height, double duration, double fps)
    {
        Path = path;
        Width = width;
        Height = height;
        Duration = duration;
        // A non-positive fps falls back to 60, so FrameTime and Snap never divide by zero.
        Fps = fps > 0 ? fps : 60;
        _crop = new Int32Rect(0, 0, width, height);
        _kept.Add(new TimeRange(0, duration));

        Subtitles.CollectionChanged += (_, e) =>
        {
            // Hooks each added subtitle so edits inside it raise Changed, and unhooks removed
            // ones.
            foreach (Subtitle s in e.NewItems ?? Array.Empty<Subtitle>()) s.PropertyChanged += OnSubtitleChanged;
            foreach (Subtitle s in e.OldItems ?? Array.Empty<Subtitle>()) s.PropertyChanged -= OnSubtitleChanged;
            Changed?.Invoke();
        };
    }

    public event Action? Changed;

    public ObservableCollection<Subtitle> Subtitles { get; } = new();

    public string Path { get; }
    /// <summary>Source size in pixels.</summary>
    public int Width { get; }
    public int Height { get; }
    public double Duration { get; }
    public double Fps { get; }
    public double FrameTime => 1.0 / Fps;

    /// <summary>Rounds a second to the frame grid so steps, playheads, cut edges and the exported
    /// trim all land on the same frame (no click-a-step-and-land-a-frame-off).</summary>
    public double Snap(double t) => Math.Clamp(Math.Round(t * Fps) / Fps, 0, Duration);

    // ───────────────────────────────────────────────────────────────────── crop

    /// <summary>Crop rectangle in source pixels. Every edge is snapped to even and kept inside the
    /// frame.</summary>
    private Int32Rect _crop;
    public Int32Rect Crop
    {
        get => _crop;
        set
        {
            Int32Rect clamped = ClampCrop(value);
            if (clamped == _crop) return;
            _crop = clamped;
            Changed?.Invoke();
        }
    }

    private string _ratio = "original";

    /// <summary>"original" or a "w:h" preset. Setting one refits the crop onto a frame of that
    /// ratio, centred on the current crop.</summary>
    public string Ratio
    {
        get => _ratio;
        set
        {
            if (_ratio == value) return;
            _ratio = value;
            if (value == "original") _crop = new Int32Rect(0, 0, Width, Height);
            else if (RatioValue is { } ratio) _crop = ClampCrop(FitRatio(ratio, _crop));
            Changed?.Invoke();
        }
    }

    /// <summary>Width:height, or null for "original".</summary>
    public double? RatioValue
    {
        get
        {
            string[] parts = _ratio.Split(':');
            // The b > 0 check keeps a "w:0" preset from dividing by zero; anything unparseable
            // counts as "original".
            return parts.Length == 2
                && double.TryParse(parts[0], System.Globalization.CultureInfo.InvariantCulture, out double a)
                && double.TryParse(parts[1], System.Globalization.CultureInfo.InvariantCulture, out double b)
                && b > 0
                    ? a / b
                    : null;
        }
    }

    /// <summary>True once the recording has been cropped.</summary>
    public bool IsCropped => _crop.X != 0 || _crop.Y != 0 || _crop.Width != Width || _crop.Height != Height;

    /// <summary>The largest frame of <paramref name="ratio"/> that fits the source, centred on the
    /// middle of <paramref name="around"/>.</summary>
    public Int32Rect FitRatio(double ratio, Int32Rect around)
    {
        // For example, a 1920×1080 source at 1:1 gives ch = 1920, which exceeds the height, so the
        // frame becomes 1080×1080.
        double cw = Width, ch = cw / ratio;
        if (ch > Height)
        {
            ch = Height;
            cw = ch * ratio;
        }

        double cx = around.X + around.Width / 2.0, cy = around.Y + around.Height / 2.0;
        // The clamp slides the frame back inside the source instead of shrinking it.
        double x = Math.Clamp(cx - cw / 2, 0, Width - cw), y = Math.Clamp(cy - ch / 2, 0, Height - ch);
        return new Int32Rect((int)Math.Round(x), (int)Math.Round(y), (int)Math.Round(cw), (int)Math.Round(ch));
    }

    /// <summary>The crop while a handle is dragged. The anchor stays put. Ratio locked → the box
    /// grows towards the pointer at the preset ratio, only as far as the source allows. Free → each
    /// pair of edges only slides with the one the pointer is moving, so a horizontal handle never
    /// touches the vertical extent and vice versa.</summary>
    public Int32Rect DragCrop(Int32Rect start, Point anchor, Point pointer, bool moveX, bool moveY)
    {
        double left = start.X, top = start.Y, right = start.X + start.Width, bottom = start.Y + start.Height;

        double px = Math.Clamp(pointer.X, 0, Width), py = Math.Clamp(pointer.Y, 0, Height);

        if (moveX)
        {
            left = Math.Min(anchor.X, px);
            right = Math.Max(anchor.X, px);
        }
        if (moveY)
        {
            top = Math.Min(anchor.Y, py);
            bottom = Math.Max(anchor.Y, py);
        }

        double w = Math.Max(right - left, MinCropSize), h = Math.Max(bottom - top, MinCropSize);

        if (RatioValue is double ratio)
        {
            // Grows the short side to meet the ratio and never shrinks the box below the pointer
            // span. For example, 300×200 at 1:1 becomes 300×300.
            if (w / h > ratio) h = w / ratio; else w = h * ratio;

            // This is the room from the anchor to the frame edge on the pointer's side.
            double maxW = px >= anchor.X ? Width - anchor.X : anchor.X;
            double maxH = py >= anchor.Y ? Height - anchor.Y : anchor.Y;

            // Capping width first and then height still satisfies both limits, because the height
            // cap only makes the width smaller.
            if (w > maxW) { w = maxW; h = w / ratio; }
            if (h > maxH) { h = maxH; w = h * ratio; }

            // The box sits on the anchor and extends towards the pointer, so the anchored corner
            // never moves.
            left = px >= anchor.X ? anchor.X : anchor.X - w;
            top = py >= anchor.Y ? anchor.Y : anchor.Y - h;
        }
        else
        {
            // When the pointer is before the anchor, right or bottom equals the anchor. Measuring
            // back from it keeps the anchored edge fixed while the minimum size pushes the other
            // edge away.
            if (moveX && px < anchor.X) left = right - w;
            if (moveY && py < anchor.Y) top = bottom - h;
        }

        return ClampCrop(new Int32Rect((int)Math.Round(left), (int)Math.Round(top), (int)Math.Round(w), (int)Math.Round(h)));
    }

    /// <summary>Snaps every edge to even and keeps the rectangle inside the frame. H.264 (yuv420p)
    /// won't encode odd width/height, so after this no export — crop or not — can come out odd.</summary>
    private Int32Rect ClampCrop(Int32Rect r)
    {
        // Rounds down to even. The lower bound drops to the source size when the source is under
        // MinCropSize, because Math.Clamp throws if min exceeds max. For example, 1001 clamps to
        // 1001 and comes out 1000.
        int w = Math.Clamp(r.Width, Math.Min(MinCropSize, Width), Width) & ~1;
        int h = Math.Clamp(r.Height, Math.Min(MinCropSize, Height), Height) & ~1;
        // x is clamped against the already-even width before being rounded down, so lowering it
        // can only move the box left and x + w stays within Width.
        int x = Math.Clamp(r.X, 0, Width - w) & ~1;
        int y = Math.Clamp(r.Y, 0, Height - h) & ~1;
        return new Int32Rect(x, y, w, h);
    }

    // ─────────────────────────────────────────────────────────────────── cuts

    private readonly List<TimeRange> _kept = new();
    public IReadOnlyList<TimeRange> Kept => _kept;
    public double KeptDuration => _kept.Sum(r => r.Length);

    /// <summary>
    /// Half-open: a time equal to a range's End is not kept.
    /// </summary>
    public bool IsKept(double t) => _kept.Any(r => t >= r.Start && t < r.End);

    /// <summary>Where playback should resume once it runs out of kept footage — the start of the
    /// next kept range, or null if the cursor is past the last one.</summary>
    public double? NextKept(double t)
    {
        foreach (TimeRange r in _kept)
        {
            // Relies on _kept being in time order without overlaps; the first range ending after t
            // is the one t is in or the next one.
            if (t < r.End) return Math.Max(t, r.Start);
        }
        return null;
    }

    /// <summary>Keeps only what overlaps [<paramref name="a"/>, <paramref name="b"/>]. Returns
    /// whether anything is left.</summary>
    public bool KeepOnly(double a, double b) =>
        SetKept(_kept.Select(r => new TimeRange(Math.Max(r.Start, a), Math.Min(r.End, b))).ToList());

    /// <summary>Removes [<paramref name="a"/>, <paramref name="b"/>], splitting any range it falls
    /// inside. Returns whether anything is left.</summary>
    public bool Remove(double a, double b)
    {
        var next = new List<TimeRange>();
        foreach (TimeRange r in _kept)
        {
            if (b <= r.Start || a >= r.End)
            {
                next.Add(r);
                continue;
            }
            if (a > r.Start) next.Add(new TimeRange(r.Start, a));
            if (b < r.End) next.Add(new TimeRange(b, r.End));
        }
        return SetKept(next);
    }

    public void ResetCuts()
    {
        SetKept([new TimeRange(0, Duration)]);
    }

    private bool SetKept(List<TimeRange> ranges)
    {
        ranges.RemoveAll(r => r.Length < FrameTime / 2); // Slivers from cutting exactly at a kept edge
        if (ranges.Count == 0) return false;
        if (ranges.SequenceEqual(_kept)) return true; // Already kept; still a successful no-visible-change mutation
        _kept.Clear();
        _kept.AddRange(ranges);
        Changed?.Invoke();
        return true;
    }

    // ──────────────────────────────────────────────────────────── history / IO

    private void OnSubtitleChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) =>
        Changed?.Invoke();

    /// <summary>Full undo/redo snapshot as JSON.</summary>
    public string Snapshot()
    {
        var state = new State(
            _crop.X, _crop.Y, _crop.Width, _crop.Height, _ratio,
            _kept.Select(r => new[] { r.Start, r.End }).ToArray(),
            Subtitles.Select(s => new SubtitleState(
                s.Text, s.Start, s.End, s.Font, s.Size, s.Bold, s.Align, s.X, s.Y,
                s.Color.ToString(), s.ColorOpacity, s.Background.ToString(), s.BackgroundOpacity)).ToArray());
        return JsonSerializer.Serialize(state);
    }

    public void Restore(string snapshot)
    {
        State s = JsonSerializer.Deserialize<State>(snapshot)!;
        _crop = new Int32Rect(s.X, s.Y, s.W, s.H);
        _ratio = s.Ratio;

        _kept.Clear();
        _kept.AddRange(s.Kept.Select(k => new TimeRange(k[0], k[1])));

        // Reuse the existing Subtitle instances so anything bound to them keeps its items
        while (Subtitles.Count > s.Subtitles.Length) Subtitles.RemoveAt(Subtitles.Count - 1);
        for (int i = 0; i < s.Subtitles.Length; i++)
        {
            SubtitleState ss = s.Subtitles[i];
            Subtitle subtitle = i < Subtitles.Count ? Subtitles[i] : new Subtitle();
            subtitle.Text = ss.Text;
            subtitle.Start = ss.Start;
            subtitle.End = ss.End;
            subtitle.Font = ss.Font;
            subtitle.Size = ss.Size;
            subtitle.Bold = ss.Bold;
            subtitle.Align = ss.Align;
            subtitle.X = ss.X;
            subtitle.Y = ss.Y;
            // Color.ToString writes "#AARRGGBB", which ColorConverter parses back, so the colour
            // survives the round trip.
            subtitle.Color = (Color)ColorConverter.ConvertFromString(ss.Color);
            subtitle.ColorOpacity = ss.ColorOpacity;
            subtitle.Background = (Color)ColorConverter.ConvertFromString(ss.Background);
            subtitle.BackgroundOpacity = ss.BackgroundOpacity;
            // A new instance is added only after it is filled, so the CollectionChanged handler
            // hooks it up with its final values.
            if (i >= Subtitles.Count) Subtitles.Add(subtitle);
        }

        Changed?.Invoke();
    }

    // Records — JsonSerializer consumes them directly.
    private sealed record State(int X, int Y, int W, int H, string Ratio, double[][] Kept, SubtitleState[] Subtitles);
    private sealed record SubtitleState(
        string Text, double Start, double End, string Font, double Size, bool Bold, TextAlign Align,
        double X, double Y, string Color, double ColorOpacity, string Background, double BackgroundOpacity);
}

public sealed class EditHistory
{
    private readonly List<string> _states = [];
    private int _index = -1;

    public event Action? Changed;

    public bool CanUndo => _index > 0;
    public bool CanRedo => _index < _states.Count - 1;
    /// <summary>
    /// Index 0 is the state given to Reset, so any position past it counts as edited.
    /// </summary>
    public bool HasEdits => _index > 0;

    public void Reset(string state)
    {
        _states.Clear();
        _states.Add(state);
        _index = 0;
        Changed?.Invoke();
    }

    public void Commit(string state)
    {
        // An identical snapshot is not pushed, so a no-op edit never adds an undo step. The _index
        // check covers a commit before any Reset.
        if (_index >= 0 && _states[_index] == state) return;
        // Committing after an undo discards the redo branch.
        _states.RemoveRange(_index + 1, _states.Count - _index - 1);
        _states.Add(state);
        _index = _states.Count - 1;
        Changed?.Invoke();
    }

    public string Undo()
    {
        // With nothing to undo, this returns the current state again and still raises Changed.
        if (CanUndo) _index--;
        Changed?.Invoke();
        return _states[_index];
    }

    public string Redo()
    {
        if (CanRedo) _index++;
        Changed?.Invoke();
        return _states[_index];
    }
}
