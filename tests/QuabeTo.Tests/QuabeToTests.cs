/*
 * Drives the QuabeTo mod end to end over loopback UDP. Each test initialises the mod inside a
 * stepped engine scene tree, subscribes to a game or test method by root type and member name,
 * calls that method directly, then steps one frame and collects the method-intercept events the
 * mod sent. Every subscribe here uses the id "q". Tests run one at a time because the mod's entry
 * point and LocalContext.NetId are static. The rule theories show which calls a rule lets through
 * by joining the reported creature names in call order.
 */
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Godot;
using MegaCrit.Sts2.Core.Commands;
using MegaCrit.Sts2.Core.Context;
using MegaCrit.Sts2.Core.Entities.Creatures;
using MegaCrit.Sts2.Core.Entities.Players;
using Tests.Shared;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuabeTo.Tests;

/// <summary>
/// Hit takes a creature list and a single creature, so argument rules can be checked against
/// argument 0 as a list and argument 1 as one creature. NoInlining stops callers from inlining the
/// body past a patch on the method.
/// </summary>
public static class Targets
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Hit(List<Creature> creatures, Creature main)
    {
        main.LoseHp(0);
    }
}

/// <summary>
/// Draw is abstract and has no body to patch, so a subscribe that targets it fails partway through.
/// </summary>
public abstract class Shape
{
    public abstract void Draw();
}

/// <summary>The engine's main loop with the mod initialised, a player and an enemy.</summary>
public sealed class QuabeToTests : IDisposable
{
    private const string CreatureType = "MegaCrit.Sts2.Core.Entities.Creatures.Creature";
    private readonly SceneTree _tree = new();
    private readonly ModClient _client;
    /// <summary>
    /// The player's Player.NetId is 1, the same as the LocalContext.NetId set in the constructor,
    /// so the local-player rules pass for the player.
    /// </summary>
    private readonly Creature _player = new() { Name = "Ironclad", CurrentHp = 80, Side = CombatSide.Player, NetId = 1, Player = new Player { NetId = 1 } };
    /// <summary>
    /// The enemy has no Player, only an Owner with NetId 7, which the instanceOwnerNetId rule
    /// matches.
    /// </summary>
    private readonly Creature _enemy = new() { Name = "Cultist", CurrentHp = 48, Side = CombatSide.Enemy, NetId = 2, Owner = new Player { NetId = 7 } };

    public QuabeToTests()
    {
        // Set before the mod starts, so the player's net id 1 counts as the local player.
        LocalContext.NetId = 1;
        Entry.Init();
        // The client reads the port from the file at construction, so Init must have run first.
        // Its frame callback steps the tree 16 ms, so the mod answers requests while Receive
        // waits.
        _client = new ModClient("quabeto-port", () => _tree.Step(0.016));
    }

    public void Dispose()
    {
        _tree.Quit();
        _client.Dispose();
    }

    /// <summary>
    /// The triple-dollar raw string keeps the JSON's single and double braces literal and splices
    /// values with triple braces. Rules default to an empty array and kind defaults to method.
    /// </summary>
    private JsonNode? Subscribe(string rootType, string member, string rules = "[]", string kind = "method") =>
        _client.Request($$$"""
            {"command":"subscribe-method-intercept","args":{"id":"q","targets":[{"selector":{"rootType":"{{{rootType}}}",
             "member":{"kind":"{{{kind}}}","name":"{{{member}}}"},"rules":{{{rules}}}}}]}}
            """, "subscribe-method-intercept");

    private List<JsonNode> Events()
    {
        // Collect waits but runs no frame, so this step is what lets the mod send the events
        // queued by the calls just made.
        _tree.Step(0.016);
        return _client.Collect("method-intercept-event").Select(e => e["data"]!).ToList();
    }

    [Fact]
    public void KillIsReportedAfterItRanWithTheCreatureInItsArgs()
    {
        JsonNode? reply = Subscribe("MegaCrit.Sts2.Core.Commands.CreatureCmd", "Kill");
        // patchedMethods holds the full name of each patched method.
        Assert.Equal("""["MegaCrit.Sts2.Core.Commands.CreatureCmd.Kill"]""", reply!["data"]!["patchedMethods"]!.ToJsonString());

        CreatureCmd.Kill(_enemy);

        // The enemy starts at 48 hp, but its argument reports 0, so the event reflects the
        // creature after Kill ran.
        JsonNode arg = Assert.Single(Events())["args"]![0]!;
        Assert.Equal("Cultist", (string?)arg["name"]);
        Assert.Equal("Enemy", (string?)arg["side"]);
        Assert.False((bool)arg["isPlayer"]!);
        Assert.Equal(0, (int)arg["currentHp"]!);
    }

    [Fact]
    public void InstanceMethodEventsCarryTheInstanceUntilUnsubscribed()
    {
        Subscribe(CreatureType, "LoseHp");
        _enemy.LoseHp(6);

        JsonNode evt = Assert.Single(Events());
        Assert.Equal("Cultist", (string?)evt["instanceName"]);
        Assert.Equal(48, (int)evt["instanceCurrentHp"]!);
        Assert.Equal("[6]", evt["args"]!.ToJsonString());

        // After the unsubscribe, the next LoseHp call yields no event.
        Assert.NotNull(_client.Request("""{"command":"unsubscribe-method-intercept","args":{"id":"q"}}""", "unsubscribe-method-intercept"));
        _enemy.LoseHp(1);
        Assert.Empty(Events());
    }

    [Theory]
    [InlineData("""{"command":"dance"}""", "dance")]
    [InlineData("""{"command":"subscribe-method-intercept"}""", "缺少 args")]
    [InlineData("""{"command":"unsubscribe-method-intercept"}""", "缺少 args")]
    public void ErrorsAreAnswered(string request, string expected)
    {
        // Receive with no match returns the first message of any command.
        _client.Send(request);
        JsonNode? reply = _client.Receive();

        // Relaxed escaping leaves non-ASCII characters unescaped, so Contains can find the
        // expected text in the serialized reply.
        Assert.Contains(expected, reply!.ToJsonString(new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
        Assert.NotNull(reply["error"]);
    }

    [Theory]
    [InlineData("instanceName", "equals", "cultist", "Cultist")]
    [InlineData("instanceIsPlayer", "equals", "true", "Ironclad")]
    [InlineData("instanceSide", "regex", "^Ene", "Cultist")]
    [InlineData("instanceNetId", "equals", "2", "Cultist")]
    [InlineData("instanceOwnerNetId", "equals", "7", "Cultist")]
    [InlineData("instanceIsLocalPlayer", "equals", "True", "Ironclad")]
    [InlineData("instancePlayerNetId", "equals", "1", "Ironclad")]
    [InlineData("instancePlayerIsLocalPlayer", "equals", "false", "Cultist")]
    [InlineData("instanceType", "assignableTo", CreatureType, "Cultist,Ironclad")]
    [InlineData("instanceType", "assignableTo", "No.Such.Type", "")]
    [InlineData("instanceHp", "equals", "1", "Cultist,Ironclad")]
    public void InstanceRulesChooseTheCalls(string path, string op, string value, string expected)
    {
        Subscribe(CreatureType, "LoseHp", $$"""[{"path":"{{path}}","operator":"{{op}}","value":"{{value}}"}]""");
        _enemy.LoseHp(1);
        _player.LoseHp(1);

        // The enemy is hit before the player, so a rule both pass gives "Cultist,Ironclad" and one
        // neither passes gives "". The cases expect "equals" to ignore case: "cultist" matches
        // Cultist and "True" matches true.
        Assert.Equal(expected, string.Join(",", Events().Select(e => (string?)e["instanceName"])));
    }

    [Theory]
    [InlineData("dangerouslyFilterArg1Type", "equals", CreatureType, "Cultist,Ironclad")]
    [InlineData("dangerouslyFilterArg0AnyType", "regex", "Creature$", "Cultist,Ironclad")]
    [InlineData("dangerouslyFilterArg1Name", "equals", "Ironclad", "Ironclad")]
    [InlineData("dangerouslyFilterArg0AnySide", "equals", "Enemy", "Cultist")]
    [InlineData("dangerouslyFilterArg0AnyPlayerNetId", "equals", "1", "Cultist,Ironclad")]
    [InlineData("dangerouslyFilterArg1OwnerIsLocalPlayer", "equals", "false", "Cultist,Ironclad")]
    [InlineData("dangerouslyFilterArg5Name", "equals", "Ironclad", "")]
    public void ArgumentRulesChooseTheCalls(string path, string op, string value, string expected)
    {
        Subscribe("QuabeTo.Tests.Targets", "Hit", $$"""[{"path":"{{path}}","operator":"{{op}}","value":"{{value}}"}]""");
        // In the first call, argument 0 holds both creatures and argument 1 is the enemy. In the
        // second, the list holds only the player and argument 1 is the player. So AnySide Enemy
        // passes only the first call, and Arg5, past the two parameters, passes neither.
        Targets.Hit([_player, _enemy], _enemy);
        Targets.Hit([_player], _player);

        // Names come from argument 1, so the first call reports Cultist and the second Ironclad.
        Assert.Equal(expected, string.Join(",", Events().Select(e => (string?)e["args"]![1]!["name"])));
    }

    [Theory]
    [InlineData(CreatureType, "field", "最小验证版只支持 member.kind = method")]
    [InlineData("Game.Nope", "method", "未找到类型 'Game.Nope'")]
    public void UnresolvableTargetsAreRefused(string rootType, string kind, string error)
    {
        Assert.Equal(error, (string?)Subscribe(rootType, "LoseHp", kind: kind)!["data"]!["error"]);
    }

    [Fact]
    public void AFailedPatchUndoesTheSubscribesEarlierPatches()
    {
        // Two targets: LoseHp patches, then the abstract Shape.Draw fails.
        JsonNode? reply = _client.Request($$$$"""
            {"command":"subscribe-method-intercept","args":{"id":"q","targets":[{"selector":{"rootType":"{{{{CreatureType}}}}","member":{"kind":"method","name":"LoseHp"}}},
             {"selector":{"rootType":"QuabeTo.Tests.Shape","member":{"kind":"method","name":"Draw"}}}]}}
            """, "subscribe-method-intercept");

        Assert.StartsWith("Patch QuabeTo.Tests.Shape.Draw", (string?)reply!["data"]!["error"]);
        // No event comes, so the LoseHp patch made earlier in the same subscribe was removed.
        _enemy.LoseHp(1);
        Assert.Empty(Events());
        // Subscribing again under the same id still patches LoseHp and reports exactly one call.
        Subscribe(CreatureType, "LoseHp");
        _enemy.LoseHp(1);
        Assert.Single(Events());
    }
}
