namespace SoundyNative.Services;

/// <summary>Одна строка канала Main ↔ AudioOutput: "load", "state", "opened", "completed", "error".</summary>
public sealed class CommandEnvelope
{
    public string Kind { get; set; } = "";
    public CommandState? State { get; set; }
    public CommandLoadPayload? Load { get; set; }
    public string? Error { get; set; }
}

/// <summary>Состояние плеера, которое Main передаёт вместе с командой; отдельные поля пока не передаются.</summary>
public sealed class CommandState
{
}

public sealed class CommandLoadPayload
{
    public string Uri { get; set; } = "";
    public bool AutoStart { get; set; }
    public bool RawProcessing { get; set; }
}
