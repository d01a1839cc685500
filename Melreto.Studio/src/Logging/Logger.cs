using System.Runtime.CompilerServices;

namespace Melreto.Studio.Logging;

/// <summary>
/// Process-wide logging. Loggers may be created before the factory is set (for example in static
/// fields); each writes through whatever factory is current when it logs, and drops lines while
/// there is none.
/// </summary>
public sealed class Logger
{
    private ApplicationLoggerFactory? factory;

    private Logger()
    {
    }

    public static Logger Instance { get; } = new();

    public ApplicationLoggerFactory? Factory
    {
        get => factory;
        set => factory = value;
    }

    /// <summary>
    /// With trackFile the tag is the source file's name without extension
    /// ("/x/WorkspaceViewModel.cs" gives "WorkspaceViewModel"); without it the source is the tag.
    /// </summary>
    public static ILogger Create([CallerFilePath] string source = "", bool trackFile = true)
    {
        string tag = trackFile ? Path.GetFileNameWithoutExtension(source.Replace('\\', '/')) : source.Trim();
        return new DeferredLogger(string.IsNullOrWhiteSpace(tag) ? "Studio" : tag);
    }

    public void Close() => factory?.Close();

    private sealed class DeferredLogger(string tag) : ILogger
    {
        private ApplicationLoggerFactory? createdBy;
        private ILogger? inner;

        public void Info(string message) => Current?.Info(message);

        public void Warning(string message) => Current?.Warning(message);

        public void Exception(Exception exception) => Current?.Exception(exception);

        public void Event(string eventName, params (string Name, object? Value)[] parameters) => Current?.Event(eventName, parameters);

        private ILogger? Current
        {
            get
            {
                var current = Instance.factory;
                if (current is null)
                {
                    return null;
                }

                if (!ReferenceEquals(current, createdBy))
                {
                    inner = current.Create(tag);
                    createdBy = current;
                }

                return inner;
            }
        }
    }
}
