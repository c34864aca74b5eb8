// BepInEx's and the game's part, and no more: builds the scene, adds each plugin of the mod's
// assembly as BepInEx does, runs frames on the main thread, turns typed lines into game calls,
// and destroys the plugin on "quit" or the end of input.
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

HostLoop.Run("damage Hero 10 | heal Sidekick 5 | quit", line => Game.World.Run(players, line), UnityEngine.Frames.Step);

UnityEngine.Object.Destroy(manager);
