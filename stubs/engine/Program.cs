// Stand-in for the capture engine, which is a separate program not in this repository.
// It answers only the export command as ExportRunner calls it:
//   export <job.json> --settings <settings.json>
// and copies the input to the output with progress; the real engine cuts, crops, overlays and encodes.
using System.Globalization;
using System.Text.Json.Nodes;

namespace ScreenBlackbox.EngineStub;

public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length < 2 || args[0] != "export")
        {
            Console.Error.WriteLine("usage: export <job.json> --settings <settings.json>");
            return 2;
        }

        JsonNode job = JsonNode.Parse(File.ReadAllText(args[1]))!;
        string input = (string)job["input"]!;
        string output = (string)job["output"]!;
        Console.Error.WriteLine(
            $"job: crop {job["crop"]?.ToJsonString() ?? "none"}, {job["keep"]?.AsArray().Count ?? 0} kept range(s), " +
            $"{job["subtitles"]?.AsArray().Count ?? 0} subtitle image(s); the stand-in copies the input unchanged");
        if (!File.Exists(input))
        {
            Console.WriteLine("error input");
            return 1;
        }

        // A "cancel" line on standard input stops the copy.
        using var cancel = new CancellationTokenSource();
        _ = Task.Run(() =>
        {
            string? line;
            while ((line = Console.In.ReadLine()) is not null)
            {
                if (line.Trim() == "cancel")
                {
                    cancel.Cancel();
                    return;
                }
            }
        });

        using (FileStream source = File.OpenRead(input))
        using (FileStream target = File.Create(output))
        {
            var buffer = new byte[1 << 20];
            long done = 0;
            int read;
            while (!cancel.IsCancellationRequested && (read = source.Read(buffer)) > 0)
            {
                target.Write(buffer, 0, read);
                done += read;
                double fraction = (double)done / source.Length;
                Console.WriteLine("progress " + fraction.ToString("0.###", CultureInfo.InvariantCulture));
            }
        }
        if (cancel.IsCancellationRequested)
        {
            File.Delete(output);
            Console.WriteLine("error canceled");
            return 1;
        }
        Console.WriteLine("done");
        return 0;
    }
}
