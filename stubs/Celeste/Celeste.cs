// Stand-in for Celeste, the Everest mod loader and XNA, which cannot run here: the module base
// class, the logger, Vector2, and a Player whose Die, ClimbBegin and DashBegin run through every
// hook attached on On.Celeste.Player, with the stand-in's own body innermost.
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Microsoft.Xna.Framework
{
    public struct Vector2
    {
        public float X;
        public float Y;

        public Vector2(float x, float y)
        {
            X = x;
            Y = y;
        }
    }
}

namespace Celeste.Mod
{
    public enum LogLevel
    {
        Verbose,
        Debug,
        Info,
        Warn,
        Error
    }

    public static class Logger
    {
        public static void Log(LogLevel level, string tag, string message) => Console.WriteLine($"[{tag}] {level}: {message}");
    }

    public abstract class EverestModule
    {
        public abstract void Load();

        public abstract void Unload();
    }
}

namespace Celeste
{
    public class PlayerDeadBody
    {
    }

    public class Player
    {
        public bool Dead { get; private set; }

        /// <summary>Gives null when no death happens: the player is already dead.</summary>
        public PlayerDeadBody Die(Vector2 direction, bool evenIfInvincible = false, bool registerDeathInStats = true)
        {
            // The stub's innermost Die only sets Dead and ignores direction, evenIfInvincible and
            // registerDeathInStats, unlike Celeste, which also checks invincibility unless
            // evenIfInvincible is set.
            On.Celeste.Player.orig_Die call = (self, d, e, r) => self.DieBody();
            foreach (var hook in On.Celeste.Player.Attached(On.Celeste.Player.DieHooks))
            {
                var inner = call;
                call = (self, d, e, r) => hook(inner, self, d, e, r);
            }
            return call(this, direction, evenIfInvincible, registerDeathInStats);
        }

        public void ClimbBegin()
        {
            // The stub's own ClimbBegin does nothing, unlike Celeste's, which starts the climb.
            On.Celeste.Player.orig_ClimbBegin call = self => { };
            foreach (var hook in On.Celeste.Player.Attached(On.Celeste.Player.ClimbBeginHooks))
            {
                var inner = call;
                call = self => hook(inner, self);
            }
            call(this);
        }

        public void DashBegin()
        {
            // The stub's own DashBegin does nothing, unlike Celeste's, which sets up the dash.
            On.Celeste.Player.orig_DashBegin call = self => { };
            foreach (var hook in On.Celeste.Player.Attached(On.Celeste.Player.DashBeginHooks))
            {
                var inner = call;
                call = self => hook(inner, self);
            }
            call(this);
        }

        private PlayerDeadBody DieBody()
        {
            if (Dead) return null;
            Dead = true;
            return new PlayerDeadBody();
        }
    }
}

namespace On.Celeste
{
    public static class Player
    {
        public delegate global::Celeste.PlayerDeadBody orig_Die(global::Celeste.Player self, Vector2 direction, bool evenIfInvincible, bool registerDeathInStats);
        public delegate global::Celeste.PlayerDeadBody hook_Die(orig_Die orig, global::Celeste.Player self, Vector2 direction, bool evenIfInvincible, bool registerDeathInStats);
        public delegate void orig_ClimbBegin(global::Celeste.Player self);
        public delegate void hook_ClimbBegin(orig_ClimbBegin orig, global::Celeste.Player self);
        public delegate void orig_DashBegin(global::Celeste.Player self);
        public delegate void hook_DashBegin(orig_DashBegin orig, global::Celeste.Player self);

        internal static readonly List<hook_Die> DieHooks = new();
        internal static readonly List<hook_ClimbBegin> ClimbBeginHooks = new();
        internal static readonly List<hook_DashBegin> DashBeginHooks = new();

        public static event hook_Die Die { add => Add(DieHooks, value); remove => Remove(DieHooks, value); }
        public static event hook_ClimbBegin ClimbBegin { add => Add(ClimbBeginHooks, value); remove => Remove(ClimbBeginHooks, value); }
        public static event hook_DashBegin DashBegin { add => Add(DashBeginHooks, value); remove => Remove(DashBeginHooks, value); }

        private static void Add<THook>(List<THook> hooks, THook hook)
        {
            lock (hooks) hooks.Add(hook);
        }

        private static void Remove<THook>(List<THook> hooks, THook hook)
        {
            lock (hooks) hooks.Remove(hook);
        }

        /// <summary>The hooks attached now; a call wraps the body in each in turn, so the last runs first.</summary>
        internal static THook[] Attached<THook>(List<THook> hooks)
        {
            lock (hooks) return hooks.ToArray();
        }
    }
}
