/*
 * Overlaps reading with use: the constructor starts the first read, and each ReadNextAsync awaits
 * the pending task and starts the next one before returning.
 */
using System;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Provider.Contracts.Reader;

public class ParallelReader<T>
{
    private readonly Func<Task<T?>> _externalReader;
    private readonly Func<bool> _isFinished;
    private Task<T?> _task;

    public ParallelReader(Func<Task<T?>> _reader, Func<bool> isFinished)
    {
        _externalReader = _reader;
        _isFinished = isFinished;
        _task = _externalReader.Invoke();
    }

    public bool Finished { get; private set; }

    public async Task<T?> ReadNextAsync()
    {
        var result = await _task;
        // Checked only after the await, so the callback sees the state left by the read that just
        // finished.
        Finished = _isFinished.Invoke();
        if (!Finished)
            _task = _externalReader.Invoke();

        return result;
    }
}
