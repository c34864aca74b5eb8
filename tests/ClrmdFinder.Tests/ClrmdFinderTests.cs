/*
 * Runs the ClrmdFinder tool as its own dotnet process against a live target process and checks the
 * tool's exit codes and JSON output. TargetProcess starts ClrmdFinder.Target.dll once for the
 * class and keeps it running until disposal. Run starts the tool and collects its exit code,
 * standard output and standard error. RunOnTarget adds the target's --pid and parses standard
 * output as JSON. The tests cover listing instances, matching type names, instance and static
 * field paths, missing fields, null references, and usage and lookup errors.
 */
using System.Diagnostics;
using System.Text.Json;
using Xunit;

namespace ClrmdFinder.Tests;

/// <summary>Starts the demo target once for the class and ends it afterwards.</summary>
public sealed class TargetProcess : IDisposable
{
    public Process Process { get; }

    public TargetProcess()
    {
        // Input is redirected and never written, so the target's ReadLine keeps it alive until
        // Dispose kills it. Waiting for "ready" ensures the three Game instances exist before any
        // test reads them.
        Process = Start("ClrmdFinder.Target.dll", [], redirectInput: true);
        Assert.Equal("ready", Process.StandardOutput.ReadLine());
    }

    public static Process Start(string dll, IEnumerable<string> args, bool redirectInput = false)
    {
        ProcessStartInfo info = new("dotnet")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = redirectInput,
            UseShellExecute = false
        };
        // The dll is resolved against the test's output directory, so the target and the tool must
        // be built into that same directory.
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, dll));
        foreach (string arg in args)
        {
            info.ArgumentList.Add(arg);
        }

        return Process.Start(info)!;
    }

    public void Dispose()
    {
        // Waiting after Kill ensures the target has exited before the fixture is finished.
        Process.Kill();
        Process.WaitForExit();
    }
}

/// <summary>
/// As an IClassFixture, one TargetProcess is shared by every test in this class and disposed after
/// the last one.
/// </summary>
public sealed class ClrmdFinderTests(TargetProcess target) : IClassFixture<TargetProcess>
{
    private (int Code, string Out, string Err) Run(params string[] args)
    {
        using Process process = TargetProcess.Start("ClrmdFinder.dll", args);
        // Standard error is drained asynchronously while standard output is read, so a full pipe
        // on either stream cannot stall the child process.
        Task<string> err = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output, err.Result);
    }

    private (int Code, JsonElement Json, string Err) RunOnTarget(params string[] args)
    {
        var (code, output, err) = Run(["--pid", target.Process.Id.ToString(), .. args]);
        // Every run against the target is expected to print a JSON document on standard output,
        // even when it reports an error.
        return (code, JsonDocument.Parse(output).RootElement, err);
    }

    [Fact]
    public void ListsInstancesUpToTheCap()
    {
        // The target holds three Demo.Game instances, so a cap of 2 is what limits the array to
        // two items.
        var (code, json, _) = RunOnTarget("--type", "Demo.Game", "--exact", "--max", "2");

        Assert.Equal(0, code);
        Assert.Equal(2, json.GetArrayLength());
        Assert.All(json.EnumerateArray(), item =>
        {
            Assert.Equal("Demo.Game", item.GetProperty("typeName").GetString());
            Assert.StartsWith("0x", item.GetProperty("address").GetString());
        });
    }

    [Fact]
    public void ShortNameMatchesOnlyWithoutExact()
    {
        // The lower-case short name "game" matches Demo.Game when --exact is absent, giving all
        // three instances. With --exact, "Game" is not a full type name, so the test expects exit
        // code 4 and a diagnostic on standard error.
        var (code, json, _) = RunOnTarget("--type", "game");
        Assert.Equal(0, code);
        Assert.Equal(3, json.GetArrayLength());

        var (exactCode, exactJson, err) = RunOnTarget("--type", "Game", "--exact");
        Assert.Equal(4, exactCode);
        Assert.Equal("No instances found for type(s): Game", exactJson.GetProperty("error").GetString());
        Assert.Contains("[diag] 'Game' not found in loaded modules", err);
    }

    [Fact]
    public void ReadsInstanceFieldPaths()
    {
        var (code, json, _) = RunOnTarget("--type", "Demo.Game", "--field", "Stats.Level");
        Assert.Equal(0, code);
        Assert.All(json.EnumerateArray(), item => Assert.Equal(7, item.GetProperty("result").GetProperty("value").GetInt32()));

        // The titles are sorted before the comparison, so the check does not depend on the order
        // in which the tool lists instances.
        var (_, titles, _) = RunOnTarget("--type", "Demo.Game", "--field", "Title");
        List<string?> values = titles.EnumerateArray().Select(i => i.GetProperty("result").GetProperty("value").GetString()).ToList();
        Assert.Equal(["Game0", "Game1", "Game2"], values.Order());

        // Every Game's Ratio is NaN, which JSON numbers cannot hold, so the test expects the value
        // as the string "NaN".
        var (ratioCode, ratios, _) = RunOnTarget("--type", "Demo.Game", "--field", "Ratio");
        Assert.Equal(0, ratioCode);
        Assert.All(ratios.EnumerateArray(), item => Assert.Equal("NaN", item.GetProperty("result").GetProperty("value").GetString()));
    }

    [Fact]
    public void ReportsMissingFieldsAndNullReferences()
    {
        // Only games[0] has a Player, so exactly one result should read "hero" and the other two
        // should report a null reference at Player.
        var (_, json, _) = RunOnTarget("--type", "Demo.Game", "--field", "Player.Name");
        List<JsonElement> results = json.EnumerateArray().Select(i => i.GetProperty("result")).ToList();
        Assert.Single(results, r => r.TryGetProperty("value", out JsonElement v) && v.GetString() == "hero");
        Assert.Equal(2, results.Count(r => r.TryGetProperty("error", out JsonElement e) && e.GetString() == "Null reference at field: Player"));

        var (_, missing, _) = RunOnTarget("--type", "Demo.Game", "--field", "Nope");
        Assert.All(missing.EnumerateArray(), item => Assert.Equal("Field not found: Nope", item.GetProperty("result").GetProperty("error").GetString()));
    }

    [Fact]
    public void ReadsStaticFieldPaths()
    {
        // With --static, the path starts at the type's static fields and gives one result. The
        // nested path follows Instance (games[0]) into its Stats struct, whose Speed is 1.5.
        var (code, json, _) = RunOnTarget("--type", "Demo.Game", "--static", "--field", "Motto");
        Assert.Equal(0, code);
        Assert.Equal("static-text", json[0].GetProperty("result").GetProperty("value").GetString());

        var (_, nested, _) = RunOnTarget("--type", "Demo.Game", "--static", "--field", "Instance.Stats.Speed");
        Assert.Equal(1.5, nested[0].GetProperty("result").GetProperty("value").GetDouble());
    }

    [Fact]
    public void ReportsUsageAndLookupErrors()
    {
        Assert.Equal(0, Run("--help").Code);

        // Three bad command lines are tried: --pid with no --type, an unknown option, and a pid
        // that is not a number. Each should exit with 2 and print the usage text to standard
        // error.
        foreach (string[] args in new[] { new[] { "--pid", "1" }, ["--type", "X", "--bogus"], ["--type", "X", "--pid", "abc"] })
        {
            var (code, _, err) = Run(args);
            Assert.Equal(2, code);
            Assert.Contains("Usage:", err);
        }

        // An unknown process name also exits with 2, but the error is reported as JSON on standard
        // output rather than as usage text.
        var (notFound, output, _) = Run("--process", "no-such-process-here", "--type", "X");
        Assert.Equal(2, notFound);
        Assert.Equal("Process not found: no-such-process-here", JsonDocument.Parse(output).RootElement.GetProperty("error").GetString());
    }
}
