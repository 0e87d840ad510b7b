/*
 * Checks SettingsStore against a real file in a per-test temporary folder, which Dispose removes
 * with everything in it. The cases cover dotted section names stored as nested JSON objects,
 * writes deferred until a burst of sets ends, reads clamped to a range or falling back on the
 * wrong kind of value, and reloading when another writer changes the file.
 */
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using ScreenBlackbox.Settings.Services;

namespace ScreenBlackbox.Settings.Tests;

public sealed class SettingsStoreTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("settings-tests").FullName;

    private string FilePath => Path.Combine(_folder, "settings.json");

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void SetIsWrittenAndReadBackWithDottedSectionsNested()
    {
        var store = new SettingsStore(FilePath);
        // "audio.desktop" is stored as an object "desktop" inside "audio", as the parse below
        // confirms.
        store.Set("audio.desktop", "volume", 150);
        store.Set("replay", "folder", "D:\\Clips");
        store.Set("replay", "enabled", false);
        Assert.Equal(150, store.GetInt("audio.desktop", "volume", 100, 0, 200));
        // Flush writes at once instead of waiting for the deferred write.
        store.Flush();

        JsonNode file = JsonNode.Parse(File.ReadAllText(FilePath))!;
        Assert.Equal(150, (int)file["audio"]!["desktop"]!["volume"]!);
        var reread = new SettingsStore(FilePath);
        Assert.Equal(150, reread.GetInt("audio.desktop", "volume", 100, 0, 200));
        Assert.Equal("D:\\Clips", reread.GetString("replay", "folder", ""));
        Assert.False(reread.GetBool("replay", "enabled", true));
    }

    [Fact]
    public void SetsAreWrittenOnceTheBurstIsOver()
    {
        var store = new SettingsStore(FilePath);
        store.Set("video", "fps", 30);
        store.Set("video", "fps", 120);
        // Right after the sets there is no file yet. The loop polls for up to 50 × 100 ms = 5 s,
        // and only the last value, 120, is written.
        Assert.False(File.Exists(FilePath));
        for (int i = 0; i < 50 && !File.Exists(FilePath); i++) Thread.Sleep(100);
        Assert.Equal(120, new SettingsStore(FilePath).GetInt("video", "fps", 60, 10, 240));
    }

    [Fact]
    public void ValuesOutsideTheRangeClampAndWrongKindsFallBack()
    {
        File.WriteAllText(FilePath, """{"video": {"fps": 999, "low": -4, "name": "x", "half": 2.5, "flag": 1}}""");
        var store = new SettingsStore(FilePath);
        // 999 clamps to the maximum 240 and −4 to the minimum 10.
        Assert.Equal(240, store.GetInt("video", "fps", 60, 10, 240));
        Assert.Equal(10, store.GetInt("video", "low", 60, 10, 240));
        // A string, a non-integer 2.5 and a missing section all give the default. The number 1 is
        // not read as true, and a number is not read as a string.
        Assert.Equal(60, store.GetInt("video", "name", 60, 10, 240));
        Assert.Equal(60, store.GetInt("video", "half", 60, 10, 240));
        Assert.Equal(60, store.GetInt("audio", "fps", 60, 10, 240));
        Assert.False(store.GetBool("video", "flag", false));
        Assert.Equal("fallback", store.GetString("video", "fps", "fallback"));

        File.WriteAllText(FilePath, "{ not json");
        // Malformed JSON gives defaults instead of throwing.
        Assert.Equal(60, new SettingsStore(FilePath).GetInt("video", "fps", 60, 10, 240));
    }

    [Fact]
    public void AnotherWritersChangeIsReloadedAndAnnouncedButOwnWritesAreNot()
    {
        var store = new SettingsStore(FilePath);
        // A BlockingCollection lets the test wait, with a timeout, for the event to arrive.
        var announced = new BlockingCollection<int>();
        store.ChangedExternally += () => announced.Add(store.GetInt("video", "fps", 0, 0, 1000));

        store.Set("video", "fps", 30);
        store.Flush();
        // The store's own Flush must not raise ChangedExternally within a second.
        Assert.False(announced.TryTake(out _, TimeSpan.FromSeconds(1)));

        File.WriteAllText(FilePath, """{"video": {"fps": 120}}""");
        // A write by another writer is noticed within 10 s, and the handler already reads the
        // reloaded value.
        Assert.True(announced.TryTake(out int seen, TimeSpan.FromSeconds(10)));
        Assert.Equal(120, seen);
    }
}
