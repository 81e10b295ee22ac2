/*
 * Times one translation request. Begin creates a trace and makes it the ambient Current for the
 * async flow. Measure returns a disposable that adds its elapsed time to a named stage, and
 * AddInfo attaches key/value pairs. Disposing the trace restores the previous ambient trace and
 * logs one JSON line with the total, per-stage sums and counts, and the info. Stages and info that
 * arrive after disposal are ignored.
 */
namespace ZenraTix.Models.Trans;

using System.Diagnostics;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;

internal sealed class TranslationPerformanceTrace : IDisposable
{
    /// <summary>
    /// AsyncLocal flows into awaited continuations, so code further down the call chain reaches the
    /// trace through Current without it being passed along.
    /// </summary>
    private static readonly AsyncLocal<TranslationPerformanceTrace?> Ambient = new();

    /// <summary>
    /// Saved so that nested traces unwind like a stack.
    /// </summary>
    private readonly TranslationPerformanceTrace? _previous;
    private readonly Stopwatch _total = Stopwatch.StartNew();
    private readonly object _gate = new();
    private readonly Dictionary<string, StageTiming> _stages = [];
    private readonly Dictionary<string, string> _info = [];
    private readonly string _chatId;
    private readonly int _messageType;
    private readonly int _sourceLength;
    private bool _disposed;

    private TranslationPerformanceTrace(string chatId, int messageType, int sourceLength)
    {
        _previous = Ambient.Value;
        _chatId = chatId;
        _messageType = messageType;
        _sourceLength = sourceLength;
        // 32 hex digits without dashes.
        RequestId = Guid.NewGuid().ToString("N");
        Ambient.Value = this;
    }

    public static TranslationPerformanceTrace? Current => Ambient.Value;
    public string RequestId { get; }

    public static TranslationPerformanceTrace Begin(string chatId, int messageType, int sourceLength) =>
        new(chatId, messageType, sourceLength);

    public IDisposable Measure(string stage) => new StageMeasurement(this, stage);

    public void AddInfo(string key, string value)
    {
        lock (_gate)
        {
            if (!_disposed)
            {
                _info[key] = value;
            }
        }
    }

    private void AddDuration(string stage, long elapsedMs)
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }
            // Repeated stages add up: two "api" measurements of 40 and 60 ms give elapsedMs 100
            // and count 2.
            if (!_stages.TryGetValue(stage, out var timing))
            {
                timing = new StageTiming();
                _stages.Add(stage, timing);
            }

            timing.elapsedMs += elapsedMs;
            timing.count++;
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }
            // Set under the lock, so a concurrent AddInfo or AddDuration either lands before the
            // log is written or is dropped; a second Dispose returns early.
            _disposed = true;
        }

        _total.Stop();
        // Restored only if this trace is still current in this flow; an AsyncLocal set here
        // affects only the current execution context.
        if (ReferenceEquals(Ambient.Value, this))
        {
            Ambient.Value = _previous;
        }

        try
        {
            // Written at warn level. The dictionaries are serialized after _disposed is set, so no
            // writes reach them during serialization.
            QiLog.warn("[Translate/timing] " + JsonSerializer.Serialize(new
            {
                requestId = RequestId,
                chatId = _chatId,
                messageType = _messageType,
                sourceLength = _sourceLength,
                totalMs = _total.ElapsedMilliseconds,
                stages = _stages,
                info = _info,
            }));
        }
        catch
        {
            // Diagnostics must never affect the primary request.
        }
    }

    /// <summary>
    /// Lower-case property names appear as-is in the logged JSON.
    /// </summary>
    private sealed class StageTiming
    {
        public long elapsedMs { get; set; }
        public int count { get; set; }
    }

    /// <summary>
    /// Reports to its owner once; disposing it again does nothing, and a report after the owner is
    /// disposed is dropped.
    /// </summary>
    private sealed class StageMeasurement(TranslationPerformanceTrace owner, string stage) : IDisposable
    {
        private readonly Stopwatch _watch = Stopwatch.StartNew();
        private bool _disposed;

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            owner.AddDuration(stage, _watch.ElapsedMilliseconds);
        }
    }
}
