// MelonLoader's and the game's part, and no more: builds the scene, creates the mod that the
// assembly's MelonInfo names, initialises it, calls OnUpdate each frame on the main thread, turns
// typed lines into game calls, and deinitialises the mod on "quit" or the end of input.
using System.Collections.Concurrent;
using System.Reflection;
using MelonLoader;

var players = Game.World.Build();
var info = Assembly.Load("SydeLin").GetCustomAttribute<MelonInfoAttribute>()!;
var mod = (MelonMod)Activator.CreateInstance(info.SystemType)!;
mod.OnInitializeMelon();

var lines = new BlockingCollection<string>();
new Thread(() =>
{
    string? line;
    while ((line = Console.ReadLine()) != null && line.Trim() != "quit") lines.Add(line);
    lines.CompleteAdding();
}) { IsBackground = true }.Start();

Console.WriteLine("Type: damage Hero 10 | heal Sidekick 5 | quit");
while (!lines.IsCompleted)
{
    while (lines.TryTake(out string? line))
    {
        if (!Game.World.Run(players, line)) Console.WriteLine("Unknown line: " + line);
    }
    UnityEngine.Frames.Step();
    mod.OnUpdate();
    Thread.Sleep(16);
}

mod.OnDeinitializeMelon();
