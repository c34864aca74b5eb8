using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace Tests.Shared;

/// <summary>
/// A controller on loopback UDP, as a user's would be: finds the mod's port in its port file,
/// sends requests and reads replies, running a host frame while it waits.
/// </summary>
public sealed class ModClient : IDisposable
{
    private readonly UdpClient _udp = new(new IPEndPoint(IPAddress.Loopback, 0));
    private readonly IPEndPoint _server;
    private readonly Action _frame;

    public ModClient(string portFileName, Action frame)
    {
        _server = new IPEndPoint(IPAddress.Loopback, ReadPort(portFileName));
        _frame = frame;
    }

    public static string PortFilePath(string portFileName) => Path.Combine(Path.GetTempPath(), portFileName);

    public static int ReadPort(string portFileName) =>
        JsonNode.Parse(File.ReadAllText(PortFilePath(portFileName)))!["port"]!.GetValue<int>();

    public void Send(string json)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(json);
        _udp.Send(bytes, bytes.Length, _server);
    }

    /// <summary>Runs frames until a message that matches arrives; null after the timeout.</summary>
    public JsonNode? Receive(Func<JsonNode, bool>? match = null, int timeoutMs = 3000)
    {
        DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (DateTime.UtcNow < end)
        {
            _frame();
            while (_udp.Available > 0)
            {
                IPEndPoint? remote = null;
                JsonNode message = JsonNode.Parse(Encoding.UTF8.GetString(_udp.Receive(ref remote)))!;
                if (match == null || match(message)) return message;
            }
            Thread.Sleep(5);
        }
        return null;
    }

    public JsonNode? Request(string json, string command)
    {
        Send(json);
        return Receive(m => (string?)m["command"] == command);
    }

    /// <summary>Every message of the command (or of any, for null) that arrives within the time given, with no frame run.</summary>
    public List<JsonNode> Collect(string? command, int milliseconds = 200)
    {
        var result = new List<JsonNode>();
        Thread.Sleep(milliseconds);
        while (_udp.Available > 0)
        {
            IPEndPoint? remote = null;
            JsonNode message = JsonNode.Parse(Encoding.UTF8.GetString(_udp.Receive(ref remote)))!;
            if (command == null || (string?)message["command"] == command) result.Add(message);
        }
        return result;
    }

    public void Dispose() => _udp.Dispose();
}
