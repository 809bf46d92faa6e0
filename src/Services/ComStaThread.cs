/*
 * Runs queued delegates one at a time, in order, on one background STA thread. InvokeAsync wraps
 * each delegate so that its result or exception completes the returned task. Dispose stops new
 * work, while the thread drains what is queued and then exits.
 */
namespace FenbeTia.Services;

using System.Collections.Concurrent;

public sealed class ComStaThread : IDisposable
{
    private readonly Thread _thread;
    private readonly BlockingCollection<Action> _queue = [];

    public ComStaThread(string name)
    {
        _thread = new Thread(Run) { IsBackground = true, Name = name };
        _thread.SetApartmentState(ApartmentState.STA);
        _thread.Start();
    }

    public Task<T> InvokeAsync<T>(Func<T> action)
    {
        var source = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        _queue.Add(() =>
        {
            try
            {
                source.SetResult(action());
            }
            catch (Exception ex)
            {
                source.SetException(ex);
            }
        });
        return source.Task;
    }

    public void Dispose()
    {
        _queue.CompleteAdding();
    }

    private void Run()
    {
        foreach (var action in _queue.GetConsumingEnumerable())
        {
            action();
        }
    }
}
