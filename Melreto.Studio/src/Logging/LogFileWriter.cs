/*
 * Opens the file on the first line rather than in the constructor, and serialises writes and Close
 * with one lock so lines from different threads do not interleave.
 */
namespace Melreto.Studio.Logging;

/// <summary>
/// Appends lines to one log file; safe to call from any thread. Lines written after Close are
/// dropped.
/// </summary>
public sealed class LogFileWriter
{
    private readonly Lock gate = new();
    private StreamWriter? writer;
    private bool closed;

    public LogFileWriter(string filePath)
    {
        FilePath = filePath;
    }

    public string FilePath { get; }

    public void WriteLine(string line)
    {
        lock (gate)
        {
            if (closed)
            {
                return;
            }

            try
            {
                if (writer is null)
                {
                    // The folder is created just before opening; FileShare.ReadWrite lets other
                    // processes open the file while it is being written, and AutoFlush sends each
                    // line to the file at once.
                    Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                    writer = new StreamWriter(new FileStream(FilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
                }

                writer.WriteLine(line);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }

    public void Close()
    {
        lock (gate)
        {
            closed = true;
            writer?.Dispose();
            writer = null;
        }
    }
}
