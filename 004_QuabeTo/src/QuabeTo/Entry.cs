/*
 * Mod entry point, called through the ModInitializer attribute. Init sets up method interception
 * with a Harmony instance and starts the UDP server. Each received message reaches CommandHandler
 * on the server's receive thread.
 */
using Godot;
using HarmonyLib;
using MegaCrit.Sts2.Core.Modding;
using UniversalMod.Shared;

namespace QuabeTo
{
    [ModInitializer("Init")]
    public class Entry
    {
        internal static UdpServer? Server { get; private set; }

        public static void Init()
        {
            var harmony = new Harmony("com.torvozo.bridge.sts2");
            MethodInterceptor.Initialize(harmony);

            Server = new UdpServer(
                OnMessageReceived,
                "quabeto-port",
                PluginLog.Info,
                PluginLog.Warn
            );
            Server.Start();
            var tree = (SceneTree)Engine.GetMainLoop();
            // Adding the node from a zero-second timer's Timeout defers it to a later main-loop
            // tick instead of doing it inside Init.
            tree.CreateTimer(0.0).Timeout += () =>
            {
                tree.Root.AddChild(new BridgeRuntimeNode());
            };
            PluginLog.Info("QuabeTo 已启动（最小验证版）");
        }

        private static void OnMessageReceived(string rawMessage)
        {
            if (Server == null) return;
            CommandHandler.Handle(rawMessage, Server);
        }
    }
}
