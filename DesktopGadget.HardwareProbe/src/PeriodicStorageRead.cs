/*
 * Caches the result of a slow collect call and refreshes it on a background task at most once
 * every 30 seconds of Stopwatch time, so callers never wait. A failed refresh replaces the cached
 * value with the value unavailable returns for that exception.
 */
using System.Diagnostics;

internal sealed class PeriodicStorageRead<T>
{
    readonly Func<T> collect;
    readonly Func<Exception, T> unavailable;
    Task<T>? pending;
    T last;
    long nextRead;

    public PeriodicStorageRead(Func<T> collect, T initial, Func<Exception, T> unavailable)
    {
        this.collect = collect;
        this.unavailable = unavailable;
        last = initial;
    }

    internal T ReadLatest(long now)
    {
        if (pending is { IsCompleted: true })
        {
            try { last = pending.GetAwaiter().GetResult(); }
            catch (Exception error) { last = unavailable(error); }
            pending = null;
        }
        // Here now is a Stopwatch timestamp, and nextRead starts at 0, so the first call starts a
        // read and still returns initial.
        if (pending is null && now >= nextRead)
        {
            nextRead = now + Stopwatch.Frequency * 30;
            pending = Task.Run(collect);
        }
        return last;
    }
}
