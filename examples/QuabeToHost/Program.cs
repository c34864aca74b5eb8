// The mod loader's and the engine's part, and no more: makes the main loop, calls the method that
// the mod's [ModInitializer] class names, runs frames on the main thread, turns typed lines into
// game calls, and ends the tree on "quit" or the end of input.
using System.Reflection;
using Godot;
using MegaCrit.Sts2.Core.Commands;
using MegaCrit.Sts2.Core.Context;
using MegaCrit.Sts2.Core.Entities.Creatures;
using MegaCrit.Sts2.Core.Entities.Players;
using MegaCrit.Sts2.Core.Modding;

var tree = new SceneTree();
LocalContext.NetId = 1;
var creatures = new List<Creature>
{
    new() { Name = "Ironclad", CurrentHp = 80, Side = CombatSide.Player, NetId = 1, Player = new Player { NetId = 1 } },
    new() { Name = "Cultist", CurrentHp = 48, Side = CombatSide.Enemy, NetId = 2 }
};

foreach (Type type in Assembly.Load("QuabeTo").GetTypes())
{
    var initializer = type.GetCustomAttribute<ModInitializerAttribute>();
    if (initializer != null)
    {
        type.GetMethod(initializer.InitializerMethod, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null);
    }
}

HostLoop.Run("hit Cultist 6 | kill Cultist | quit", line =>
{
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    Creature? creature = words.Length >= 2 ? creatures.Find(c => c.Name == words[1]) : null;
    if (creature != null && words[0] == "kill" && words.Length == 2) CreatureCmd.Kill(creature);
    else if (creature != null && words[0] == "hit" && words.Length == 3 && int.TryParse(words[2], out int amount)) creature.LoseHp(amount);
    else return false;
    return true;
}, () => tree.Step(1 / 60.0));

tree.Quit();
