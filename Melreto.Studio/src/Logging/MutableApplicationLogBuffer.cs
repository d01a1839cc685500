/*
 * Keeps a bounded queue of recent lines behind one lock: Add drops the oldest lines once the count
 * passes the capacity, and Logs returns a copy that callers can read while others keep adding.
 */
namespace Melreto.Studio.Logging;

public interface IMutableApplicationLogBuffer
{
    void Add(string line);
}

/// <summary>
/// The most recent log lines of this process, oldest first, up to <see cref="Capacity"/>.
/// </summary>
public sealed class MutableApplicationLogBuffer : IMutableApplicationLogBuffer
{
    private readonly Lock gate = new();
    private readonly Queue<string> lines = new();

    public static MutableApplicationLogBuffer Instance { get; } = new(2000);

    public MutableApplicationLogBuffer(int capacity)
    {
        Capacity = capacity;
    }

    public int Capacity { get; }

    public IReadOnlyList<string> Logs
    {
        get
        {
            lock (gate)
            {
                return lines.ToArray();
            }
        }
    }

    public void Add(string line)
    {
        lock (gate)
        {
            lines.Enqueue(line);
            // With a capacity of 2000, adding the 2001st line removes the first; a capacity of
            // zero keeps no lines.
            while (lines.Count > Capacity)
            {
                lines.Dequeue();
            }
        }
    }
}
