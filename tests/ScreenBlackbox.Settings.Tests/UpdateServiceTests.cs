/*
 * Runs an HttpListener on the host and port of UpdateService.Endpoint and serves canned responses
 * from _routes by request path, or 404 for unknown paths. UpdateService's manifest check and
 * installer download talk to this server. The tests cover a newer version being offered with its
 * installer address resolved against the endpoint, server and manifest failures surfacing as
 * InvalidOperationException, and a download that saves the bytes and reports progress.
 */
using System.Net;
using System.Text;
using ScreenBlackbox.Settings.Services;

namespace ScreenBlackbox.Settings.Tests;

/// <summary>
/// Serves on the loopback address that the test project's UpdateEndpoint names.
/// </summary>
public sealed class UpdateServiceTests : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Dictionary<string, (int Status, byte[] Body)> _routes = new();

    public UpdateServiceTests()
    {
        var endpoint = new Uri(UpdateService.Endpoint);
        // Listening on the authority root with a trailing slash, as HttpListener prefixes require,
        // serves every path under it.
        _listener.Prefixes.Add(endpoint.GetLeftPart(UriPartial.Authority) + "/");
        _listener.Start();
        // The serving loop runs in the background until Dispose closes the listener.
        _ = ServeAsync();
    }

    public void Dispose() => _listener.Close();

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException) { return; }
            (int status, byte[] body) = _routes.GetValueOrDefault(context.Request.Url!.AbsolutePath, (404, []));
            context.Response.StatusCode = status;
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        }
    }

    private void Manifest(string json, int status = 200) => _routes["/manifest.json"] = (status, Encoding.UTF8.GetBytes(json));

    [Fact]
    public async Task ANewerVersionIsOfferedWithItsInstallerUrl()
    {
        Assert.True(UpdateService.IsConfigured);
        // "9.1" is read as 9.1.0, and the relative url is resolved against Endpoint.
        Manifest("""{"version": "9.1", "url": "setup/installer.exe"}""");
        UpdateInfo? update = await UpdateService.CheckAsync();
        Assert.NotNull(update);
        Assert.Equal("9.1.0", update.Version.ToString(3));
        Assert.Equal(new Uri(new Uri(UpdateService.Endpoint), "setup/installer.exe"), update.Url);

        Manifest("""{"version": "1.0.0", "url": "setup/installer.exe"}""");
        // The same manifest at 1.0.0 is treated as not newer, so no update is offered.
        Assert.Null(await UpdateService.CheckAsync());
    }

    [Fact]
    public async Task ServerAndManifestErrorsComeOutAsInvalidOperation()
    {
        // A 500 status, invalid JSON, a numeric version and a missing url all fail in the same
        // way.
        Manifest("{}", 500);
        await Assert.ThrowsAsync<InvalidOperationException>(UpdateService.CheckAsync);
        Manifest("not json");
        await Assert.ThrowsAsync<InvalidOperationException>(UpdateService.CheckAsync);
        Manifest("""{"version": 2, "url": "x"}""");
        await Assert.ThrowsAsync<InvalidOperationException>(UpdateService.CheckAsync);
        Manifest("""{"version": "2.0"}""");
        await Assert.ThrowsAsync<InvalidOperationException>(UpdateService.CheckAsync);
    }

    [Fact]
    public async Task DownloadSavesTheInstallerAndReportsProgressToOne()
    {
        // 300,000 bytes of a repeating 0-255 pattern make truncation or reordering show up in the
        // byte comparison.
        byte[] installer = Enumerable.Range(0, 300_000).Select(i => (byte)i).ToArray();
        _routes["/files/setup.exe"] = (200, installer);
        var update = new UpdateInfo(new Version(9, 0), new Uri(new Uri(UpdateService.Endpoint), "files/setup.exe"));
        var reported = new List<double>();

        string path = await UpdateService.DownloadAsync(update, new SyncProgress(reported.Add));

        Assert.Equal(installer, File.ReadAllBytes(path));
        // The saved file keeps the name from the URL's last segment.
        Assert.Equal("setup.exe", Path.GetFileName(path));
        // Progress ends at exactly 1 and never decreases.
        Assert.Equal(1, reported[^1]);
        Assert.Equal(reported.Order(), reported);
        File.Delete(path);

        // A 404 for the installer is reported as InvalidOperationException.
        var missing = update with { Url = new Uri(new Uri(UpdateService.Endpoint), "files/none.exe") };
        await Assert.ThrowsAsync<InvalidOperationException>(() => UpdateService.DownloadAsync(missing, new SyncProgress(_ => { })));
    }

    /// <summary>Reports on the caller's thread, unlike Progress.</summary>
    private sealed class SyncProgress(Action<double> report) : IProgress<double>
    {
        /// <summary>
        /// Calling the callback directly means every value is in the list by the time
        /// DownloadAsync's task completes and the asserts read it.
        /// </summary>
        public void Report(double value) => report(value);
    }
}
