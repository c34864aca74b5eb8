// BepInEx's and the game's part, and no more: builds the scene, adds each plugin of the mod's
// assembly as BepInEx does, runs frames on the main thread, turns typed lines into game calls,
// and destroys the plugin on "quit" or the end of input.
using System.Collections.Concurrent;
using System.Reflection;
using BepInEx;

var players = Game.World.Build();
var manager = new UnityEngine.GameObject("BepInEx_Manager");
foreach (Type type in Assembly.Load("LanneTec").GetTypes())
{
    if (type.GetCustomAttribute<BepInPlugin>() != null && typeof(BaseUnityPlugin).IsAssignableFrom(type))
    {
        manager.AddComponent(type);
    }
}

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
    Thread.Sleep(16);
}

UnityEngine.Object.Destroy(manager);
