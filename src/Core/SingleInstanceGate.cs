namespace CarrierSIM.Core;

/// <summary>A named mutex taken at construction; only the first holder of the name acquires it.</summary>
public sealed class SingleInstanceGate : IDisposable
{
    readonly Mutex mutex;
    public bool Acquired { get; }

    public SingleInstanceGate(string name)
    {
        mutex = new Mutex(true, name, out var created);
        Acquired = created;
    }

    public void Dispose()
    {
        if (Acquired) mutex.ReleaseMutex();
        mutex.Dispose();
    }
}
