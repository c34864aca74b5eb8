/*
 * Routes each UDP message to the method-intercept commands or to fetch-value-by-selector, and
 * pushes the fetched values back once per frame. Handle parses the JSON and answers intercept
 * requests at once through MethodInterceptor. A valid fetch request is stored in the static
 * selector fields under SubLock. Each stored request replaces the last one, and _subscribed turns
 * pushing on. TryPushData runs from the plugin's frame update: it copies those fields under the
 * same lock, finds matching components, reads each path from the first match and sends one
 * response. ClearSubscription stops the pushes.
 */
using System;
using System.Collections.Generic;
using SimpleJSON;
using UnityEngine;
using UniversalMod.Shared;

namespace SydeLin
{
    /// <summary>
    /// Hands each UDP message to the intercept commands or to fetch-value-by-selector, whose data
    /// is pushed each frame until the next fetch replaces it.
    /// </summary>
    internal static class CommandHandler
    {
        private const string CmdFetchValue = "fetch-value-by-selector";
        private const string CmdSubscribeIntercept = "subscribe-method-intercept";
        private const string CmdUnsubscribeIntercept = "unsubscribe-method-intercept";
        /// <summary>
        /// Pushes are spaced at least 11 ms apart in real time. At 60 fps (about 16.7 ms a frame)
        /// every frame pushes. At 144 fps (about 6.9 ms) a frame at 6.9 ms is skipped and the one
        /// at 13.9 ms pushes, so roughly every other frame sends.
        /// </summary>
        private const float MinPushIntervalMs = 11f;

        /// <summary>
        /// Guards the six selector fields as one group, so a push never mixes parts of an old
        /// request with parts of a new one.
        /// </summary>
        private static readonly object SubLock = new object();
        private static string _assembly;
        private static string _gameObjectName;
        private static string _componentName;
        private static MethodInterceptor.FilterRule[] _filters;
        private static List<string> _paths;
        private static int _maxDepth = 2;
        /// <summary>
        /// Volatile because TryPushData reads it without the lock, and it must see the writes made
        /// by Handle and ClearSubscription.
        /// </summary>
        private static volatile bool _subscribed;
        /// <summary>
        /// Milliseconds since startup, compared against MinPushIntervalMs.
        /// </summary>
        private static float _lastPushTime;
        private static bool _loggedFirstPush;
        /// <summary>
        /// Milliseconds since startup; limits the "not found" warning to one every 3 s.
        /// </summary>
        private static float _lastNotFoundLogTime;

        internal static void Handle(string rawMessage, UdpServer server)
        {
            JSONNode root;
            try
            {
                root = JsonHelper.Parse(rawMessage);
            }
            catch (Exception ex)
            {
                // Unparsable input is only logged: no reply goes back to the sender.
                Plugin.Instance.LogWarn($"[{DateTime.Now:HH:mm:ss.fff}] JSON 解析失败: {ex.Message}");
                return;
            }

            string command = JsonHelper.GetString(root, "command");
            // Intercept commands get an immediate single reply built by MethodInterceptor and
            // leave the fetch subscription untouched.
            if (command == CmdSubscribeIntercept || command == CmdUnsubscribeIntercept)
            {
                var interceptArgs = JsonHelper.GetObject(root, "args");
                string interceptResponse;
                if (interceptArgs == null) interceptResponse = JsonHelper.BuildError(command, "缺少 args");
                else if (command == CmdSubscribeIntercept) interceptResponse = MethodInterceptor.Subscribe(interceptArgs);
                else interceptResponse = MethodInterceptor.Unsubscribe(interceptArgs);
                // A failed send is logged and not rethrown, so one bad reply does not stop message
                // handling.
                try { server.Send(interceptResponse); }
                catch (Exception ex) { Plugin.Instance.LogWarn($"[{DateTime.Now:HH:mm:ss.fff}] 发送拦截响应失败: {ex.Message}"); }
                return;
            }

            // An unknown or missing command is logged with no reply.
            if (command != CmdFetchValue)
            {
                Plugin.Instance.LogWarn($"[{DateTime.Now:HH:mm:ss.fff}] 未知指令: {command}");
                return;
            }

            var args = JsonHelper.GetObject(root, "args");
            // Each check returns before the lock, so a rejected request sends an error and keeps
            // the current subscription running.
            if (args == null) { TrySendError(server, "缺少 args"); return; }

            var selector = JsonHelper.GetObject(args, "selector");
            if (selector == null) { TrySendError(server, "缺少 selector"); return; }

            var paths = JsonHelper.GetStringList(args, "paths");
            if (paths == null || paths.Count == 0) { TrySendError(server, "缺少 paths"); return; }

            string gameObjectName = JsonHelper.GetString(selector, "gameObjectName");
            string componentName = JsonHelper.GetString(selector, "componentName");
            if (string.IsNullOrEmpty(gameObjectName)) { TrySendError(server, "缺少 gameObjectName"); return; }
            if (string.IsNullOrEmpty(componentName)) { TrySendError(server, "缺少 componentName"); return; }

            var filters = MethodInterceptor.ParseFilters(selector);
            // A filter parse error rejects the whole request, not just that filter.
            if (filters.Error != null) { TrySendError(server, filters.Error); return; }

            // The whole selector is replaced at once. Resetting _loggedFirstPush makes the first
            // successful push of the new request log again. _subscribed is set last, after every
            // field is filled.
            lock (SubLock)
            {
                _assembly = JsonHelper.GetString(selector, "assembly");
                _gameObjectName = gameObjectName;
                _componentName = componentName;
                _filters = filters.Rules.ToArray();
                _paths = paths;
                _maxDepth = JsonHelper.GetInt(args, "maxDepth", 2);
                _loggedFirstPush = false;
                _subscribed = true;
            }

            Plugin.Instance.LogInfo($"[{DateTime.Now:HH:mm:ss.fff}] 已订阅推送: {gameObjectName}/{componentName}, paths=[{string.Join(", ", paths)}]");
        }

        internal static void TryPushData(UdpServer server)
        {
            if (!_subscribed || server == null) return;

            // Unity's realtimeSinceStartup is in seconds and is not affected by time scale;
            // multiplying by 1000 gives milliseconds.
            float nowMs = Time.realtimeSinceStartup * 1000f;
            if (nowMs - _lastPushTime < MinPushIntervalMs) return;
            // The time is recorded before the lookup, so a frame that finds nothing or fails still
            // counts toward the interval.
            _lastPushTime = nowMs;

            string gameObjectName, componentName, assembly;
            MethodInterceptor.FilterRule[] filters;
            List<string> paths;
            int maxDepth;
            // Copies the fields under the lock so that the rest of the push works from one
            // consistent request, even if Handle replaces it meanwhile.
            lock (SubLock)
            {
                gameObjectName = _gameObjectName;
                componentName = _componentName;
                assembly = _assembly;
                filters = _filters;
                paths = _paths;
                maxDepth = _maxDepth;
            }

            try
            {
                var warnings = new List<string>();
                // If the type cannot be found, matches stays empty and the not-found path below
                // handles it.
                Type type = MethodInterceptor.FindType(componentName, assembly);
                var matches = new List<UnityEngine.Object>();
                if (type != null)
                {
                    foreach (var candidate in UnityEngine.Object.FindObjectsOfType(type))
                    {
                        // The GameObject has to match the name or RegExpFullPath expression, and
                        // the instance has to pass the selector's filters.
                        if (GameObjectFinder.Matches(GameObjectFinder.TryGetComponentGameObject(candidate), gameObjectName)
                            && MethodInterceptor.MatchesInstanceFilters(filters, candidate))
                        {
                            matches.Add(candidate);
                        }
                    }
                }

                if (matches.Count == 0)
                {
                    // While nothing matches, pushes keep retrying each interval, but the warning
                    // appears at most once every 3 s.
                    if (nowMs - _lastNotFoundLogTime > 3000f)
                    {
                        _lastNotFoundLogTime = nowMs;
                        Plugin.Instance.LogWarn($"[{DateTime.Now:HH:mm:ss.fff}] 未找到 '{gameObjectName}' 上的组件 '{componentName}'，等待中...");
                    }
                    return;
                }

                // Only the first component that FindObjectsOfType returned is read; the rest just
                // add this warning.
                if (matches.Count > 1)
                    warnings.Add("找到多个匹配 '" + gameObjectName + "' 的组件，使用第一个");

                var results = new JSONObject();
                foreach (string path in paths)
                {
                    // A path that throws is set to null and gets a warning, and the remaining
                    // paths are still read.
                    try
                    {
                        object value = ObjectSerializer.ResolveDeepPath(matches[0], path, warnings);
                        results[path] = ObjectSerializer.Serialize(value, maxDepth, warnings, path);
                    }
                    catch (Exception ex)
                    {
                        results[path] = null;
                        warnings.Add("读取路径 '" + path + "' 失败: " + ex.Message);
                    }
                }

                // Every push sends a full snapshot of all paths, not only the values that changed.
                // Warnings are left out when there are none.
                server.Send(JsonHelper.BuildResponse(CmdFetchValue, results, warnings.Count > 0 ? warnings : null));
                if (!_loggedFirstPush)
                {
                    _loggedFirstPush = true;
                    Plugin.Instance.LogInfo($"[{DateTime.Now:HH:mm:ss.fff}] 首次推送数据成功");
                }
            }
            catch (Exception ex)
            {
                // Any other failure, including a failed send, is logged with its stack trace, and
                // the next frame tries again.
                Plugin.Instance.LogWarn($"[{DateTime.Now:HH:mm:ss.fff}] 推送数据异常: {ex}");
            }
        }

        /// <summary>
        /// Stops pushing and clears all intercepts, but leaves the stored selector in place; the
        /// next fetch overwrites it.
        /// </summary>
        internal static void ClearSubscription()
        {
            _subscribed = false;
            MethodInterceptor.ClearAll();
            Plugin.Instance.LogInfo($"[{DateTime.Now:HH:mm:ss.fff}] 已清除推送订阅");
        }

        /// <summary>
        /// Used only by the fetch path, so every error reply carries the fetch-value-by-selector
        /// command.
        /// </summary>
        private static void TrySendError(UdpServer server, string error)
        {
            try { server.Send(JsonHelper.BuildError(CmdFetchValue, error)); }
            catch (Exception ex) { Plugin.Instance.LogWarn($"[{DateTime.Now:HH:mm:ss.fff}] 发送错误响应失败: {ex.Message}"); }
        }
    }
}
