/*
 * Handles one raw UDP text message. It parses the JSON and reads its command and args, then sends
 * the two intercept commands to MethodInterceptor. It replies through the server with the returned
 * text or with an error, and any other command gets an error reply that names it.
 */
using System;
using System.Text.Json.Nodes;
using MegaCrit.Sts2.Core.Logging;
using UniversalMod.Shared;

namespace QuabeTo
{
    internal static class CommandHandler
    {
        private const string CmdSubscribeIntercept = ProtocolConstants.SubscribeMethodIntercept;
        private const string CmdUnsubscribeIntercept = ProtocolConstants.UnsubscribeMethodIntercept;

        internal static void Handle(string rawMessage, UdpServer server)
        {
            JsonObject request;
            try
            {
                request = Sts2JsonHelper.ParseObject(rawMessage);
            }
            catch (Exception e)
            {
                PluginLog.Warn("JSON 解析失败: " + e.Message);
                // Input that cannot be parsed is logged and dropped with no reply, since there is
                // no command name to build an error from.
                return;
            }

            string command = Sts2JsonHelper.GetString(request, "command");
            JsonObject args = Sts2JsonHelper.GetObject(request, "args");
            PluginLog.Info("收到命令: " + (command ?? "<null>"));

            if (command == CmdSubscribeIntercept)
            {
                // A request without an args object gets an error reply and never reaches
                // MethodInterceptor.
                string resp = args == null ? Sts2JsonHelper.BuildError(CmdSubscribeIntercept, "缺少 args") : MethodInterceptor.Subscribe(args);
                PluginLog.Info("订阅响应: " + resp);
                server.Send(resp);
                return;
            }

            if (command == CmdUnsubscribeIntercept)
            {
                string resp = args == null ? Sts2JsonHelper.BuildError(CmdUnsubscribeIntercept, "缺少 args") : MethodInterceptor.Unsubscribe(args);
                PluginLog.Info("取消订阅响应: " + resp);
                server.Send(resp);
                return;
            }

            // A missing command is reported under the name "unknown".
            string unknown = Sts2JsonHelper.BuildError(command ?? "unknown", "当前最小验证版只支持方法事件订阅");
            PluginLog.Warn("未知命令响应: " + unknown);
            server.Send(unknown);
        }

        internal static void ClearSubscription()
        {
            MethodInterceptor.ClearAll();
        }
    }
}
