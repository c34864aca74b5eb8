/*
 * Godot node that drives the bridge from the main loop. Each frame it passes the running server to
 * MethodInterceptor.TryFlushEvents. When it leaves the tree, it clears subscriptions and stops the
 * server, and only logs any failure.
 */
#nullable enable

using System;
using Godot;

namespace QuabeTo
{
    public partial class BridgeRuntimeNode : Node
    {
        public override void _Process(double delta)
        {
            if (Entry.Server is null)
                return;

            MethodInterceptor.TryFlushEvents(Entry.Server);
        }

        public override void _ExitTree()
        {
            try
            {
                CommandHandler.ClearSubscription();
                Entry.Server?.Stop();
            }
            catch (Exception e)
            {
                PluginLog.Error($"BridgeRuntimeNode 退出时清理失败: {e}");
            }
        }

        public BridgeRuntimeNode()
        {
        }
    }
}
