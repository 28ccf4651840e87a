/*
 * Plays a short synthesized click on keystrokes in text inputs. The click is built once as an
 * in-memory WAV by the static constructor and handed to the Win32 PlaySound API. PlayTypingClick
 * gates it by IsEnabled and by a 28 ms throttle. Attach hooks a single TextBox, while AttachGlobal
 * hooks a root element and clicks only when a TextBox or PasswordBox has focus.
 */
using System.Runtime.InteropServices;

namespace SoundyNative.Services;

public static partial class AudioFeedbackService
{
    /// <summary>
    /// PlaySound flags: play asynchronously, treat the argument as an in-memory image, stay silent
    /// if it cannot be played, and don't interrupt a sound already playing, in which case the new
    /// one is skipped.
    /// </summary>
    private const uint SND_ASYNC = 0x0001;
    private const uint SND_NODEFAULT = 0x0002;
    private const uint SND_MEMORY = 0x0004;
    private const uint SND_NOSTOP = 0x0010;

    [LibraryImport("winmm.dll", EntryPoint = "PlaySoundW", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool PlaySound(byte[]? pszSound, nint hmod, uint fdwSound);

    private static readonly byte[] _clickWavBytes;
    private static bool _isEnabled = true;
    /// <summary>
    /// Shared by every caller of PlayTypingClick for throttling.
    /// </summary>
    private static DateTime _lastClickTime = DateTime.MinValue;

    static AudioFeedbackService()
    {
        _clickWavBytes = GenerateIosClickWav();
    }

    public static bool IsEnabled
    {
        get => _isEnabled;
        set => _isEnabled = value;
    }

    public static void PlayTypingClick()
    {
        if (!_isEnabled || _clickWavBytes == null || _clickWavBytes.Length == 0) return;

        var now = DateTime.UtcNow;
        // Clicks less than 28 ms apart are dropped. This also collapses a keystroke seen by both
        // the TextBox handler and the global handler into one sound.
        if ((now - _lastClickTime).TotalMilliseconds < 28) return;
        _lastClickTime = now;

        try
        {
            PlaySound(_clickWavBytes!, nint.Zero, SND_ASYNC | SND_MEMORY | SND_NODEFAULT | SND_NOSTOP);
        }
        catch { /* ignore sound playback errors */ }
    }

    public static void Attach(Microsoft.UI.Xaml.Controls.TextBox textBox)
    {
        if (textBox == null) return;
        // Removing the handler first keeps repeated Attach calls on the same box from stacking
        // handlers.
        textBox.KeyDown -= TextBox_KeyDown;
        textBox.KeyDown += TextBox_KeyDown;
    }

    public static void AttachGlobal(Microsoft.UI.Xaml.UIElement rootElement)
    {
        if (rootElement == null) return;
        // handledEventsToo lets keys still click after a control has marked the event handled.
        rootElement.AddHandler(Microsoft.UI.Xaml.UIElement.PreviewKeyDownEvent, new Microsoft.UI.Xaml.Input.KeyEventHandler((s, e) =>
        {
            try
            {
                var key = e.Key;
                // Navigation, modifier, Caps Lock, Windows and Tab keys make no click.
                if (key == Windows.System.VirtualKey.Enter ||
                    key == Windows.System.VirtualKey.Escape ||
                    key == Windows.System.VirtualKey.Up ||
                    key == Windows.System.VirtualKey.Down ||
                    key == Windows.System.VirtualKey.Left ||
                    key == Windows.System.VirtualKey.Right ||
                    key == Windows.System.VirtualKey.Control ||
                    key == Windows.System.VirtualKey.Shift ||
                    key == Windows.System.VirtualKey.Menu ||
                    key == Windows.System.VirtualKey.CapitalLock ||
                    key == Windows.System.VirtualKey.LeftWindows ||
                    key == Windows.System.VirtualKey.RightWindows ||
                    key == Windows.System.VirtualKey.Tab)
                {
                    return;
                }

                if (rootElement.XamlRoot != null)
                {
                    var focusedElement = Microsoft.UI.Xaml.Input.FocusManager.GetFocusedElement(rootElement.XamlRoot);
                    if (focusedElement != null && (focusedElement is Microsoft.UI.Xaml.Controls.TextBox || focusedElement is Microsoft.UI.Xaml.Controls.PasswordBox))
                    {
                        PlayTypingClick();
                    }
                }
            }
            catch { }
        }), handledEventsToo: true);
    }

    private static void TextBox_KeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        var key = e.Key;
        // Same key filter as the global handler, minus Menu, Caps Lock and the Windows keys.
        if (key == Windows.System.VirtualKey.Enter ||
            key == Windows.System.VirtualKey.Escape ||
            key == Windows.System.VirtualKey.Up ||
            key == Windows.System.VirtualKey.Down ||
            key == Windows.System.VirtualKey.Left ||
            key == Windows.System.VirtualKey.Right ||
            key == Windows.System.VirtualKey.Control ||
            key == Windows.System.VirtualKey.Shift ||
            key == Windows.System.VirtualKey.Tab)
        {
            return;
        }
        PlayTypingClick();
    }

    private static byte[] GenerateIosClickWav()
    {
        int sampleRate = 44100;
        double durationMs = 6.5;
        // 44100 × 0.0065 = 286.65, truncated to 286 samples.
        int numSamples = (int)(sampleRate * (durationMs / 1000.0));
        var samples = new short[numSamples];

        for (int i = 0; i < numSamples; i++)
        {
            double t = (double)i / sampleRate;
            // The decay factor e^(-1200t) is about 0.3 after 1 ms and about 0.0004 at the last
            // sample, so the click fades almost to silence.
            double envelope = Math.Exp(-t * 1200);

            double strikeFreq = 2150.0;
            double resonantFreq = 880.0;

            double wave1 = Math.Sin(2.0 * Math.PI * strikeFreq * t);
            double wave2 = Math.Sin(2.0 * Math.PI * resonantFreq * t) * 0.35;

            // The two summed sines peak at no more than 1.35. Scaling by 0.42 keeps that below
            // full scale before the conversion to 16-bit.
            double value = (wave1 + wave2) * envelope * 0.42;
            samples[i] = (short)Math.Clamp(value * 32767.0, short.MinValue, short.MaxValue);
        }

        using var memStream = new MemoryStream();
using var writer = new BinaryWriter(memStream);

        // Canonical 44-byte WAV header: the RIFF size is 36 plus the data bytes, then a 16-byte
        // fmt chunk with format 1 (PCM), 1 channel, byte rate and block align for 2-byte mono
        // samples, and 16 bits per sample. BinaryWriter writes all of it little-endian, as WAV
        // requires.
        writer.Write("RIFF".ToCharArray());
        writer.Write(36 + numSamples * 2);
        writer.Write("WAVE".ToCharArray());
        writer.Write("fmt ".ToCharArray());
        writer.Write(16);
        writer.Write((short)1);
        writer.Write((short)1);
        writer.Write(sampleRate);
        writer.Write(sampleRate * 2);
        writer.Write((short)2);
        writer.Write((short)16);
        writer.Write("data".ToCharArray());
        writer.Write(numSamples * 2);

        foreach (var sample in samples)
        {
            writer.Write(sample);
        }

        return memStream.ToArray();
    }
}
