using System;
using System.IO;
using System.Threading;

namespace SoundyNative.Services;

/// <summary>
/// Сводит частые сохранения в одну запись: после <see cref="Schedule"/> файл пишется,
/// когда пройдёт задержка без новых вызовов. Содержимое берётся у производителя в момент
/// записи; null — писать нечего. <see cref="Flush"/> пишет отложенное сразу (при выходе).
/// </summary>
public sealed class DebouncedWriter
{
    private readonly TimeSpan _delay;
    private readonly Func<(string path, string content)?> _produce;
    private readonly object _lock = new();
    private readonly Timer _timer;
    private bool _pending;

    public DebouncedWriter(TimeSpan delay, Func<(string path, string content)?> produce)
    {
        _delay = delay;
        _produce = produce;
        _timer = new Timer(_ => Flush(), null, Timeout.Infinite, Timeout.Infinite);
    }

    public void Schedule()
    {
        lock (_lock)
        {
            _pending = true;
            _timer.Change(_delay, Timeout.InfiniteTimeSpan);
        }
    }

    public void Flush()
    {
        lock (_lock)
        {
            _timer.Change(Timeout.Infinite, Timeout.Infinite);
            if (!_pending) return;
            _pending = false;
            try
            {
                if (_produce() is not (string path, string content)) return;
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllText(path, content);
            }
            catch (Exception ex)
            {
                App.AppLog("DebouncedWriter: " + ex.Message);
            }
        }
    }
}
