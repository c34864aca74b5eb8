// Stand-in for the Godot engine, which runs only inside its native host and so not here: nodes in
// a scene tree, one-shot timers, the main loop, and the engine's frame: Step fires the timers that
// are due and calls _Process on every node in the tree; Quit ends the tree, calling _ExitTree.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot
{
    public partial class GodotObject
    {
    }

    public partial class Node : GodotObject
    {
        private readonly List<Node> _children = new();

        public virtual void _Process(double delta)
        {
        }

        public virtual void _ExitTree()
        {
        }

        public void AddChild(Node node) => _children.Add(node);

        /// <summary>This node and all below it, parents first.</summary>
        internal IEnumerable<Node> Walk() => new[] { this }.Concat(_children.ToArray().SelectMany(c => c.Walk()));

        internal void Clear() => _children.Clear();
    }

    public partial class Window : Node
    {
    }

    public partial class MainLoop : GodotObject
    {
    }

    public partial class SceneTreeTimer : GodotObject
    {
        internal double TimeLeft;

        public event Action? Timeout;

        internal void Fire() => Timeout?.Invoke();
    }

    public partial class SceneTree : MainLoop
    {
        private readonly List<SceneTreeTimer> _timers = new();

        /// <summary>The tree made last is the engine's main loop.</summary>
        public SceneTree()
        {
            Engine.MainLoop = this;
        }

        public Window Root { get; } = new();

        public SceneTreeTimer CreateTimer(double timeSec)
        {
            var timer = new SceneTreeTimer { TimeLeft = timeSec };
            lock (_timers) _timers.Add(timer);
            return timer;
        }

        /// <summary>Not a Godot API: one frame of the engine, on the caller's (main) thread.</summary>
        public void Step(double delta)
        {
            SceneTreeTimer[] due;
            lock (_timers)
            {
                foreach (var timer in _timers) timer.TimeLeft -= delta;
                due = _timers.Where(t => t.TimeLeft <= 0).ToArray();
                _timers.RemoveAll(t => t.TimeLeft <= 0);
            }
            foreach (var timer in due) timer.Fire();
            foreach (var node in Root.Walk().ToArray()) node._Process(delta);
        }

        /// <summary>Ends the tree: every node leaves it, children first.</summary>
        public void Quit()
        {
            foreach (var node in Root.Walk().Reverse().ToArray()) node._ExitTree();
            Root.Clear();
        }
    }

    public static class Engine
    {
        internal static MainLoop? MainLoop;

        public static MainLoop GetMainLoop() => MainLoop ?? throw new InvalidOperationException("No main loop.");
    }
}
