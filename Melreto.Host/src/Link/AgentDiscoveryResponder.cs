using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using Melreto.Tools;

namespace Melreto.Host;

/// <summary>
/// Answers agents' "discovery.probe" datagrams on the discovery port with a "discovery.reply"
/// that tells where the agent link listens; probes meant for another host get no answer.
/// </summary>
internal sealed class AgentDiscoveryResponder : IDisposable
{
    private readonly UdpClient udp;
    private readonly Func<JsonObject, JsonObject?> answer;
    private readonly CancellationTokenSource stopping = new();

    /// <summary>Throws <see cref="SocketException"/> when the port is taken.</summary>
    public AgentDiscoveryResponder(IPAddress address, int port, Func<JsonObject, JsonObject?> answer)
    {
        udp = new UdpClient(new IPEndPoint(address, port));
        this.answer = answer;
        Port = ((IPEndPoint)udp.Client.LocalEndPoint!).Port;
        _ = Task.Run(ReceiveLoopAsync);
    }

    public int Port { get; }

    private async Task ReceiveLoopAsync()
    {
        while (!stopping.IsCancellationRequested)
        {
            try
            {
                var datagram = await udp.ReceiveAsync(stopping.Token);
                var probe = ToolProtocolEnvelope.TryParse(Encoding.UTF8.GetString(datagram.Buffer));
                if (probe is { Type: "discovery.probe", Payload: JsonObject payload } && answer(payload) is { } reply)
                {
                    var bytes = Encoding.UTF8.GetBytes(new ToolProtocolEnvelope("discovery.reply", reply).ToJsonLine());
                    await udp.SendAsync(bytes, datagram.RemoteEndPoint, stopping.Token);
                }
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (ObjectDisposedException)
            {
                return;
            }
            catch (SocketException)
            {
                // A probe's sender that went away makes the next receive fail on some systems.
            }
        }
    }

    public void Dispose()
    {
        stopping.Cancel();
        udp.Dispose();
    }
}
