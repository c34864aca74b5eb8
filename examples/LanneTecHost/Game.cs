// The example game: players in a small hierarchy, with fields to fetch and methods to intercept.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Game
{
    /// <summary>
    /// TakeDamage sets Hurt and Heal sets Idle; a fetch gives the state by its name.
    /// </summary>
    public enum PlayerState
    {
        Idle,
        Hurt
    }

    /// <summary>
    /// A nested object to fetch by path. With maxDepth 2, fetching "stats" gives Level, Speed and
    /// Items as an array of strings. The strings come out in full even at depth 0, because scalars
    /// are serialised before the depth limit is checked.
    /// </summary>
    public class PlayerStats
    {
        public int Level = 1;
        public float Speed = 3.5f;
        public List<string> Items = new List<string> { "sword", "shield" };
    }

    public class PlayerController : MonoBehaviour
    {
        public string playerName = "";
        public int health = 100;
        public PlayerState state;
        public PlayerStats stats = new PlayerStats();

        /// <summary>
        /// NoInlining keeps the JIT from inlining the method into its callers, so an intercept on
        /// it sees every call.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TakeDamage(int amount, string source)
        {
            // Health has no bounds: it can drop below zero or rise above 100.
            health -= amount;
            state = PlayerState.Hurt;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Heal(int amount)
        {
            health += amount;
            state = PlayerState.Idle;
        }
    }

    public static class World
    {
        /// <summary>Builds World/Players/Hero and World/Players/Sidekick, each with a PlayerController.</summary>
        public static List<PlayerController> Build()
        {
            var world = new GameObject("World");
            var players = new GameObject("Players");
            // The parenting gives hierarchy paths such as World/Players/Hero, which a
            // RegExpFullPath selector can match.
            players.transform.SetParent(world.transform);
            var result = new List<PlayerController>();
            foreach (string name in new[] { "Hero", "Sidekick" })
            {
                var go = new GameObject(name);
                go.transform.SetParent(players.transform);
                var player = go.AddComponent<PlayerController>();
                player.playerName = name;
                result.Add(player);
            }
            return result;
        }

        /// <summary>"damage NAME AMOUNT" or "heal NAME AMOUNT" calls the named player's method.</summary>
        public static bool Run(List<PlayerController> players, string line)
        {
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Exactly three words are needed. Otherwise player is null and the check below returns
            // before reading words[2]. "damage Hero 10" finds Hero with an amount of 10; "damage
            // Hero" and "damage Nobody 10" both give false.
            PlayerController? player = words.Length == 3 ? players.Find(p => p.playerName == words[1]) : null;
            if (player == null || !int.TryParse(words[2], out int amount)) return false;
            // The verb is case-sensitive; an unknown verb gives false even when the name and
            // amount are valid.
            switch (words[0])
            {
                case "damage": player.TakeDamage(amount, "console"); return true;
                case "heal": player.Heal(amount); return true;
                default: return false;
            }
        }
    }
}
