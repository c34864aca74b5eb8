using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using LanneTec;
using Tests.Shared;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LanneTec.Tests;

public enum Mood
{
    Calm,
    Angry
}

/// <summary>
/// Its fields cover a bool, an enum, an int, a string, a nullable object and a list, so that
/// fetches and filters meet each kind of value.
/// </summary>
public class Target : MonoBehaviour
{
    public bool flag;
    public Mood mood;
    public int level;
    public string label = "";
    public object? nothing;
    public List<int> scores = [1, 2];

    /// <summary>
    /// NoInlining keeps Hit a real call, so the JIT cannot inline it into a caller and step around
    /// a patch.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hit(int amount, string source)
    {
        level += 0;
    }
}

/// <summary>
/// Draw has no body, and the rollback test expects the attempt to patch it to come back as an
/// error.
/// </summary>
public abstract class Shape
{
    public abstract void Draw();
}

/// <summary>A scene Root/A and Root/B, each with a Target, and the plugin added as BepInEx does.</summary>
public sealed class LanneTecTests : IDisposable
{
    /// <summary>
    /// The full type name is used as componentName in every selector.
    /// </summary>
    private const string Component = "LanneTec.Tests.Target";
    private readonly GameObject _root = new("Root");
    private readonly GameObject _manager = new("BepInEx_Manager");
    private readonly Target _a, _b;
    private readonly ModClient _client;

    /// <summary>
    /// The filter cases depend on these values. A has flag true, Angry, level 3, "Alpha" and a null
    /// nothing. B has flag false, Calm, level 4, "beta" and a non-null nothing.
    /// </summary>
    public LanneTecTests()
    {
        _a = AddTarget("A");
        _a.flag = true;
        _a.mood = Mood.Angry;
        _a.level = 3;
        _a.label = "Alpha";
        _b = AddTarget("B");
        _b.level = 4;
        _b.label = "beta";
        _b.nothing = new object();
        // The plugin is added after both targets exist, and AddComponent sends it Awake at once.
        _manager.AddComponent<Plugin>();
        _client = new ModClient("lannetec-port", Frames.Step);
    }

    private Target AddTarget(string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(_root.transform);
        return go.AddComponent<Target>();
    }

    public void Dispose()
    {
        // Destroying the manager sends OnDestroy to the plugin. Destroying Root also destroys A, B
        // and any clone, so the next test does not find these objects among the live ones.
        UnityEngine.Object.Destroy(_manager);
        UnityEngine.Object.Destroy(_root);
        _client.Dispose();
    }

    /// <summary>
    /// Builds a subscribe request with id s1 for Hit on every Target. selectorExtras are inserted
    /// inside the selector and argsExtras inside args.
    /// </summary>
    private JsonNode? Subscribe(string selectorExtras, string argsExtras = "") =>
        _client.Request($$$"""
            {"command":"subscribe-method-intercept","args":{"id":"s1"{{{argsExtras}}},"targets":[{"methodName":"Hit",
             "selector":{"componentName":"{{{Component}}}"{{{selectorExtras}}}}}]}}
            """, "subscribe-method-intercept");

    /// <summary>
    /// Calls Hit on A with (7, "x") and on B with (8, "y"), runs one frame, then returns the
    /// instance name of each event collected.
    /// </summary>
    private List<string> EventsAfterCalls()
    {
        _a.Hit(7, "x");
        _b.Hit(8, "y");
        Frames.Step();
        return _client.Collect("method-intercept-event").Select(e => (string)e["data"]!["instanceName"]!).ToList();
    }

    [Fact]
    public void FetchPushesTheRequestedPaths()
    {
        // The plain name "B" and the anchored full path "Root/B" must both select the same
        // component.
        foreach (string name in new[] { "B", "RegExpFullPath(^Root/B$)" })
        {
            JsonNode? reply = _client.Request($$$"""
                {"command":"fetch-value-by-selector","args":{"selector":{"gameObjectName":"{{{name}}}","componentName":"{{{Component}}}",
                 "assembly":"LanneTec.Tests.dll"},"paths":["level","label","gameObject.name","scores","missing"],"maxDepth":1}}
                """, "fetch-value-by-selector");

            JsonNode data = reply!["data"]!;
            Assert.Equal(4, (int)data["level"]!);
            Assert.Equal("beta", (string?)data["label"]);
            Assert.Equal("B", (string?)data["gameObject.name"]);
            Assert.Equal("[1,2]", data["scores"]!.ToJsonString());
            // A path that cannot be resolved is left out of data and is named in the first warning
            // instead.
            Assert.Null(data["missing"]);
            Assert.Contains("missing", (string?)reply["warnings"]![0]);
        }
    }

    [Fact]
    public void AClonesNameIsAPlainName()
    {
        // The parentheses in "A(Clone)" are matched as a plain name, both by fetch and by the
        // subscribe gate. When EventsAfterCalls then calls Hit on A and B, neither matches the
        // gate, so only the clone's event remains.
        Target clone = AddTarget("A(Clone)");
        clone.level = 9;
        JsonNode? reply = _client.Request($$$"""
            {"command":"fetch-value-by-selector","args":{"selector":{"gameObjectName":"A(Clone)","componentName":"{{{Component}}}"},"paths":["level"]}}
            """, "fetch-value-by-selector");
        Assert.Equal(9, (int)reply!["data"]!["level"]!);

        Subscribe(""","gameObjectName":"A(Clone)" """);
        clone.Hit(1, "x");
        Assert.Equal(["A(Clone)"], EventsAfterCalls());
    }

    [Theory]
    [InlineData("""{"command":"fetch-value-by-selector"}""", "缺少 args")]
    [InlineData("""{"command":"fetch-value-by-selector","args":{"paths":["level"]}}""", "缺少 selector")]
    [InlineData("""{"command":"fetch-value-by-selector","args":{"selector":{"gameObjectName":"A","componentName":"X"}}}""", "缺少 paths")]
    [InlineData("""{"command":"fetch-value-by-selector","args":{"selector":{"componentName":"X"},"paths":["level"]}}""", "缺少 gameObjectName")]
    [InlineData("""{"command":"fetch-value-by-selector","args":{"selector":{"gameObjectName":"A"},"paths":["level"]}}""", "缺少 componentName")]
    [InlineData("""{"command":"unsubscribe-method-intercept","args":{"id":"nobody"}}""", "订阅 'nobody' 不存在")]
    public void RequestErrorsAreAnswered(string request, string error)
    {
        _client.Send(request);
        JsonNode? reply = _client.Receive();

        // A reply may carry its error at the top level or under data, so both places are checked.
        Assert.Equal(error, (string?)(reply!["error"] ?? reply["data"]!["error"]));
    }

    [Fact]
    public void SubscribedCallsSendEventsUntilUnsubscribed()
    {
        JsonNode? reply = Subscribe("");
        // The reply names the patched method with its parameter types.
        Assert.Equal("LanneTec.Tests.Target.Hit(Int32, String)", (string?)reply!["data"]!["patchedMethods"]![0]);

        _a.Hit(7, "x");
        JsonNode? evt = _client.Receive(m => (string?)m["command"] == "method-intercept-event");
        Assert.Equal("A", (string?)evt!["data"]!["instanceName"]);
        Assert.Equal("""[7,"x"]""", evt["data"]!["args"]!.ToJsonString());

        Assert.NotNull(_client.Request("""{"command":"unsubscribe-method-intercept","args":{"id":"s1"}}""", "unsubscribe-method-intercept"));
        // After unsubscribing, the same calls must produce no events at all.
        Assert.Empty(EventsAfterCalls());
    }

    /// <summary>
    /// Traced against the fixture: "TRUE" matches A's flag regardless of case, "angry" matches A's
    /// enum by name, "4.0" equals B's level 4 as a number, and "ALPHA" matches A's label regardless
    /// of case. "null" matches A, whose nothing is null. The regex ^b matches only "beta". Argument
    /// 0 equal to 8 matches B's call. Argument index 5 exists for neither call, so no events are
    /// expected.
    /// </summary>
    [Theory]
    [InlineData(""","filters":[{"source":"instance","path":"flag","operator":"equals","value":"TRUE"}]""", "A")]
    [InlineData(""","filters":[{"source":"instance","path":"mood","operator":"equals","value":"angry"}]""", "A")]
    [InlineData(""","filters":[{"source":"instance","path":"level","operator":"equals","value":"4.0"}]""", "B")]
    [InlineData(""","filters":[{"source":"instance","path":"label","operator":"equals","value":"ALPHA"}]""", "A")]
    [InlineData(""","filters":[{"source":"instance","path":"nothing","operator":"equals","value":"null"}]""", "A")]
    [InlineData(""","filters":[{"source":"instance","path":"label","operator":"regex","value":"^b"}]""", "B")]
    [InlineData(""","filters":[{"source":"arg","argIndex":0,"path":"","operator":"equals","value":"8"}]""", "B")]
    [InlineData(""","filters":[{"source":"arg","argIndex":5,"path":"","operator":"equals","value":"8"}]""", "")]
    [InlineData(""","gameObjectName":"RegExpFullPath(^Root/A$)" """, "A")]
    [InlineData(""","gameObjectName":"B" """, "B")]
    public void FiltersAndTheGameObjectGateChooseTheCalls(string selectorExtras, string expected)
    {
        Assert.NotNull(Subscribe(selectorExtras)!["data"]!["patchedMethods"]);

        Assert.Equal(expected, string.Join(",", EventsAfterCalls()));
    }

    [Fact]
    public void AFailedPatchUndoesTheSubscribesEarlierPatches()
    {
        // The first target, Hit, can be patched, but the second, Draw, cannot. The test expects no
        // events afterwards, showing that Hit's patch was undone, and expects a new subscribe
        // under the same id s1 to work.
        JsonNode? reply = _client.Request($$$"""
            {"command":"subscribe-method-intercept","args":{"id":"s1","targets":[{"methodName":"Hit","selector":{"componentName":"{{{Component}}}","gameObjectName":"A"}},
             {"methodName":"Draw","selector":{"componentName":"LanneTec.Tests.Shape"}}]}}
            """, "subscribe-method-intercept");

        Assert.StartsWith("Patch LanneTec.Tests.Shape.Draw", (string?)reply!["data"]!["error"]);
        Assert.Empty(EventsAfterCalls());
        Subscribe(""","gameObjectName":"A" """);
        Assert.Equal(["A"], EventsAfterCalls());
    }

    [Fact]
    public void EventsPerFrameAreCapped()
    {
        // Five calls happen in one frame under a cap of 2. The test expects two events from the
        // first step and two more from the second.
        Subscribe("", argsExtras: ""","maxEventsPerFrame":2""");
        for (int i = 0; i < 5; i++) _a.Hit(i, "x");

        Frames.Step();
        Assert.Equal(2, _client.Collect("method-intercept-event").Count);
        Frames.Step();
        Assert.Equal(2, _client.Collect("method-intercept-event").Count);
    }
}
