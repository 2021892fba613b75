using System.Diagnostics;

namespace Norrebex.Core.Services;

/// <summary>Converts legacy image-bearing snapshots on a named background thread after startup
/// has had a chance to paint. The work needs no git index, work tree or lock, so unlike the
/// startup action it can run even while History is Off for native-store design.</summary>
public sealed class NoteHistoryConversionRunner
{
    private readonly NoteHistoryService _history;
    private readonly Action<string, object?> _log;
    private readonly CancellationTokenSource _stop = new();
    private Thread? _thread;

    public NoteHistoryConversionRunner(NoteHistoryService history, Action<string, object?> log)
    {
        _history = history;
        _log = log;
    }

    public void Start(TimeSpan delay)
    {
        // Once conversion is marked done no thread is created, and StopAndWait then returns true
        // at once.
        if (_history.IsLegacyConversionDone)
            return;
        // A background thread does not keep the process alive, so a conversion cut off at exit is
        // left for a later start.
        _thread = new Thread(() => Run(delay))
                  {
                      IsBackground = true,
                      Priority = ThreadPriority.BelowNormal,
                      Name = "Note history image conversion"
                  };
        _thread.Start();
    }

    public bool StopAndWait(TimeSpan timeout)
    {
        // Cancels the delay wait as well as the conversion, since both watch the same token.
        _stop.Cancel();
        // Join reports false on timeout; a thread never started counts as stopped.
        return _thread?.Join(timeout) ?? true;
    }

    private void Run(TimeSpan delay)
    {
        try
        {
            // WaitOne returns true when stop is signalled during the delay, so a shutdown before
            // the delay ends skips the work entirely.
            if (_stop.Token.WaitHandle.WaitOne(delay))
                return;
            var stopwatch = Stopwatch.StartNew();
            var result = _history.ConvertLegacySnapshots(_stop.Token);
            _log("Note history: images moved to the image store", $"{result} in {stopwatch.ElapsedMilliseconds} ms");
        }
        catch (Exception ex)
        {
            _log("Note history: image conversion failed", ex);
        }
    }
}
