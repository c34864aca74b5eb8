/*
 * BepInEx entry point. Awake keeps the logger and starts the UDP server, which routes each message
 * to CommandHandler. Update pushes fetched values and then flushes intercept events. OnDestroy
 * clears the subscription before stopping the server.
 */
using BepInEx;
using BepInEx.Logging;
using UniversalMod.Shared;

namespace LanneTec
{
    [BepInPlugin("com.torvozo.lannetec", "LanneTec", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        internal static ManualLogSource Log;
        private UdpServer _server;

        private void Awake()
        {
            Log = Logger;
            _server = new UdpServer(message => CommandHandler.Handle(message, _server), "lannetec-port", Log.LogInfo, Log.LogWarning);
            _server.Start();
        }

        private void Update()
        {
            CommandHandler.TryPushData(_server);
            MethodInterceptor.TryFlushEvents(_server);
        }

        private void OnDestroy()
        {
            CommandHandler.ClearSubscription();
            _server.Stop();
        }
    }
}
