using NAudio.CoreAudioApi;

namespace ScreenBlackbox.Settings.Services;

/// <summary>
/// Id is the endpoint id that the engine opens; Name is its friendly name.
/// </summary>
public sealed record AudioDevice(string Id, string Name);

/// <summary>
/// The active audio endpoints, through WASAPI.
/// </summary>
public static class AudioDevices
{
    /// <summary>Render endpoints: what desktop audio is recorded from.</summary>
    public static IReadOnlyList<AudioDevice> Outputs() => List(DataFlow.Render);

    /// <summary>Capture endpoints: microphones.</summary>
    public static IReadOnlyList<AudioDevice> Inputs() => List(DataFlow.Capture);

    private static IReadOnlyList<AudioDevice> List(DataFlow flow)
    {
        using var enumerator = new MMDeviceEnumerator();
        var devices = new List<AudioDevice>();
        foreach (MMDevice device in enumerator.EnumerateAudioEndPoints(flow, DeviceState.Active))
        {
            using (device) devices.Add(new AudioDevice(device.ID, device.FriendlyName));
        }
        return devices;
    }
}
