/*
 * Checks TimeText and the Subtitle properties built on it. Format gives minutes:seconds with two
 * decimals, never rolls minutes into hours and shows negatives as zero. TryParse takes h:m:s, m:s
 * or bare seconds, with surrounding spaces and seconds over 59. Rejected time text leaves the
 * subtitle unchanged but still raises the text property, so a bound box shows the old value again.
 */
using ScreenBlackbox.Settings.Editor;

namespace ScreenBlackbox.Settings.Tests;

public class SubtitleTests
{
    [Fact]
    public void TimeTextFormatsAndParses()
    {
        // 83.456 s is 1 minute and 23.456 s, shown rounded to 23.46.
        Assert.Equal("1:23.46", TimeText.Format(83.456));
        Assert.Equal("62:05.00", TimeText.Format(3725));
        Assert.Equal("0:00.00", TimeText.Format(-1));

        Assert.True(TimeText.TryParse("1:02:03.45", out double s));
        Assert.Equal(3723.45, s, 6);
        // 1:75 parses as 60 + 75 = 135 s.
        Assert.True(TimeText.TryParse(" 1:75 ", out s));
        Assert.Equal(135, s);
        Assert.True(TimeText.TryParse("12.5", out s));
        Assert.Equal(12.5, s);
        foreach (string bad in new[] { "", "1:-2", "a:b", "1::2", "1:2:3:4" })
            Assert.False(TimeText.TryParse(bad, out _));
    }

    [Fact]
    public void TimeBoxesRefuseBadTextAndKeepStartBeforeEnd()
    {
        var sub = new Subtitle { Start = 2, End = 5 };
        var raised = new List<string?>();
        sub.PropertyChanged += (_, e) => raised.Add(e.PropertyName);

        // "0:05" would make Start equal End (5), and "soon" does not parse; both are refused, so
        // Start stays 2.
        sub.StartText = "0:05";
        sub.StartText = "soon";
        Assert.Equal(2, sub.Start);
        // The box is put back: the text is raised again.
        Assert.Equal(["StartText", "StartText"], raised);

        // 0:02 would put End at Start (2), so End stays 5.
        sub.EndText = "0:02";
        Assert.Equal(5, sub.End);

        // Valid times are taken; StartText reads back re-formatted as 0:03.50, and a time change
        // also raises Label.
        sub.StartText = "0:03.5";
        sub.EndText = "1:00";
        Assert.Equal(3.5, sub.Start);
        Assert.Equal(60, sub.End);
        Assert.Equal("0:03.50", sub.StartText);
        Assert.Contains("Label", raised);
    }

    [Fact]
    public void SizeIsRoundedAndClamped()
    {
        // Size rounds to the nearest whole number (7.6→8, 12.4→12) and is capped at 400.
        var sub = new Subtitle { Size = 7.6 };
        Assert.Equal(8, sub.Size);
        sub.Size = 12.4;
        Assert.Equal(12, sub.Size);
        sub.Size = 1000;
        Assert.Equal(400, sub.Size);
    }
}
