/*
 * Wraps Windows device enumeration for audio output: listing render devices, resolving a saved
 * device id and reading the system default. Each method returns an empty list or null instead of
 * throwing.
 */
using Windows.Devices.Enumeration;
using Windows.Media.Devices;

namespace SoundyNative.Services;

public static class AudioDeviceService
{
    public static async Task<List<DeviceInformation>> GetOutputDevicesAsync()
    {
        try
        {
            var all = await DeviceInformation.FindAllAsync(MediaDevice.GetAudioRenderSelector());
            // Disabled and unnamed devices are dropped. So is any device whose name contains one
            // of the input-like substrings below, matched case-insensitively. "mic " needs a
            // trailing space, so longer words that merely begin with mic are not caught.
            var filtered = all.Where(d => 
            {
                if (!d.IsEnabled || string.IsNullOrWhiteSpace(d.Name)) return false;
                var n = d.Name;
                bool isInput = n.Contains("микрофон", StringComparison.OrdinalIgnoreCase) || 
                               n.Contains("microphone", StringComparison.OrdinalIgnoreCase) || 
                               n.Contains("mic ", StringComparison.OrdinalIgnoreCase) || 
                               n.Contains("headset microphone", StringComparison.OrdinalIgnoreCase) || 
                               n.Contains("стерео микшер", StringComparison.OrdinalIgnoreCase) || 
                               n.Contains("stereo mix", StringComparison.OrdinalIgnoreCase) || 
                               n.Contains("line in", StringComparison.OrdinalIgnoreCase) || 
                               n.Contains("вход", StringComparison.OrdinalIgnoreCase);
                return !isInput;
            }).ToList();
            return filtered;
        }
        catch
        {
            return new List<DeviceInformation>();
        }
    }

    public static async Task<DeviceInformation?> FindByIdAsync(string? id)
    {
        // A blank id, or an id that no longer resolves to a device, gives null.
        if (string.IsNullOrWhiteSpace(id)) return null;
        try { return await DeviceInformation.CreateFromIdAsync(id); }
        catch { return null; }
    }

    public static async Task<DeviceInformation?> GetSystemDefaultOutputAsync()
    {
        try
        {
            // Asks for the Default role rather than the Communications role.
            var id = MediaDevice.GetDefaultAudioRenderId(Windows.Media.Devices.AudioDeviceRole.Default);
            if (string.IsNullOrWhiteSpace(id)) return null;
            return await DeviceInformation.CreateFromIdAsync(id);
        }
        catch { return null; }
    }
}
