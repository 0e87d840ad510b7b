using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ScreenBlackbox.Settings.Services;

/// <summary>
/// A newer version that the manifest offers; Url is its installer.
/// </summary>
public sealed record UpdateInfo(Version Version, Uri Url);

/// <summary>
/// Checks the update manifest, downloads the installer and starts it. Every failure comes out as
/// InvalidOperationException.
/// </summary>
public static class UpdateService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>
    /// The manifest's URL, from the build property UpdateEndpoint; empty unless a build sets it.
    /// </summary>
    public static string Endpoint { get; } =
        typeof(UpdateService).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "UpdateEndpoint")?.Value ?? "";

    public static bool IsConfigured => !string.IsNullOrWhiteSpace(Endpoint);

    /// <summary>
    /// Reads the manifest <c>{"version": "1.2.3", "url": "..."}</c>; a relative url is taken from the
    /// manifest's address. Null when that version is not newer than the running one.
    /// </summary>
    public static async Task<UpdateInfo?> CheckAsync()
    {
        try
        {
            var endpoint = new Uri(Endpoint);
            JsonNode? manifest = JsonNode.Parse(await Http.GetStringAsync(endpoint));
            if (manifest?["version"]?.GetValue<string>() is not { } text || !Version.TryParse(text, out Version? version)
                || manifest["url"]?.GetValue<string>() is not { } url)
                throw new InvalidOperationException("The update manifest has no version or url.");
            // "1.2" counts as 1.2.0, so that the settings window can show three parts.
            if (version.Build < 0) version = new Version(version.Major, version.Minor, 0);
            Version current = typeof(UpdateService).Assembly.GetName().Version ?? new Version(0, 0);
            return version > current ? new UpdateInfo(version, new Uri(endpoint, url)) : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or UriFormatException)
        {
            throw new InvalidOperationException(ex.Message, ex);
        }
    }

    /// <summary>
    /// Saves the installer under the temp folder, reporting 0..1, and returns its path.
    /// </summary>
    public static async Task<string> DownloadAsync(UpdateInfo update, IProgress<double> progress)
    {
        try
        {
            using HttpResponseMessage response = await Http.GetAsync(update.Url, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();
            long? length = response.Content.Headers.ContentLength;

            string folder = Path.Combine(Path.GetTempPath(), "ScreenBlackbox");
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, Path.GetFileName(update.Url.LocalPath));
            await using Stream source = await response.Content.ReadAsStreamAsync();
            await using (FileStream target = File.Create(path))
            {
                var buffer = new byte[81920];
                long done = 0;
                int read;
                while ((read = await source.ReadAsync(buffer)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read));
                    done += read;
                    if (length > 0) progress.Report((double)done / length.Value);
                }
            }
            progress.Report(1);
            return path;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException or UnauthorizedAccessException)
        {
            throw new InvalidOperationException(ex.Message, ex);
        }
    }

    /// <summary>Starts the installer through the shell.</summary>
    public static void Install(string path) => Process.Start(new ProcessStartInfo(path) { UseShellExecute = true })?.Dispose();
}
