/*
 * Exports an edited recording by handing a job file to the external engine process. RunAsync makes
 * a temporary folder. WriteJob renders each usable subtitle to a PNG there and writes job.json
 * with the input, output, optional crop, kept ranges and subtitle placements. RunEngineAsync then
 * starts the engine on that job, reads progress, done and error lines from its stdout, and relays
 * cancellation through its stdin. The folder is deleted once the engine has exited.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Media.Imaging;
using ScreenBlackbox.Settings.Services;

namespace ScreenBlackbox.Settings.Editor;

public static class ExportRunner
{
	/// <summary>
	/// Runs the engine's export path on the edited result. The job JSON — the cut
	/// ranges and the PNG-rendered subtitles — is written here; the engine does the
	/// rest and reports progress on stdout. Returns "done", "failed", "engine" when
	/// the engine can't be started, or the engine's error text.
	/// </summary>
	public static async Task<string> RunAsync(
		EditModel model,
		string output,
		string settingsPath,
		IProgress<double> progress,
		CancellationToken cancel)
	{
		// This check comes before the temporary folder is created, so a missing engine leaves
		// nothing on disk.
		if (!File.Exists(EngineControl.ExePath))
			return "engine";

		// A random GUID prefix gives each export its own folder.
		var dir = Path.Combine(
			Path.GetTempPath(),
			"ScreenBlackbox",
			"export-" + Guid.NewGuid().ToString("N")[..8]);
		Directory.CreateDirectory(dir);
		try
		{
			var job = WriteJob(model, output, dir);
			return await RunEngineAsync(job, settingsPath, progress, cancel);
		}
		finally
		{
			// This runs only after RunEngineAsync has awaited the process exit, so the engine has
			// finished with the files.
			try { Directory.Delete(dir, true); }
			catch (IOException) { /* leftover PNGs are harmless */ }
		}
	}

	static string WriteJob(EditModel model, string output, string dir)
	{
		var crop = model.Crop;
		var refs = new List<object>();
		foreach (var s in model.Subtitles)
		{
			// Blank or zero-length subtitles are skipped, and since refs.Count counts only written
			// files, the PNG names stay consecutive.
			if (string.IsNullOrWhiteSpace(s.Text) || s.End <= s.Start)
				continue;
			// Layout uses the crop rectangle's size as the frame size.
			var (image, at) = SubtitleRenderer.Render(s, crop.Width, crop.Height);
			var file = Path.Combine(dir, $"subtitle{refs.Count}.png");
			using (var fs = File.Create(file))
			{
				var enc = new PngBitmapEncoder();
				enc.Frames.Add(BitmapFrame.Create(image));
				enc.Save(fs);
			}
			refs.Add(new
			{
				png = file,
				x = (int)at.X,
				y = (int)at.Y,
				start = s.Start,
				end = s.End,
			});
		}
		// When the model is not cropped, crop is null and WhenWritingNull leaves it out of the
		// JSON.
		var job = new
		{
			input = model.Path,
			output,
			crop = model.IsCropped
				? new { x = crop.X, y = crop.Y, width = crop.Width, height = crop.Height }
				: (object?)null,
			keep = model.Kept.Select(r => new { start = r.Start, end = r.End }),
			subtitles = refs,
		};
		var jobPath = Path.Combine(dir, "job.json");
		var opts = new JsonSerializerOptions
		{
			WriteIndented = true,
			Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
			DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
		};
		File.WriteAllText(jobPath, JsonSerializer.Serialize(job, opts), new UTF8Encoding(false));
		return jobPath;
	}

	static async Task<string> RunEngineAsync(string job, string settingsPath,
		IProgress<double> progress, CancellationToken cancel)
	{
		var psi = new ProcessStartInfo(EngineControl.ExePath)
		{
			UseShellExecute = false,
			CreateNoWindow = true,
			RedirectStandardInput = true,
			RedirectStandardOutput = true,
			RedirectStandardError = true,
			StandardOutputEncoding = Encoding.UTF8,
		};
		psi.ArgumentList.Add("export");
		psi.ArgumentList.Add(job);
		psi.ArgumentList.Add("--settings");
		psi.ArgumentList.Add(settingsPath);

		using var process = Process.Start(psi);
		if (process is null)
			return "engine";

		// Stderr is drained in the background so a full pipe cannot stall the engine, and its text
		// is discarded.
		_ = process.StandardError.ReadToEndAsync();
		await using var registration = cancel.Register(() =>
		{
			try
			{
				// Cancellation asks the engine to stop through stdin, and a write that fails after
				// the engine has exited is ignored.
				process.StandardInput.WriteLine("cancel");
				process.StandardInput.Flush();
			}
			catch (IOException) { }
			catch (InvalidOperationException) { }
		});

		// The result stays "failed" unless a done or error line arrives, and the last such line
		// wins.
		var result = "failed";
		while (true)
		{
			var line = await process.StandardOutput.ReadLineAsync();
			if (line is null) break;
			if (line.StartsWith("progress "))
			{
				// line[9..] drops the "progress " prefix, so "progress 0.42" reports 0.42, and
				// values that don't parse are ignored.
				if (double.TryParse(
					line[9..],
					NumberStyles.Float,
					CultureInfo.InvariantCulture,
					out var f))
					progress.Report(f);
			}
			else if (line == "done")
			{
				result = "done";
			}
			else if (line.StartsWith("error "))
			{
				result = line[6..].Trim();
			}
		}
		// Waiting here makes sure the process has exited before the caller deletes the job folder.
		await process.WaitForExitAsync();
		return result;
	}
}
