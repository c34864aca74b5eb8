// MelonLoader's and the game's part, and no more: builds the scene, creates the mod that the
// assembly's MelonInfo names, initialises it, calls OnUpdate each frame on the main thread, turns
// typed lines into game calls, and deinitialises the mod on "quit" or the end of input.
using System.Reflection;
using MelonLoader;

var players = Game.World.Build();
var info = Assembly.Load("SydeLin").GetCustomAttribute<MelonInfoAttribute>()!;
var mod = (MelonMod)Activator.CreateInstance(info.SystemType)!;
mod.OnInitializeMelon();

HostLoop.Run("damage Hero 10 | heal Sidekick 5 | quit", line => Game.World.Run(players, line), () =>
{
    UnityEngine.Frames.Step();
    mod.OnUpdate();
});

mod.OnDeinitializeMelon();
