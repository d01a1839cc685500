using System.Text.Json;

namespace Melreto.Studio.Security;

/// <summary>
/// Keeps one record as JSON under one key of the encrypted storage; it is read once at construction
/// and Changed is raised after each Save and Clear.
/// </summary>
public abstract class EncryptedRecordStore<T> where T : class
{
    private readonly IEncryptedStorage storage;
    private readonly string key;
    private readonly Lock gate = new();
    private T? current;

    protected EncryptedRecordStore(IEncryptedStorage storage, string key)
    {
        this.storage = storage ?? throw new ArgumentNullException(nameof(storage));
        this.key = key;
        current = Read();
    }

    public event EventHandler? Changed;

    public T? Current
    {
        get
        {
            lock (gate)
            {
                return current;
            }
        }
    }

    public void Save(T record)
    {
        ArgumentNullException.ThrowIfNull(record);
        lock (gate)
        {
            storage.Set(key, JsonSerializer.Serialize(record));
            current = record;
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Clear()
    {
        lock (gate)
        {
            storage.Remove(key);
            current = null;
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// A value that is not this record's JSON reads as no record.
    /// </summary>
    private T? Read()
    {
        var json = storage.Get(key);
        try
        {
            return string.IsNullOrWhiteSpace(json) ? null : JsonSerializer.Deserialize<T>(json);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
