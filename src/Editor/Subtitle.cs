/*
 * Holds one subtitle's text, timing (seconds within the clip) and styling as an observable object,
 * plus helpers that convert between seconds and minutes:seconds.hundredths text. Setters clamp
 * size, position and opacities before storing. The private Set raises the changed property and
 * then the derived text properties (StartText, EndText, the percent values, Label), so bound
 * inputs refresh together. StartText and EndText parse typed input with TimeText and accept it
 * only if start stays strictly before end.
 */
using System.Runtime.CompilerServices;
using System.Windows.Media;
using ScreenBlackbox.Settings.Model;

namespace ScreenBlackbox.Settings.Editor;

/// <summary>클립 안의 시간 구간(초).</summary>
public readonly record struct TimeRange(double Start, double End)
{
    public double Length => End - Start;
}

/// <summary>분:초.밀리초 문자열 ↔ 초.</summary>
public static class TimeText
{
    public static string Format(double seconds)
    {
        // NaN and negative input show as zero, and minutes never roll into hours. Example: 75.456
        // s rounds to 7546 hundredths, giving 1 minute, 75 % 60 = 15 seconds and 46, so "1:15.46";
        // 3725 s gives "62:05.00".
        if (double.IsNaN(seconds) || seconds < 0) seconds = 0;
        long centis = (long)Math.Round(seconds * 100);
        return $"{centis / 6000}:{centis / 100 % 60:00}.{centis % 100:00}";
    }

    /// <summary>초 단위 숫자, 또는 0:00 / 0:00.00 / 1:02:03.45 형식.</summary>
    public static bool TryParse(string? text, out double seconds)
    {
        seconds = 0;
        if (string.IsNullOrWhiteSpace(text)) return false;
        // Each colon-separated part shifts the total by 60, so "1:02:03.45" gives 1, then 62, then
        // 62*60+3.45 = 3723.45. A fraction is accepted in any part ("1.5:00" is 90). An empty part
        // such as ":30" fails to parse, so the whole text is rejected.
        var parts = text.Trim().Split(':');
        if (parts.Length > 3) return false;
        foreach (var p in parts)
        {
            if (!double.TryParse(p, System.Globalization.NumberStyles.Float,
                                 System.Globalization.CultureInfo.InvariantCulture, out double v) || v < 0)
                return false;
            seconds = seconds * 60 + v;
        }
        return true;
    }
}

/// <summary>
/// 자막 한 줄.
///
/// 시간은 클립 안 초.
/// Font는 WPF 패밀리 이름(예 "Malgun Gothic"). X·Y는 화면 비율 0~1.
/// </summary>
public sealed class Subtitle : ObservableObject
{
    private string _text = "";
    private double _start;
    private double _end;
    private string _font = "Malgun Gothic";
    private double _size = 60;
    private bool _bold;
    private TextAlign _align = TextAlign.Center;
    /// <summary>
    /// X and Y are screen fractions, so the default is horizontally centred near the bottom.
    /// </summary>
    private double _x = 0.5, _y = 0.88;
    private Color _color = Colors.White;
    private double _colorOpacity = 1;      // 0~1
    private Color _background = Colors.Black;
    private double _backgroundOpacity = 0.6; // 0~1

    public string Text { get => _text; set => Set(ref _text, value ?? ""); }
    public double Start { get => _start; set => Set(ref _start, value); }
    public double End { get => _end; set => Set(ref _end, value); }
    public string Font { get => _font; set => Set(ref _font, value); }
    /// <summary>
    /// Rounded to a whole size first, then clamped, so 3.6 becomes 4 and then 8.
    /// </summary>
    public double Size { get => _size; set => Set(ref _size, Math.Clamp(Math.Round(value), 8, 400)); }
    public bool Bold { get => _bold; set => Set(ref _bold, value); }
    public TextAlign Align { get => _align; set => Set(ref _align, value); }
    public double X { get => _x; set => Set(ref _x, Math.Clamp(value, 0, 1)); }
    public double Y { get => _y; set => Set(ref _y, Math.Clamp(value, 0, 1)); }
    public Color Color { get => _color; set => Set(ref _color, value); }
    public double ColorOpacity { get => _colorOpacity; set => Set(ref _colorOpacity, Math.Clamp(value, 0, 1)); }
    public Color Background { get => _background; set => Set(ref _background, value); }
    public double BackgroundOpacity { get => _backgroundOpacity; set => Set(ref _backgroundOpacity, Math.Clamp(value, 0, 1)); }

    /// <summary>잘못된 값은 반영하지 않고 입력란을 원래대로 돌린다.</summary>
    public string StartText { get => TimeText.Format(Start); set { if (TimeText.TryParse(value, out double v) && v < End) Start = v; else OnPropertyChanged(nameof(StartText)); } }
    /// <summary>
    /// Same pattern as StartText but requires the value to be strictly after Start. A rejected
    /// entry re-raises EndText so the box shows the stored End again. The plain Start and End
    /// setters do not check order themselves.
    /// </summary>
    public string EndText { get => TimeText.Format(End); set { if (TimeText.TryParse(value, out double v) && v > Start) End = v; else OnPropertyChanged(nameof(EndText)); } }

    public double ColorPercent
    {
        get => Math.Round(ColorOpacity * 100);
        // Goes through ColorOpacity, so the clamp applies: 150 becomes 1.5, is stored as 1, and
        // reads back as 100.
        set => ColorOpacity = value / 100.0;
    }

    public double BackgroundPercent
    {
        get => Math.Round(BackgroundOpacity * 100);
        set => BackgroundOpacity = value / 100.0;
    }

    /// <summary>
    /// The start time plus the trimmed first line of Text, or an ellipsis if that line is empty. It
    /// depends on Start and Text only, which is why Set raises Label for those two.
    /// </summary>
    public string Label => TimeText.Format(Start) + "  " +
                           (Text.Split('\n')[0].Trim() is { Length: > 0 } first ? first : "…");
    /// <summary>
    /// Half-open interval: visible at Start but not at End, so back-to-back subtitles never show
    /// together at the boundary.
    /// </summary>
    public bool IsShownAt(double t) => t >= Start && t < End;

    private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // The comparison uses the already clamped value, so setting X to 2 while it is already 1
        // raises nothing.
        if (EqualityComparer<T>.Default.Equals(field, value)) return;
        field = value;
        OnPropertyChanged(name);
        // Derived properties must be raised here because their getters read other fields and
        // bindings would otherwise keep stale text.
        if (name is nameof(Start)) OnPropertyChanged(nameof(StartText));
        if (name is nameof(End)) OnPropertyChanged(nameof(EndText));
        if (name is nameof(ColorOpacity)) OnPropertyChanged(nameof(ColorPercent));
        if (name is nameof(BackgroundOpacity)) OnPropertyChanged(nameof(BackgroundPercent));
        if (name is nameof(Start) or nameof(Text)) OnPropertyChanged(nameof(Label));
    }
}
