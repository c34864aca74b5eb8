/*
 * Tests the SydeLin mod through a MelonLoader-style lifecycle. The constructor builds Root with
 * children A and B, each holding a Target, then initialises the mod. It connects a UDP client
 * whose frame callback steps the frame clock and calls OnUpdate. Subscriptions pick Hit by
 * component type, game object name or full path, parameter types and filters. EventsAfterCalls
 * hits A then B, runs one frame and collects the events, so reported names follow that order.
 * Other tests cover fetching values from the first matching component, error replies, and the
 * candidate type and assembly names MethodInterceptor builds.
 */
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Tests.Shared;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SydeLin.Tests;

/// <summary>
/// Instance paths and filters read the public fields. NoInlining stops callers from inlining Hit
/// past a patch.
/// </summary>
public class Target : MonoBehaviour
{
    public int level;
    public string label = "";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hit(int amount, string source)
    {
        // Adding zero leaves level as set, so reported instance values equal the setup values.
        level += 0;
    }
}

/// <summary>
/// Draw is abstract, so patching it fails and a subscribe that names it stops partway.
/// </summary>
public abstract class Shape
{
    public abstract void Draw();
}

/// <summary>A scene Root/A and Root/B, each with a Target, and the mod initialised as MelonLoader does.</summary>
public sealed class SydeLinTests : IDisposable
{
    private const string Subscribe = "subscribe-method-intercept";
    private readonly GameObject _root = new("Root");
    private readonly Target _a, _b;
    private readonly Plugin _mod = new();
    private readonly ModClient _client;

    public SydeLinTests()
    {
        // A has level 3 and label "Alpha", and B has level 4 and label "beta". The filter cases
        // pick B by level 4 and pick A by its "xy" argument.
        _a = AddTarget("A", 3, "Alpha");
        _b = AddTarget("B", 4, "beta");
        _mod.OnInitializeMelon();
        // Created after OnInitializeMelon because the constructor reads the port file, which must
        // exist by then.
        _client = new ModClient("sydelin-port", () =>
        {
            Frames.Step();
            // Each wait frame calls OnUpdate, so requests get answered while Receive loops.
            _mod.OnUpdate();
        });
    }

    private Target AddTarget(string name, int level, string label)
    {
        var go = new GameObject(name);
        go.transform.SetParent(_root.transform);
        var target = go.AddComponent<Target>();
        target.level = level;
        target.label = label;
        return target;
    }

    public void Dispose()
    {
        _mod.OnDeinitializeMelon();
        UnityEngine.Object.Destroy(_root);
        _client.Dispose();
    }

    /// <summary>
    /// The target text is spliced inside the array, so a comma-joined string subscribes several
    /// targets under the id s1.
    /// </summary>
    private JsonNode? SubscribeTo(string target) =>
        _client.Request($$$"""{"command":"subscribe-method-intercept","args":{"id":"s1","targets":[{{{target}}}]}}""", Subscribe);

    private List<JsonNode> EventsAfterCalls()
    {
        _a.Hit(7, "xy");
        _b.Hit(8, "z");
        // Collect runs no frame, so this one frame and OnUpdate let the mod send the events from
        // both calls.
        Frames.Step();
        _mod.OnUpdate();
        return _client.Collect("method-intercept-event").Select(e => e["data"]!).ToList();
    }

    [Fact]
    public void SubscribedCallSendsItsInstanceAndArgumentPathsUntilUnsubscribed()
    {
        JsonNode? reply = SubscribeTo("""
            {"methodName":"Hit","selector":{"componentName":"SydeLin.Tests.Target","gameObjectName":"A"},
             "instancePaths":["level","label"],"argPaths":[{"argIndex":1,"paths":["Length"]}]}
            """);
        // The patched method is named with its parameter types.
        Assert.Equal("SydeLin.Tests.Target.Hit(Int32, String)", (string?)reply!["data"]!["patchedMethods"]![0]);

        JsonNode evt = Assert.Single(EventsAfterCalls());
        Assert.Equal("A", (string?)evt["instanceName"]);
        Assert.Equal("""{"level":3,"label":"Alpha"}""", evt["instance"]!.ToJsonString());
        // argPaths index 1 reads "xy".Length, which is 2, keyed by the index as "1". Only A's call
        // passes the gameObjectName gate.
        Assert.Equal("""{"1":{"Length":2}}""", evt["argScopes"]!.ToJsonString());
        Assert.Equal("""[7,"xy"]""", evt["args"]!.ToJsonString());

        Assert.NotNull(_client.Request("""{"command":"unsubscribe-method-intercept","args":{"id":"s1"}}""", "unsubscribe-method-intercept"));
        Assert.Empty(EventsAfterCalls());
    }

    [Fact]
    public void SubscribeBySignatureAloneFindsTheMethod()
    {
        // An empty selector with parameter types still finds Target.Hit, so both A and B are
        // reported.
        JsonNode? reply = SubscribeTo("""{"methodName":"Hit","parameterTypes":["System.Int32","System.String"],"selector":{}}""");

        Assert.Equal("""["SydeLin.Tests.Target.Hit(Int32, String)"]""", reply!["data"]!["patchedMethods"]!.ToJsonString());
        Assert.Equal(["A", "B"], EventsAfterCalls().Select(e => (string)e["instanceName"]!));
    }

    [Theory]
    [InlineData(""","filters":[{"source":"instance","path":"level","operator":"equals","value":"4"}]""", "B")]
    [InlineData(""","filters":[{"source":"arg","argIndex":1,"path":"","operator":"regex","value":"^x"}]""", "A")]
    [InlineData(""","filters":[{"source":"instance","path":"missing","operator":"equals","value":"1"}]""", "")]
    [InlineData(""","gameObjectName":"RegExpFullPath(^Root/B$)" """, "B")]
    [InlineData(""","gameObjectName":"Nobody" """, "")]
    public void FiltersAndTheGameObjectGateChooseTheCalls(string selectorExtras, string expected)
    {
        // selectorExtras starts with a comma and is spliced after componentName. An empty arg path
        // tests the argument itself, so ^x matches "xy" from A. A missing instance path passes no
        // call. RegExpFullPath matches the hierarchy path Root/B.
        SubscribeTo($$$"""{"methodName":"Hit","selector":{"componentName":"SydeLin.Tests.Target"{{{selectorExtras}}}}}""");

        Assert.Equal(expected, string.Join(",", EventsAfterCalls().Select(e => (string)e["instanceName"]!)));
    }

    [Fact]
    public void FetchUsesTheFirstComponentThatPassesTheFilters()
    {
        JsonNode? reply = _client.Request("""
            {"command":"fetch-value-by-selector","args":{"paths":["label","gameObject.name"],"selector":{"gameObjectName":"RegExpFullPath(^Root/)",
             "componentName":"SydeLin.Tests.Target","filters":[{"source":"instance","path":"level","operator":"equals","value":"4"}]}}}
            """, "fetch-value-by-selector");

        // All children under Root/ pass the path, but only B has level 4, so its label and name
        // are returned and no warnings key appears.
        Assert.Equal("""{"label":"beta","gameObject.name":"B"}""", reply!["data"]!.ToJsonString());
        Assert.Null(reply["warnings"]);
    }

    [Fact]
    public void AClonesNameIsAPlainName()
    {
        // The parentheses are taken literally as part of a name, not as a pattern, so the fetch
        // reads this new object's label. It sits under Root and goes away with it in Dispose.
        AddTarget("A(Clone)", 9, "clone");
        JsonNode? reply = _client.Request("""
            {"command":"fetch-value-by-selector","args":{"paths":["label"],"selector":{"gameObjectName":"A(Clone)","componentName":"SydeLin.Tests.Target"}}}
            """, "fetch-value-by-selector");

        Assert.Equal("clone", (string?)reply!["data"]!["label"]);
    }

    /// <summary>
    /// Each args object leaves out or breaks one thing, and data.error must equal the exact text.
    /// The unknown-type case lists every candidate name tried.
    /// </summary>
    [Theory]
    [InlineData("""{"targets":[{"methodName":"Hit","selector":{}}]}""", "缺少 id")]
    [InlineData("""{"id":"s1"}""", "缺少 targets")]
    [InlineData("""{"id":"s1","targets":[{"methodName":"Hit","selector":{"componentName":"Game.Nope"}}]}""",
        "未找到类型 'Game.Nope'；尝试候选: [Game.Nope, Il2CppGame.Nope, Game+Nope, Il2CppGame+Nope]")]
    [InlineData("""{"id":"s1","targets":[{"methodName":"Hit","selector":{"filters":[{"source":"instance","path":"","operator":"like","value":"1"}]}}]}""",
        "selector.filters[0] 仅支持 operator='equals' 或 operator='regex'")]
    [InlineData("""{"id":"s1","targets":[{"methodName":"Hit","selector":{},"argPaths":[{"paths":["Length"]}]}]}""",
        "target.argPaths[0] 缺少非负 argIndex")]
    public void SubscribeErrorsAreAnswered(string args, string error)
    {
        JsonNode? reply = _client.Request($$"""{"command":"subscribe-method-intercept","args":{{args}}}""", Subscribe);

        Assert.Equal(error, (string?)reply!["data"]!["error"]);
    }

    [Fact]
    public void RepeatingTheSameSubscribeKeepsOneBinding()
    {
        string target = """{"methodName":"Hit","selector":{"componentName":"SydeLin.Tests.Target","gameObjectName":"A"}}""";
        string first = SubscribeTo(target)!.ToJsonString();

        // A repeated identical subscribe returns the same reply, and a hit on A still gives one
        // event, not two.
        Assert.Equal(first, SubscribeTo(target)!.ToJsonString());
        Assert.Single(EventsAfterCalls());
    }

    [Fact]
    public void AFailedPatchUndoesTheSubscribesEarlierPatches()
    {
        string hit = """{"methodName":"Hit","selector":{"componentName":"SydeLin.Tests.Target","gameObjectName":"A"}}""";
        // Hit on A patches, then the second target, the abstract Draw, fails.
        JsonNode? reply = SubscribeTo(hit + """,{"methodName":"Draw","selector":{"componentName":"SydeLin.Tests.Shape"}}""");

        Assert.StartsWith("Patch SydeLin.Tests.Shape.Draw", (string?)reply!["data"]!["error"]);
        // No event comes, so the Hit patch from the same subscribe was undone; the next subscribe
        // works again.
        Assert.Empty(EventsAfterCalls());
        SubscribeTo(hit);
        Assert.Single(EventsAfterCalls());
    }

    [Fact]
    public void TypeAndAssemblyNameCandidates()
    {
        // A bare name gains an "Il2Cpp." form. A dotted name is listed first as given, then with
        // its Il2Cpp prefix stripped or added, each followed by forms whose trailing dots become
        // '+'. For assemblies, ".dll" is dropped and the given form leads.
        Assert.Equal(["Foo", "Il2Cpp.Foo"], MethodInterceptor.BuildTypeCandidates("Foo"));
        Assert.Equal(["Il2CppGame.A.B", "Game.A.B", "Il2CppGame.A+B", "Il2CppGame+A+B", "Game.A+B", "Game+A+B"], MethodInterceptor.BuildTypeCandidates("Il2CppGame.A.B"));
        Assert.Equal(["Game", "Il2CppGame"], MethodInterceptor.BuildAssemblyNameCandidates("Game.dll"));
        Assert.Equal(["Il2CppGame", "Game"], MethodInterceptor.BuildAssemblyNameCandidates("Il2CppGame"));
    }
}
