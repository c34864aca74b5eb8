// Stand-in for the game that the QuabeTo mod runs in, which is not here: its log, the mod
// initializer attribute, and the game types that the mod names and reads, plain and enough to run.
using System;
using System.Runtime.CompilerServices;
using MegaCrit.Sts2.Core.Entities.Creatures;
using MegaCrit.Sts2.Core.Entities.Players;

namespace MegaCrit.Sts2.Core.Logging
{
    public static class Log
    {
        public static void Info(string message, int skipFrames = 1) => Console.WriteLine("[INFO] " + message);

        public static void Warn(string message, int skipFrames = 1) => Console.WriteLine("[WARN] " + message);

        public static void Error(string message, int skipFrames = 1) => Console.WriteLine("[ERROR] " + message);
    }
}

namespace MegaCrit.Sts2.Core.Modding
{
    /// <summary>Marks a mod's entry class; the loader calls its static method of this name.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ModInitializerAttribute : Attribute
    {
        public ModInitializerAttribute(string initializerMethod)
        {
            InitializerMethod = initializerMethod;
        }

        public string InitializerMethod { get; }
    }
}

namespace MegaCrit.Sts2.Core.Context
{
    public static class LocalContext
    {
        /// <summary>The net id of this machine's player.</summary>
        public static ulong? NetId { get; set; }
    }
}

namespace MegaCrit.Sts2.Core.Entities.Players
{
    public class Player
    {
        public ulong NetId { get; set; }
    }
}

namespace MegaCrit.Sts2.Core.Entities.Creatures
{
    public enum CombatSide
    {
        Player,
        Enemy
    }

    public class Creature
    {
        public string Name { get; set; } = "";
        public int CurrentHp { get; set; }
        public CombatSide Side { get; set; }
        public bool IsPlayer => Player != null;
        public ulong NetId { get; set; }

        /// <summary>The player this creature is, for a player's creature.</summary>
        public Player? Player { get; set; }

        /// <summary>The player who owns this creature, for a pet.</summary>
        public Player? Owner { get; set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LoseHp(int amount)
        {
            CurrentHp = Math.Max(0, CurrentHp - amount);
        }
    }
}

namespace MegaCrit.Sts2.Core.Commands
{
    public static class CreatureCmd
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Kill(Creature creature)
        {
            creature.CurrentHp = 0;
        }
    }
}
