/*
 * MelonLoader entry point. At start it opens the UDP server and hands each message to
 * CommandHandler. Every frame it handles pending intercept events, flushes them to the server and
 * then pushes fetched values. On deinitialisation it clears the subscription before stopping the
 * server.
 */
using MelonLoader;
using UniversalMod.Shared;

[assembly: MelonInfo(typeof(SydeLin.Plugin), "SydeLin", "1.0.0", "Torvozo")]

namespace SydeLin
{
    public class Plugin : MelonMod
    {
        internal static Plugin Instance;
        private UdpServer _server;

        public override void OnInitializeMelon()
        {
            Instance = this;
            _server = new UdpServer(message => CommandHandler.Handle(message, _server), "sydelin-port", LogInfo, LogWarn);
            _server.Start();
        }

        public override void OnUpdate()
        {
            MethodInterceptor.ProcessPendingEvents();
            MethodInterceptor.TryFlushEvents(_server);
            CommandHandler.TryPushData(_server);
        }

        public override void OnDeinitializeMelon()
        {
            CommandHandler.ClearSubscription();
            _server.Stop();
        }

        internal void LogInfo(string message) => LoggerInstance.Msg(message);

        internal void LogWarn(string message) => LoggerInstance.Warning(message);
    }
}
