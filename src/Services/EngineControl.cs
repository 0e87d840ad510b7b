using System.Diagnostics;
using System.IO;

namespace ScreenBlackbox.Settings.Services;

/// <summary>
/// The capture engine is a separate program that sits beside this one.
/// </summary>
public static class EngineControl
{
    /// <summary>
    /// Named after the first part of the namespace, for example ScreenBlackbox.exe, not after the
    /// settings program.
    /// </summary>
    public static string ExePath =>
        Path.Combine(AppContext.BaseDirectory, typeof(EngineControl).Namespace!.Split('.')[0] + ".exe");

    /// <summary>
    /// Whether a process of the engine's executable is running.
    /// </summary>
    public static bool IsRunning
    {
        get
        {
            Process[] processes = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(ExePath));
            foreach (Process p in processes) p.Dispose();
            return processes.Length > 0;
        }
    }
}
