/*
 * Carries one agent's line-delimited JSON exchange over a TCP stream. A one-slot semaphore
 * serializes writes so that lines from concurrent senders never interleave. RequestAsync tags a
 * payload with a fresh requestId and parks a completion source in a shared map. That request
 * finishes when an incoming envelope with that id is passed to TryCompleteRequest, or when Dispose
 * fails every parked waiter.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using Melreto.Tools;

namespace Melreto.Host;

/// <summary>
/// One agent's TCP link: one <see cref="ToolProtocolEnvelope"/> per line of UTF-8 JSON. A request
/// of either side carries payload.requestId and its answer repeats it.
/// </summary>
internal sealed class AgentConnection : IDisposable
{
    private readonly TcpClient client;
    private readonly StreamReader reader;
    private readonly StreamWriter writer;
    private readonly SemaphoreSlim writeLock = new(1, 1);
    private readonly ConcurrentDictionary<string, TaskCompletionSource<ToolProtocolEnvelope>> pending = new(StringComparer.Ordinal);
    /// <summary>
    /// 0 while open and 1 after Dispose; it is flipped atomically so the disposal work runs once.
    /// </summary>
    private int closed;

    public AgentConnection(TcpClient client)
    {
        this.client = client;
        // Disables batching so each short line goes out at once.
        client.NoDelay = true;
        var stream = client.GetStream();
        reader = new StreamReader(stream, new UTF8Encoding(false));
        // No byte order mark is written, which would otherwise prefix the first line's JSON. "\n"
        // ends lines on every platform.
        writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
        RemoteAddress = (client.Client.RemoteEndPoint as IPEndPoint)?.Address.ToString() ?? string.Empty;
    }

    public string RemoteAddress { get; }

    public string AppId { get; set; } = string.Empty;

    public string? ConfigId { get; set; }

    public string SessionId { get; set; } = string.Empty;

    public bool IsClosed => Volatile.Read(ref closed) != 0;

    /// <summary>The next envelope, or null once the agent closed the link.</summary>
    public async Task<ToolProtocolEnvelope?> ReadAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Lines that fail to parse are skipped rather than ending the read.
            while (await reader.ReadLineAsync(cancellationToken) is { } line)
            {
                if (ToolProtocolEnvelope.TryParse(line) is { } envelope)
                {
                    return envelope;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or OperationCanceledException)
        {
        }

        // Null at end of stream, and also when the read fails, is disposed or is cancelled.
        return null;
    }

    public async Task<bool> SendAsync(string type, JsonObject payload)
    {
        var line = new ToolProtocolEnvelope(type, payload).ToJsonLine();
        await writeLock.WaitAsync();
        try
        {
            await writer.WriteLineAsync(line);
            return true;
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException)
        {
            // Write failures come back as false rather than as an exception.
            return false;
        }
        finally
        {
            writeLock.Release();
        }
    }

    public Task ReplyAsync(string type, JsonObject request, JsonObject payload)
    {
        // Echoes the caller's requestId; if the request had none, the key is set to null.
        payload["requestId"] = request["requestId"]?.DeepClone();
        return SendAsync(type, payload);
    }

    /// <summary>
    /// Sends a request and waits for the envelope that answers it (its requestId removed); throws
    /// <see cref="IOException"/> when the link closes first and <see cref="TimeoutException"/>.
    /// </summary>
    public async Task<ToolProtocolEnvelope> RequestAsync(string type, JsonObject payload, TimeSpan timeout, CancellationToken cancellationToken)
    {
        var requestId = Guid.NewGuid().ToString("N");
        var reply = new TaskCompletionSource<ToolProtocolEnvelope>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before sending, so an answer that arrives before the send returns still finds
        // its waiter.
        pending[requestId] = reply;
        payload["requestId"] = requestId;
        try
        {
            // Checked after registration because a Dispose that ran earlier never fails this
            // waiter.
            if (IsClosed || !await SendAsync(type, payload))
            {
                throw new IOException("The app disconnected.");
            }

            // A timeout throws TimeoutException and cancellation throws
            // OperationCanceledException.
            return await reply.Task.WaitAsync(timeout, cancellationToken);
        }
        finally
        {
            // Always removed, so a late reply finds no waiter and TryCompleteRequest returns
            // false.
            pending.TryRemove(requestId, out _);
        }
    }

    /// <summary>True when the envelope answers a request of this side, which then receives it.</summary>
    public bool TryCompleteRequest(ToolProtocolEnvelope envelope)
    {
        // Non-object payloads, missing or non-string ids, and ids with no waiter all return false
        // and leave the envelope unhandled.
        if (envelope.Payload is not JsonObject payload
            || payload["requestId"] is not JsonValue id
            || !id.TryGetValue<string>(out var requestId)
            || !pending.TryRemove(requestId, out var waiting))
        {
            return false;
        }

        payload.Remove("requestId");
        waiting.TrySetResult(envelope);
        return true;
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref closed, 1) != 0)
        {
            return;
        }

        client.Dispose();
        foreach (var waiting in pending.Values)
        {
            // Waiters still pending fail with IOException, the same message as a failed send.
            waiting.TrySetException(new IOException("The app disconnected."));
        }
    }
}
