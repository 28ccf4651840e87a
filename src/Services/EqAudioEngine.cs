/*
 * Plays one media source at a time through an AudioGraph, in which a MediaSourceAudioInputNode,
 * optionally carrying an equalizer effect, feeds a device output node. EnsureGraphAsync keeps the
 * graph and output node while the device id and raw flag are unchanged and rebuilds both
 * otherwise. LoadAsync replaces the input node and source, wires the effect, gain and speed, and
 * can start the graph. Volume, speed and equalizer changes go to the live input node; volume and
 * preamp combine into one gain clamped to 0..1. Failures are logged or swallowed and reported as
 * false or zero instead of thrown.
 */
using Windows.Devices.Enumeration;
using Windows.Media;
using Windows.Media.Audio;
using Windows.Media.Core;
using Windows.Media.Effects;
using Windows.Media.Render;

namespace SoundyNative.Services;

/// <summary>
/// Воспроизведение через Windows.Media.Audio.AudioGraph: эквалайзер,
/// громкость, скорость и выбор устройства вывода.
/// </summary>
public sealed class EqAudioEngine
{
    private AudioGraph? _graph;
    private AudioDeviceOutputNode? _output;
    private MediaSourceAudioInputNode? _input;
    private EqualizerEffectDefinition? _eqDef;
    private MediaSource? _source;

    private double _volumeLinear = 1.0;
    private double _speed = 1.0;
    private bool _started;
    /// <summary>
    /// The device id and raw flag the current graph was built for, compared by EnsureGraphAsync to
    /// decide reuse; empty stands for the default device.
    /// </summary>
    private string _graphDeviceId = "";
    private bool _rawProcessing;

    public event Action? Completed;

    /// <summary>
    /// True only after a successful load, because _input is assigned after the graph exists.
    /// </summary>
    public bool IsReady => _graph is not null && _input is not null;
    public bool IsRawProcessing => _rawProcessing;

    public TimeSpan Position
    {
        // Zero when nothing is loaded or the node throws.
        get { try { return _input?.Position ?? TimeSpan.Zero; } catch { return TimeSpan.Zero; } }
    }

    public TimeSpan Duration
    {
        get { try { return _input?.Duration ?? TimeSpan.Zero; } catch { return TimeSpan.Zero; } }
    }

    /// <summary>
    /// Builds the graph ahead of the first load, using the DirectAudioMode setting as the raw flag,
    /// so a LoadAsync with matching arguments can reuse it.
    /// </summary>
    public async Task<bool> WarmUpAsync(DeviceInformation? outputDevice)
    {
        try { return await EnsureGraphAsync(outputDevice, SettingsService.Settings.DirectAudioMode); }
        catch (Exception ex)
        {
            App.AppLog("EqAudioEngine.WarmUp EXCEPTION: " + ex.Message);
            return false;
        }
    }

    private async Task<bool> EnsureGraphAsync(DeviceInformation? outputDevice, bool rawProcessing)
    {
        string devId = outputDevice?.Id ?? "";
        // Reuses the graph only when the device id and raw flag both match; any change disposes
        // everything, including a loaded input.
        if (_graph is not null && _output is not null && _graphDeviceId == devId && _rawProcessing == rawProcessing)
            return true;

        // Полный пересоздаём граф.
        Dispose();

        // Requests the lowest-latency quantum; Raw asks Windows to skip the device's audio
        // processing.
        var settings = new AudioGraphSettings(AudioRenderCategory.Media)
        {
            QuantumSizeSelectionMode = QuantumSizeSelectionMode.LowestLatency,
            DesiredRenderDeviceAudioProcessing = rawProcessing ? AudioProcessing.Raw : AudioProcessing.Default
        };
        if (outputDevice != null)
            settings.PrimaryRenderDevice = outputDevice;

        var graphResult = await AudioGraph.CreateAsync(settings);
        if (graphResult.Status != AudioGraphCreationStatus.Success || graphResult.Graph is null)
        {
            App.AppLog($"EqAudioEngine: graph create failed {graphResult.Status}");
            return false;
        }
        _graph = graphResult.Graph;

        // Windows can grant a different processing mode than requested; an unhonoured raw request
        // fails here instead of playing with processing.
        if (rawProcessing && _graph.RenderDeviceAudioProcessing != AudioProcessing.Raw)
        {
            App.AppLog($"EqAudioEngine: requested RAW output but Windows selected {_graph.RenderDeviceAudioProcessing}");
            Dispose();
            return false;
        }

        var outputResult = await _graph.CreateDeviceOutputNodeAsync();
        if (outputResult.Status != AudioDeviceNodeCreationStatus.Success || outputResult.DeviceOutputNode is null)
        {
            App.AppLog($"EqAudioEngine: device output failed {outputResult.Status}");
            Dispose();
            return false;
        }
        _output = outputResult.DeviceOutputNode;
        _graphDeviceId = devId;
        _rawProcessing = rawProcessing;
        return true;
    }

    /// <summary>
    /// Takes ownership of source, which is disposed if the graph cannot be prepared and is
    /// otherwise kept until the next load or Dispose.
    /// </summary>
    public async Task<bool> LoadAsync(
        MediaSource source,
        double volumeLinear,
        double speed,
        DeviceInformation? outputDevice = null,
        bool autoStart = true,
        bool rawProcessing = false)
    {
        try
        {
            _volumeLinear = volumeLinear;
            // Raw mode and non-positive values force speed 1; for example, -0.5 becomes 1.
            _speed = rawProcessing || speed <= 0d ? 1d : speed;

            // Старый входной узел и источник освобождаем до загрузки нового.
            if (_input is not null)
            {
                try { _input.Stop(); } catch { }
                // The old input is disconnected from the output before it is disposed, so the
                // graph keeps no connection to a disposed node.
                if (_output is not null) { try { _input.RemoveOutgoingConnection(_output); } catch { } }
                try { _input.Dispose(); }
                catch { }
                _input = null;
            }
            if (_source is not null)
            {
                try { _source.Dispose(); }
                catch { }
                _source = null;
            }

            // On failure the new source is disposed here, because it was not yet stored in
            // _source.
            if (!await EnsureGraphAsync(outputDevice, rawProcessing) || _graph is null)
            {
                try { source.Dispose(); }
                catch { }
                return false;
            }

            _source = source;

            var nodeResult = await _graph.CreateMediaSourceAudioInputNodeAsync(_source);
            if (nodeResult.Status != MediaSourceAudioInputNodeCreationStatus.Success ||
                nodeResult.Node is null)
            {
                App.AppLog($"EqAudioEngine: input node failed {nodeResult.Status}");
                // A failed input node tears down the whole graph, so the next load rebuilds it.
                Dispose();
                return false;
            }
            _input = nodeResult.Node;

            // В RAW-режиме эквалайзер не создаётся и не подключается;
            // в обычном режиме применяется EqualizerEffectDefinition.
            if (!rawProcessing)
            {
                _eqDef = new EqualizerEffectDefinition(_graph);
                // _eqDef must be assigned before ApplyEqualizer, which reads it; the bands are set
                // before the effect is added to the node.
                ApplyEqualizer();
                _input.EffectDefinitions.Add(_eqDef);
            }

            _input.PlaybackSpeedFactor = _speed;
            _input.OutgoingGain = EffectiveGain();
            // _output is non-null here because EnsureGraphAsync returns true only after creating
            // it.
            _input.AddOutgoingConnection(_output!);

            _input.MediaSourceCompleted += (s, e) => Completed?.Invoke();

            // With autoStart false the graph stays stopped until Play is called.
            if (autoStart)
            {
                _graph.Start();
                _started = true;
            }
            return true;
        }
        catch (Exception ex)
        {
            App.AppLog($"EqAudioEngine.LoadAsync EXCEPTION: {ex}");
            Dispose();
            return false;
        }
    }

    public void Play()
    {
        try
        {
            _graph?.Start();
            _started = true;
        }
        catch { }
    }

    public void Pause()
    {
        try
        {
            _graph?.Stop();
            _started = false;
        }
        catch { }
    }

    public void Seek(TimeSpan target)
    {
        try
        {
            if (_input is null) return;
            // Negative targets clamp to zero; other values are passed to the node unchanged.
            if (target < TimeSpan.Zero) target = TimeSpan.Zero;
            _input.Seek(target);
        }
        catch { }
    }

    public void SetVolume(double linear)
    {
        // Clamped here, and clamped again in EffectiveGain after the preamp is applied.
        _volumeLinear = Math.Clamp(linear, 0.0, 1.0);
        try
        {
            if (_input is not null) _input.OutgoingGain = EffectiveGain();
        }
        catch { }
    }

    public void SetSpeed(double speed)
    {
        // В RAW-режиме скорость всегда 1.0.
        _speed = _rawProcessing || speed <= 0d ? 1.0 : speed;
        try
        {
            if (_input is not null) _input.PlaybackSpeedFactor = _speed;
        }
        catch { }
    }

    /// <summary>
    /// Перезаписывает параметры полос из <see cref="EqualizerService"/> поверх
    /// текущего графа — применимо в реальном времени.
    /// </summary>
    public void ApplyEqualizer()
    {
        try
        {
            if (_eqDef is null) return;
            int n = _eqDef.Bands.Count;
            if (n <= 0) return;

            // When disabled, every band is set to linear gain 1.0 (0 dB) and the outgoing gain is
            // recomputed without preamp.
            if (!EqualizerService.Enabled)
            {
                for (int i = 0; i < n; i++) _eqDef.Bands[i].Gain = 1.0;
                try
                {
                    if (_input is not null) _input.OutgoingGain = EffectiveGain();
                }
                catch { }
                return;
            }

            var gains = EqualizerService.Gains;
            var freqs = EqualizerService.BandFrequencies;

            // При 10 и более полосах первые 10 привязываются к частотам
            // EqualizerService (ширина 1.0), остальные остаются нейтральными.
            if (n >= 10)
            {
                for (int i = 0; i < n; i++)
                {
                    var band = _eqDef.Bands[i];
                    if (i < 10)
                    {
                        // EqualizerService gains are in dB and are converted to linear ratios for
                        // the effect.
                        band.FrequencyCenter = freqs[i];
                        band.Gain = DbToLinear(gains[i]);
                        band.Bandwidth = 1.0;
                    }
                    else
                    {
                        band.Gain = 1.0;
                    }
                }
            }
            else
            {
                // Меньше 10 полос: логарифмическая интерполяция 10 частот.
                for (int i = 0; i < n; i++)
                {
                    // Band i sits at t in 0..1 along the ten-band scale. Its dB gain is
                    // interpolated between neighbouring entries, and its centre is 31 Hz × 2^(9t),
                    // from 31 to 15,872 Hz. Example n=4, i=1: t=1/3, idxFloat=3, blend 0,
                    // gain=gains[3], 248 Hz. One band uses t=0.5, averaging gains[4] and gains[5]
                    // at about 701 Hz.
                    double t = n == 1 ? 0.5 : (double)i / (n - 1);
                    double idxFloat = t * 9.0;
                    int lo = (int)Math.Floor(idxFloat);
                    // Capping hi at 9 keeps the last band (t=1, lo=9) inside the array; blend is 0
                    // there.
                    int hi = Math.Min(lo + 1, 9);
                    double blend = idxFloat - lo;
                    double gainDb = gains[lo] * (1.0 - blend) + gains[hi] * blend;

                    double freq = 31.0 * Math.Pow(2.0, t * 9.0);

                    var band = _eqDef.Bands[i];
                    band.FrequencyCenter = freq;
                    band.Gain = DbToLinear(gainDb);
                    band.Bandwidth = 1.4;
                }
            }

            try
            {
                if (_input is not null) _input.OutgoingGain = EffectiveGain();
            }
            catch { }
        }
        catch (Exception ex)
        {
            App.AppLog($"EqAudioEngine.ApplyEqualizer EXCEPTION: {ex}");
        }
    }

    /// <summary>
    /// Converts dB to an amplitude ratio: 0 dB gives 1.0, +6 dB about 2.0, and -20 dB gives 0.1.
    /// </summary>
    private static double DbToLinear(double db) => Math.Pow(10.0, db / 20.0);

    /// <summary>
    /// Example: volume 0.8 with a -6 dB preamp gives 0.8 × 0.501 ≈ 0.40. A positive preamp can push
    /// the product past 1, which is clamped to 1.
    /// </summary>
    private double EffectiveGain()
    {
        // preamp учитывается линейным множителем: gain = 10 ** (preamp / 20).
        double preampLin = DbToLinear(EqualizerService.Enabled ? EqualizerService.Preamp : 0.0);
        return Math.Clamp(_volumeLinear * preampLin, 0.0, 1.0);
    }

    /// <summary>
    /// Releases the nodes before the graph and the source last. It resets the device id and raw
    /// flag so the next EnsureGraphAsync rebuilds. Each step tolerates null fields, so it can run
    /// repeatedly.
    /// </summary>
    public void Dispose()
    {
        try { if (_started) _graph?.Stop(); } catch { }
        _started = false;

        try { _input?.Dispose(); } catch { }
        try { _output?.Dispose(); } catch { }
        try { _graph?.Dispose(); } catch { }

        _input = null;
        _output = null;
        _graph = null;
        _eqDef = null;

        try { _source?.Dispose(); } catch { }
        _source = null;
        _graphDeviceId = "";
        this._rawProcessing = false;
    }
}
