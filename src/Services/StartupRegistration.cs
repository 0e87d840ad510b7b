using System.IO;
using Microsoft.Win32;

namespace ScreenBlackbox.Settings.Services;

/// <summary>
/// Starts the engine with Windows through the current user's Run key.
/// </summary>
public static class StartupRegistration
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    private static string ValueName => Path.GetFileNameWithoutExtension(EngineControl.ExePath);

    private static string Command => $"\"{EngineControl.ExePath}\"";

    /// <summary>
    /// True only when the value starts the engine at its current path; a moved exe leaves a stale
    /// entry, which counts as off.
    /// </summary>
    public static bool IsEnabled()
    {
        using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RunKey);
        return string.Equals(key?.GetValue(ValueName) as string, Command, StringComparison.OrdinalIgnoreCase);
    }

    public static void Set(bool enabled)
    {
        using RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey);
        if (enabled) key.SetValue(ValueName, Command);
        else key.DeleteValue(ValueName, throwOnMissingValue: false);
    }
}
