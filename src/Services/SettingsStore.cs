using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ScreenBlackbox.Settings.Services;

/// <summary>
/// settings.json, which the engine reads too. Sets take effect in memory at once and reach the file
/// debounced; a rewrite by another program is reloaded and announced.
/// </summary>
public sealed class SettingsStore
{
    private static readonly TimeSpan WriteDelay = TimeSpan.FromMilliseconds(500);
    private static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = true };

    private readonly object _gate = new();
    private readonly Timer _writeTimer;
    private readonly FileSystemWatcher _watcher;
    private readonly SynchronizationContext? _context;
    private JsonObject _root;
    private bool _pending;
    /// <summary>The file's text as this store last read or wrote it; the watcher ignores a file that still holds it.</summary>
    private string? _lastText;

    public SettingsStore(string filePath)
    {
        FilePath = Path.GetFullPath(filePath);
        _context = SynchronizationContext.Current;
        _root = Load(out _lastText);
        _writeTimer = new Timer(_ => Flush());

        string folder = Path.GetDirectoryName(FilePath)!;
        Directory.CreateDirectory(folder);
        _watcher = new FileSystemWatcher(folder, Path.GetFileName(FilePath))
        {
            NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.Size | NotifyFilters.FileName,
        };
        _watcher.Changed += (_, _) => OnFileChanged();
        _watcher.Created += (_, _) => OnFileChanged();
        _watcher.Renamed += (_, _) => OnFileChanged();
        _watcher.EnableRaisingEvents = true;
    }

    /// <summary>Raised on the thread that created the store, after another program rewrote the file and it was reloaded.</summary>
    public event Action? ChangedExternally;

    public string FilePath { get; }

    public bool GetBool(string section, string key, bool fallback) =>
        Get(section, key) is JsonValue v && v.GetValueKind() is JsonValueKind.True or JsonValueKind.False
            ? v.GetValueKind() == JsonValueKind.True
            : fallback;

    public string GetString(string section, string key, string fallback) =>
        Get(section, key) is JsonValue v && v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : fallback;

    /// <summary>A whole number outside min..max is clamped; a missing value or any other kind gives the fallback.</summary>
    public int GetInt(string section, string key, int fallback, int min, int max)
    {
        if (Get(section, key) is not JsonValue v || v.GetValueKind() != JsonValueKind.Number) return fallback;
        double number = v.Deserialize<double>();
        return number == Math.Floor(number) ? (int)Math.Clamp(number, min, max) : fallback;
    }

    /// <summary>Takes effect at once; the file is written about half a second after the last of a burst of sets.</summary>
    public void Set(string section, string key, JsonNode? value)
    {
        lock (_gate)
        {
            JsonObject parent = _root;
            foreach (string name in section.Split('.'))
            {
                if (parent[name] is not JsonObject child)
                {
                    child = new JsonObject();
                    parent[name] = child;
                }
                parent = child;
            }
            parent[key] = value;
            _pending = true;
            _writeTimer.Change(WriteDelay, Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>Writes a pending change now.</summary>
    public void Flush()
    {
        lock (_gate)
        {
            _writeTimer.Change(Timeout.Infinite, Timeout.Infinite);
            if (!_pending) return;
            _pending = false;
            string text = _root.ToJsonString(WriteOptions);
            string? previous = _lastText;
            // Set before the write, so that the watcher's events for it are known as this store's own.
            _lastText = text;
            try
            {
                File.WriteAllText(FilePath, text);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The engine may be reading the file; the change stays pending and is tried again.
                _lastText = previous;
                _pending = true;
                _writeTimer.Change(WriteDelay, Timeout.InfiniteTimeSpan);
            }
        }
    }

    private JsonNode? Get(string section, string key)
    {
        lock (_gate)
        {
            JsonNode? node = _root;
            foreach (string name in section.Split('.')) node = node is JsonObject o ? o[name] : null;
            return node is JsonObject parent ? parent[key] : null;
        }
    }

    /// <summary>A missing or unreadable file, or one that is not a JSON object, gives empty settings.</summary>
    private JsonObject Load(out string? text)
    {
        try
        {
            text = File.ReadAllText(FilePath);
            return JsonNode.Parse(text) as JsonObject ?? new JsonObject();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            text = null;
            return new JsonObject();
        }
    }

    private void OnFileChanged()
    {
        // The writer may still hold the file, so the read is tried a few times.
        for (int attempt = 0; attempt < 5; attempt++)
        {
            try
            {
                string text = File.ReadAllText(FilePath);
                lock (_gate)
                {
                    if (text == _lastText) return;
                    _root = JsonNode.Parse(text) as JsonObject ?? new JsonObject();
                    _lastText = text;
                    _pending = false;
                }
                if (_context is null) ChangedExternally?.Invoke();
                else _context.Post(_ => ChangedExternally?.Invoke(), null);
                return;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Thread.Sleep(50);
            }
            catch (JsonException)
            {
                return; // A half-written file; the writer's next change event brings the rest.
            }
        }
    }
}
