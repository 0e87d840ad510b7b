/*
 * Checks EditModel's crop, ratio, cut and snapshot rules, and EditHistory's undo and redo, on a
 * fresh clip from Clip(). The crop cases show edges rounded down to even numbers, boxes pulled
 * inside the frame and a 128-pixel minimum. The cut cases show Kept as half-open ranges that are
 * never allowed to become empty.
 */
using System.Windows;
using System.Windows.Media;
using ScreenBlackbox.Settings.Editor;

namespace ScreenBlackbox.Settings.Tests;

public class EditModelTests
{
    /// <summary>
    /// The assertions treat 10 as the duration in seconds (Kept starts as 0..10) and 30 as the
    /// frame rate.
    /// </summary>
    private static EditModel Clip() => new("clip.mp4", 1920, 1080, 10, 30);

    [Fact]
    public void RatioPresetFitsTheLargestCentredFrame()
    {
        var model = Clip();
        model.Ratio = "1:1";
        // The largest square in 1920×1080 is 1080 wide, centred at (1920−1080)/2 = 420.
        Assert.Equal(new Int32Rect(420, 0, 1080, 1080), model.Crop);
        Assert.True(model.IsCropped);

        model.Ratio = "original";
        Assert.Equal(new Int32Rect(0, 0, 1920, 1080), model.Crop);
        Assert.False(model.IsCropped);
    }

    [Fact]
    public void CropEdgesAreEvenAndInsideTheFrame()
    {
        var model = Clip();
        model.Crop = new Int32Rect(301, 201, 501, 301);
        // Each odd value rounds down to the even one below it: 301→300, 201→200, 501→500, 301→300.
        Assert.Equal(new Int32Rect(300, 200, 500, 300), model.Crop);
        model.Crop = new Int32Rect(-5, 3, 1001, 5000);
        // The negative x clamps to 0 and the width 1001 becomes 1000. The height is capped at
        // 1080, which forces y to 0.
        Assert.Equal(new Int32Rect(0, 0, 1000, 1080), model.Crop);
        model.Crop = new Int32Rect(1900, 0, 10, 10);
        // A 10×10 box grows to the 128 minimum and slides left to stay in the frame: 1920−128 =
        // 1792.
        Assert.Equal(new Int32Rect(1792, 0, 128, 128), model.Crop);
    }

    [Fact]
    public void DragWithLockedRatioKeepsTheAnchor()
    {
        var model = Clip();
        model.Ratio = "1:1";
        // start is the centred 1080 square. Each drag below builds a new square from the anchor
        // corner, limited by the pointer's shorter reach and the frame: from (1000,200), down is
        // 880 and right is 920, so the side is 880.
        Int32Rect start = model.Crop;
        // Towards the bottom right: the anchor is the top-left corner.
        Assert.Equal(new Int32Rect(100, 100, 300, 300), model.DragCrop(start, new Point(100, 100), new Point(400, 300), true, true));
        // Towards the top left: the anchor is the bottom-right corner.
        Assert.Equal(new Int32Rect(700, 500, 300, 300), model.DragCrop(start, new Point(1000, 800), new Point(700, 600), true, true));
        // Only as far as the frame allows on the pointer's side.
        Assert.Equal(new Int32Rect(1000, 200, 880, 880), model.DragCrop(start, new Point(1000, 200), new Point(1920, 1080), true, true));
    }

    [Fact]
    public void FreeDragMovesOnlyThePointersEdges()
    {
        var model = Clip();
        // In the second case the pointer passes the right-edge anchor at 500, so the width stops
        // at 128 with the right edge still at 500: 500−128 = 372.
        var start = new Int32Rect(100, 100, 400, 300);
        // A right-edge handle: the height stays.
        Assert.Equal(new Int32Rect(100, 100, 600, 300), model.DragCrop(start, new Point(100, 100), new Point(700, 900), true, false));
        // Past the anchor the box never shrinks below the minimum and the anchored edge stays.
        Assert.Equal(new Int32Rect(372, 100, 128, 300), model.DragCrop(start, new Point(500, 100), new Point(450, 0), true, false));
    }

    [Fact]
    public void RemoveSplitsAndKeepOnlyNarrows()
    {
        var model = Clip();
        // Removing 2..4 splits 0..10 into two ranges. KeepOnly then intersects them with 3..6,
        // which leaves only 4..6.
        Assert.True(model.Remove(2, 4));
        Assert.Equal([new TimeRange(0, 2), new TimeRange(4, 10)], model.Kept);
        Assert.True(model.KeepOnly(3, 6));
        Assert.Equal([new TimeRange(4, 6)], model.Kept);
        model.ResetCuts();
        Assert.Equal([new TimeRange(0, 10)], model.Kept);
    }

    [Fact]
    public void RemovingEverythingIsRefusedAndSliversAreDropped()
    {
        var model = Clip();
        model.Remove(2, 4);
        // Removing the whole clip would leave nothing, so the call is refused and Kept is
        // unchanged.
        Assert.False(model.Remove(0, 10));
        // 2.5..3.5 lies wholly in the removed gap, so keeping only it would also leave nothing.
        Assert.False(model.KeepOnly(2.5, 3.5));
        Assert.Equal([new TimeRange(0, 2), new TimeRange(4, 10)], model.Kept);

        // 0..0.01 is under half a frame at 30 fps.
        Assert.True(model.Remove(0.01, 5));
        Assert.Equal([new TimeRange(5, 10)], model.Kept);
    }

    [Fact]
    public void KeptRangesAreHalfOpen()
    {
        var model = Clip();
        model.Remove(2, 4);
        // Ranges include their start and exclude their end: 2 starts the removed gap, 4 is kept
        // again, and 10 is the clip end.
        Assert.True(model.IsKept(1.99));
        Assert.False(model.IsKept(2));
        Assert.True(model.IsKept(4));
        Assert.False(model.IsKept(10));
        // NextKept returns t itself when t is kept, the next kept start when t falls in a gap, and
        // null past the last range.
        Assert.Equal(1, model.NextKept(1));
        Assert.Equal(4, model.NextKept(2));
        Assert.Null(model.NextKept(10));
    }

    [Fact]
    public void HistoryUndoesRedoesAndDropsTheRedoBranch()
    {
        var history = new EditHistory();
        // Reset sets a baseline that does not count as an edit, so undoing back to "a" leaves
        // CanUndo and HasEdits false.
        history.Reset("a");
        history.Commit("b");
        history.Commit("c");
        Assert.Equal("b", history.Undo());
        Assert.Equal("a", history.Undo());
        Assert.False(history.CanUndo);
        Assert.False(history.HasEdits);
        Assert.Equal("b", history.Redo());

        // A commit after an undo drops the redo branch ("c").
        history.Commit("d");
        Assert.False(history.CanRedo);
        // A second commit of the current state "d" adds no step: one Undo still reaches "b".
        history.Commit("d");
        Assert.Equal("b", history.Undo());
        Assert.Equal("d", history.Redo());
    }

    [Fact]
    public void SnapshotRestoresCropRatioCutsAndSubtitles()
    {
        var model = Clip();
        model.Ratio = "4:3";
        model.Remove(1, 2);
        model.Subtitles.Add(new Subtitle
        {
            Text = "hello\nworld", Start = 1, End = 3, Size = 40, Bold = true, Align = TextAlign.Right,
            X = 0.9, Y = 0.1, Color = Color.FromArgb(200, 10, 20, 30), ColorOpacity = 0.5, BackgroundOpacity = 0.25,
        });
        string snapshot = model.Snapshot();

        var other = Clip();
        // Two placeholder subtitles show that Restore replaces the list rather than appending to
        // it.
        other.Subtitles.Add(new Subtitle());
        other.Subtitles.Add(new Subtitle());
        int changes = 0;
        other.Changed += () => changes++;
        other.Restore(snapshot);

        Assert.Equal(model.Crop, other.Crop);
        Assert.Equal("4:3", other.Ratio);
        Assert.Equal(model.Kept, other.Kept);
        Subtitle sub = Assert.Single(other.Subtitles);
        Assert.Equal(Color.FromArgb(200, 10, 20, 30), sub.Color);
        Assert.Equal(TextAlign.Right, sub.Align);
        // Snapshot and Restore round-trip to an identical string, so nothing is lost or reordered.
        Assert.Equal(snapshot, other.Snapshot());
        Assert.True(changes > 0);
    }
}
