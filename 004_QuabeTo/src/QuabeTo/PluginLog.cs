/*
 * Prefixes each message with the mod tag and forwards it to the game's logger at info, warning or
 * error level.
 */
using MegaCrit.Sts2.Core.Logging;

namespace QuabeTo;

internal static class PluginLog
{
    internal static void Info(string message) => Log.Info("[QuabeTo] " + message, 2);
    internal static void Warn(string message) => Log.Warn("[QuabeTo] " + message, 2);
    internal static void Error(string message) => Log.Error("[QuabeTo] " + message, 2);
}
