/*
 * Tests the Celeste bridge module's hooks over loopback UDP, with a client that runs no frames.
 * The module is loaded, the client sends a first datagram, and Player actions run directly. Each
 * event kind numbers its own events from 1 in sn. Unload removes the port file and every hook, so
 * after a reload each action sends one event.
 */
using Celeste;
using Microsoft.Xna.Framework;
using Tests.Shared;
using Xunit;

namespace TorvozoBridgeCeleste.Tests;

public sealed class ModuleTests
{
    private const string PortFile = "torvozo-bridge-celeste-port";

    /// <summary>A controller that has sent its first datagram, so the module has somewhere to send.</summary>
    private static ModClient Connect()
    {
        var client = new ModClient(PortFile, () => { });
        client.Send("hello");
        // Gives the module time to receive the datagram before any action fires.
        Thread.Sleep(200);
        return client;
    }

    private static List<string> Events(ModClient client) =>
        client.Collect(null).Select(e => $"{e["command"]}:{e["data"]!["sn"]}").ToList();

    [Fact]
    public void EachActionSendsItsEventWithItsOwnSequence()
    {
        var module = new TorvozoBridgeCelesteModule();
        module.Load();
        using ModClient client = Connect();
        var player = new Player();

        player.DashBegin();
        player.DashBegin();
        player.ClimbBegin();
        Assert.NotNull(player.Die(new Vector2(0, 1), false, true));
        // The second Die returns null and sends no event, so only death-event:1 is expected.
        Assert.Null(player.Die(new Vector2(0, 1), false, true));

        Assert.Equal(["dash-event:1", "dash-event:2", "climb-event:1", "death-event:1"], Events(client));
        module.Unload();
    }

    [Fact]
    public void UnloadRemovesThePortFileAndEveryHook()
    {
        var module = new TorvozoBridgeCelesteModule();
        module.Load();
        Assert.True(ModClient.ReadPort(PortFile) > 0);
        module.Unload();
        Assert.False(File.Exists(ModClient.PortFilePath(PortFile)));

        // Loaded again, the module's hooks run once a call: none was left from the first load.
        module.Load();
        using ModClient client = Connect();
        new Player().DashBegin();
        module.Unload();

        Assert.Equal(["dash-event:1"], Events(client));
    }
}
