/*
 * Lists the displays attached to the desktop with their current resolution, through the Win32
 * EnumDisplayDevices and EnumDisplaySettings calls. List walks device indices from 0 until
 * EnumDisplayDevices returns false and skips devices without the attached flag. It numbers the
 * devices it keeps consecutively, so detached devices leave no gaps. The private structs mirror
 * DISPLAY_DEVICEW and DEVMODEW field for field, and each call needs its size field set first.
 */
using System.Runtime.InteropServices;

namespace ScreenBlackbox.Settings.Services;

/// <summary>
/// DeviceName is the id stored in settings (for example \\.\DISPLAY1); Width and Height are real
/// pixels whatever the DPI.
/// </summary>
public sealed record MonitorInfo(string DeviceName, int Number, int Width, int Height, bool IsPrimary);

/// <summary>
/// The displays attached to the desktop, numbered from 1 in the order Windows lists them.
/// </summary>
public static class Monitors
{
    /// <summary>
    /// StateFlags bits for DISPLAY_DEVICE_ATTACHED_TO_DESKTOP and DISPLAY_DEVICE_PRIMARY_DEVICE.
    /// </summary>
    private const int AttachedToDesktop = 0x1;
    private const int PrimaryDevice = 0x4;
    /// <summary>
    /// ENUM_CURRENT_SETTINGS: asks for the mode in use rather than a numbered mode from the list.
    /// </summary>
    private const int CurrentSettings = -1;

    public static IReadOnlyList<MonitorInfo> List()
    {
        var monitors = new List<MonitorInfo>();
        // cb must hold the struct size before the call, or the API rejects the struct.
        var device = new DisplayDevice { cb = Marshal.SizeOf<DisplayDevice>() };
        // A null device name enumerates the display adapters themselves; the loop ends at the
        // first index the API reports as absent.
        for (uint i = 0; EnumDisplayDevices(null, i, ref device, 0); i++)
        {
            // A fresh DevMode with dmSize set is needed for every query.
            var mode = new DevMode { dmSize = (short)Marshal.SizeOf<DevMode>() };
            // The && short-circuit queries settings only for attached devices. A device whose
            // query fails is left out and takes no number.
            if ((device.StateFlags & AttachedToDesktop) != 0 && EnumDisplaySettings(device.DeviceName, CurrentSettings, ref mode))
            {
                // Count + 1 gives 1-based numbers in list order.
                monitors.Add(new MonitorInfo(device.DeviceName, monitors.Count + 1, mode.dmPelsWidth, mode.dmPelsHeight,
                    (device.StateFlags & PrimaryDevice) != 0));
            }
            // Sets cb again so the next call starts with the size precondition met, whatever the
            // previous call left in the struct.
            device.cb = Marshal.SizeOf<DisplayDevice>();
        }
        return monitors;
    }

    /// <summary>
    /// The W entry points, with CharSet.Unicode, marshal the strings as UTF-16 to match the struct
    /// layouts.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "EnumDisplayDevicesW", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplayDevices(string? device, uint index, ref DisplayDevice displayDevice, uint flags);

    [DllImport("user32.dll", EntryPoint = "EnumDisplaySettingsW", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplaySettings(string deviceName, int modeNumber, ref DevMode devMode);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DisplayDevice
    {
        public int cb;
        /// <summary>
        /// SizeConst matches the fixed-length WCHAR arrays of the native struct; wrong sizes would
        /// shift every later field.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceString;
        public int StateFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceKey;
    }

    /// <summary>
    /// DEVMODEW with the display fields of its union.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DevMode
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmDeviceName;
        public short dmSpecVersion;
        public short dmDriverVersion;
        public short dmSize;
        public short dmDriverExtra;
        public int dmFields;
        public int dmPositionX;
        public int dmPositionY;
        public int dmDisplayOrientation;
        public int dmDisplayFixedOutput;
        public short dmColor;
        public short dmDuplex;
        public short dmYResolution;
        public short dmTTOption;
        public short dmCollate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmFormName;
        public short dmLogPixels;
        public int dmBitsPerPel;
        /// <summary>
        /// The only fields List reads; the order of all the fields before them must match the
        /// native layout for these to land correctly.
        /// </summary>
        public int dmPelsWidth;
        public int dmPelsHeight;
        public int dmDisplayFlags;
        public int dmDisplayFrequency;
        public int dmICMMethod;
        public int dmICMIntent;
        public int dmMediaType;
        public int dmDitherType;
        public int dmReserved1;
        public int dmReserved2;
        public int dmPanningWidth;
        public int dmPanningHeight;
    }
}
