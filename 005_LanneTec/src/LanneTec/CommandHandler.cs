/*
 * Receives JSON commands over UDP and either answers them at once or turns them into a standing
 * subscription that is pushed repeatedly. Subscribe and unsubscribe intercept commands go straight
 * to MethodInterceptor, and its reply is sent back. A fetch-value-by-selector command sends no
 * data itself: it stores one selector, path list and depth under a lock, and each new fetch
 * replaces the previous one. TryPushData, called repeatedly, rate-limits itself, finds and caches
 * the target component through GameObjectFinder, reads every path with ObjectSerializer and sends
 * a response. ClearSubscription stops the pushes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UniversalMod.Shared;

namespace LanneTec
{
    /// <summary>
    /// 指令协议解析 + 组件/字段读取 + 对象缓存
    /// </summary>
    internal static class CommandHandler
    {
        /// <summary>
        /// Commands are matched with ==, so they must equal these strings exactly, case included.
        /// </summary>
        private const string CmdFetchValue = "fetch-value-by-selector";
        private const string CmdSubscribeIntercept = "subscribe-method-intercept";
        private const string CmdUnsubscribeIntercept = "unsubscribe-method-intercept";

        /// <summary>
        /// Once a component has been found for a selector key, later pushes skip the scene search
        /// for that key.
        /// </summary>
        private static readonly ObjectCache Cache = new ObjectCache();
        /// <summary>
        /// Guards the subscription fields as a group, so TryPushData never reads a selector from
        /// one subscription and paths from another; _subscribed is volatile because it is checked
        /// outside the lock.
        /// </summary>
        private static readonly object SubLock = new object();
        private static string _assembly;
        private static string _gameObjectName;
        private static string _componentName;
        private static string _selectorKey;
        private static List<string> _paths;
        /// <summary>
        /// Matches the default that Handle passes to GetInt when maxDepth is absent.
        /// </summary>
        private static int _maxDepth = 2;
        private static volatile bool _subscribed;
        /// <summary>
        /// Milliseconds, taken from Time.realtimeSinceStartup * 1000.
        /// </summary>
        private static float _lastPushTime;
        /// <summary>
        /// One push per 11 ms at most, so about 90 pushes per second (1000 / 11 ≈ 90.9).
        /// </summary>
        private const float MinPushIntervalMs = 11f;
        private static bool _loggedFirstPush;
        /// <summary>
        /// Both not-found warnings share this timestamp, so together they log at most once every 3
        /// seconds.
        /// </summary>
        private static float _lastNotFoundLogTime;

        /// <summary>
        /// A parse failure or an unknown command is only logged and gets no reply; validation
        /// failures in a fetch command do get an error reply.
        /// </summary>
        internal static void Handle(string rawMessage, UdpServer server)
        {
            SimpleJSON.JSONNode root;
            try
            {
                root = JsonHelper.Parse(rawMessage);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[{System.DateTime.Now:HH:mm:ss.fff}] JSON 解析失败: {ex.Message}");
                return;
            }

            string command = JsonHelper.GetString(root, "command");

            if (command == CmdSubscribeIntercept || command == CmdUnsubscribeIntercept)
            {
                var interceptArgs = JsonHelper.GetObject(root, "args");
                string interceptResponse;
                if (command == CmdSubscribeIntercept)
                {
                    interceptResponse = interceptArgs == null
                        ? JsonHelper.BuildError(CmdSubscribeIntercept, "缺少 args")
                        : MethodInterceptor.Subscribe(interceptArgs);
                }
                else
                {
                    interceptResponse = interceptArgs == null
                        ? JsonHelper.BuildError(CmdUnsubscribeIntercept, "缺少 args")
                        : MethodInterceptor.Unsubscribe(interceptArgs);
                }
                // A send failure is logged and not rethrown, so one bad send does not break the
                // caller's receive handling.
                try { server.Send(interceptResponse); }
                catch (Exception ex) { Plugin.Log.LogError($"[{System.DateTime.Now:HH:mm:ss.fff}] 发送拦截响应失败: {ex.Message}"); }
                return;
            }

            if (command != CmdFetchValue)
            {
                Plugin.Log.LogWarning($"[{System.DateTime.Now:HH:mm:ss.fff}] 未知指令: {command}");
                return;
            }

            var args = JsonHelper.GetObject(root, "args");
            if (args == null) { TrySendError(server, CmdFetchValue, "缺少 args"); return; }

            var selector = JsonHelper.GetObject(args, "selector");
            if (selector == null) { TrySendError(server, CmdFetchValue, "缺少 selector"); return; }

            var paths = JsonHelper.GetStringList(args, "paths");
            if (paths == null || paths.Count == 0) { TrySendError(server, CmdFetchValue, "缺少 paths"); return; }

            string gameObjectName = JsonHelper.GetString(selector, "gameObjectName");
            string componentName = JsonHelper.GetString(selector, "componentName");
            if (string.IsNullOrEmpty(gameObjectName)) { TrySendError(server, CmdFetchValue, "缺少 gameObjectName"); return; }
            if (string.IsNullOrEmpty(componentName)) { TrySendError(server, CmdFetchValue, "缺少 componentName"); return; }

            string assembly = JsonHelper.GetString(selector, "assembly");
            int maxDepth = JsonHelper.GetInt(args, "maxDepth", 2);
            string selectorKey = ObjectCache.BuildSelectorKey(assembly, gameObjectName, componentName);

            // Resetting _loggedFirstPush makes the first successful push of the new subscription
            // log again, and _subscribed is set last.
            lock (SubLock)
            {
                _assembly = assembly;
                _gameObjectName = gameObjectName;
                _componentName = componentName;
                _selectorKey = selectorKey;
                _paths = paths;
                _maxDepth = maxDepth;
                _loggedFirstPush = false;
                _subscribed = true;
            }

            Plugin.Log.LogInfo($"[{System.DateTime.Now:HH:mm:ss.fff}] 已订阅推送: {selectorKey}, paths=[{string.Join(", ", paths)}]");
        }

        /// <summary>
        /// Returns silently when nothing is subscribed or there is no server.
        /// </summary>
        internal static void TryPushData(UdpServer server)
        {
            if (!_subscribed || server == null) return;

            float nowMs = Time.realtimeSinceStartup * 1000f;
            // Example: last push at 1000 ms and now 1008 gives 8 < 11, so the call is skipped; at
            // 1011 the gap is 11, which is not less than 11, so it pushes. The timestamp is
            // updated before the lookup, so failed searches are throttled too.
            if (nowMs - _lastPushTime < MinPushIntervalMs) return;
            _lastPushTime = nowMs;

            string selectorKey, gameObjectName, componentName, assembly;
            List<string> paths;
            int maxDepth;
            // The values are copied under the lock and the slow work runs outside it, so Handle is
            // not blocked while values are serialized.
            lock (SubLock)
            {
                selectorKey = _selectorKey;
                gameObjectName = _gameObjectName;
                componentName = _componentName;
                assembly = _assembly;
                paths = _paths;
                maxDepth = _maxDepth;
            }

            try
            {
                var warnings = new List<string>();

                // On a cache miss the scene is searched; only the component is used from a cache
                // hit.
                if (!Cache.TryGet(selectorKey, out GameObject _, out Component cachedComponent, out List<string> _))
                {
                    var gos = FindGameObjects(gameObjectName);
                    if (gos == null || gos.Length == 0)
                    {
                        if (nowMs - _lastNotFoundLogTime > 3000f)
                        {
                            _lastNotFoundLogTime = nowMs;
                            string currentScene = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;
                            Plugin.Log.LogWarning($"[{System.DateTime.Now:HH:mm:ss.fff}] 未找到 GameObject '{gameObjectName}' (scene={currentScene})，等待中...");
                        }
                        return;
                    }

                    // The first object in FindObjectsOfType order is used, and the client is told
                    // that the choice was ambiguous.
                    if (gos.Length > 1)
                        warnings.Add("找到多个名为 '" + gameObjectName + "' 的 GameObject，使用第一个");

                    var go = gos[0];
                    var comp = FindComponent(go, componentName, assembly);
                    if (comp == null)
                    {
                        if (nowMs - _lastNotFoundLogTime > 3000f)
                        {
                            _lastNotFoundLogTime = nowMs;
                            Plugin.Log.LogWarning($"[{System.DateTime.Now:HH:mm:ss.fff}] GameObject '{gameObjectName}' 上未找到组件 '{componentName}'，等待中...");
                        }
                        return;
                    }

                    // The selector is cached only after both the object and the component are
                    // found; until then every allowed push searches again.
                    Cache.Set(selectorKey, go, comp);
                    cachedComponent = comp;
                    Plugin.Log.LogInfo($"[{System.DateTime.Now:HH:mm:ss.fff}] 已找到并缓存组件: {gameObjectName}/{componentName}");
                }

                var results = new SimpleJSON.JSONObject();
                // Each path is read on its own, so a failing path becomes null plus a warning
                // while the other paths are still sent.
                foreach (string path in paths)
                {
                    try
                    {
                        object value = ObjectSerializer.ResolveDeepPath(cachedComponent, path, warnings);
                        results[path] = ObjectSerializer.Serialize(value, maxDepth, warnings, path);
                    }
                    catch (Exception ex)
                    {
                        results[path] = null;
                        warnings.Add("读取路径 '" + path + "' 失败: " + ex.Message);
                    }
                }

                // The warnings list is passed as null when it is empty.
                string response = JsonHelper.BuildResponse(CmdFetchValue, results,
                    warnings.Count > 0 ? warnings : null);
                server.Send(response);
                if (!_loggedFirstPush)
                {
                    _loggedFirstPush = true;
                    Plugin.Log.LogInfo($"[{System.DateTime.Now:HH:mm:ss.fff}] 首次推送数据成功");
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"[{System.DateTime.Now:HH:mm:ss.fff}] 推送数据异常: {ex}");
            }
        }

        /// <summary>
        /// Only the flag is reset; the stored selector and the cache are kept, and a later fetch
        /// command subscribes again.
        /// </summary>
        internal static void ClearSubscription()
        {
            _subscribed = false;
            MethodInterceptor.ClearAll();
            Plugin.Log.LogInfo($"[{System.DateTime.Now:HH:mm:ss.fff}] 已清除推送订阅");
        }

        private static GameObject[] FindGameObjects(string name)
        {
            return GameObjectFinder.Find(name);
        }

        /// <summary>
        /// Takes the first component whose Type.FullName equals componentName, namespace included.
        /// The assembly hint is compared without regard to case against the assembly's simple name
        /// plus ".dll", so hint "Assembly-CSharp.dll" matches types from Assembly-CSharp. An empty
        /// hint accepts any assembly.
        /// </summary>
        private static Component FindComponent(GameObject go, string componentName, string assemblyHint)
        {
            var components = go.GetComponents<Component>();
            for (int i = 0; i < components.Length; i++)
            {
                // GetComponents can return null entries, as for a missing script, and these are
                // skipped.
                if (components[i] == null) continue;
                var type = components[i].GetType();

                if (type.FullName == componentName)
                {
                    if (string.IsNullOrEmpty(assemblyHint) ||
                        string.Equals(type.Assembly.GetName().Name + ".dll", assemblyHint, StringComparison.OrdinalIgnoreCase))
                    {
                        return components[i];
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Sends an error reply for the given command; a send failure is logged rather than thrown.
        /// </summary>
        private static void TrySendError(UdpServer server, string command, string error)
        {
            try { server.Send(JsonHelper.BuildError(command, error)); }
            catch (Exception ex) { Plugin.Log.LogError($"[{System.DateTime.Now:HH:mm:ss.fff}] 发送错误响应失败: {ex.Message}"); }
        }
    }

    /// <summary>
    /// Unity GameObject 选择器: 支持纯名称和 RegExpFullPath(pattern)
    /// </summary>
    internal static class GameObjectFinder
    {
        /// <summary>
        /// Any expression ending in ")" takes this form, because the name group is lazy and the
        /// argument group is greedy. For "RegExpFullPath(^UI/(A|B)$)" the name is "RegExpFullPath"
        /// and the pattern is "^UI/(A|B)$". Only RegExpFullPath is a function: any other name before
        /// the parentheses, as in the "Enemy(Clone)" that Unity gives every instantiated clone, is
        /// part of a plain name.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex FuncPattern =
            new System.Text.RegularExpressions.Regex(
                @"^(.*?)\((.*)\)$",
                System.Text.RegularExpressions.RegexOptions.Singleline);

        /// <summary>
        /// The function form is used only when the name before the parentheses is RegExpFullPath;
        /// any other expression, parentheses included, is compared in full against object names.
        /// FindObjectsOfType returns only active objects, so inactive ones are never found.
        /// </summary>
        internal static GameObject[] Find(string expr)
        {
            var match = FuncPattern.Match(expr);
            if (match.Success)
            {
                string funcName = match.Groups[1].Value;
                string pattern = match.Groups[2].Value;
                if (funcName == "RegExpFullPath")
                    return FindByRegexFullPath(pattern);
            }

            var results = new System.Collections.Generic.List<GameObject>();
            var allGos = UnityEngine.Object.FindObjectsOfType<GameObject>();
            for (int i = 0; i < allGos.Length; i++)
            {
                if (allGos[i].name == expr)
                    results.Add(allGos[i]);
            }
            return results.ToArray();
        }

        /// <summary>
        /// Applies the same rules as Find to one object. Regex.IsMatch is unanchored, so pattern
        /// "UI/A" also matches "Canvas/UI/A/B" unless ^ and $ are given.
        /// </summary>
        internal static bool Matches(GameObject go, string expr)
        {
            if (go == null) return false;

            var match = FuncPattern.Match(expr);
            if (match.Success)
            {
                string funcName = match.Groups[1].Value;
                string pattern = match.Groups[2].Value;
                if (funcName == "RegExpFullPath")
                    return System.Text.RegularExpressions.Regex.IsMatch(GetHierarchyPath(go.transform), pattern);
            }

            return go.name == expr;
        }

        /// <summary>
        /// Walks up the parents to the root and reverses the list. For root "Canvas", child "UI"
        /// and grandchild "A" the result is "Canvas/UI/A", and the scene name is not part of it.
        /// </summary>
        internal static string GetHierarchyPath(Transform t)
        {
            var parts = new System.Collections.Generic.List<string>();
            var cur = t;
            while (cur != null)
            {
                parts.Add(cur.name);
                cur = cur.parent;
            }
            parts.Reverse();
            return string.Join("/", parts);
        }

        private static GameObject[] FindByRegexFullPath(string pattern)
        {
            // The regex is built on every call, and an invalid pattern throws ArgumentException to
            // the caller.
            var regex = new System.Text.RegularExpressions.Regex(pattern);
            var results = new System.Collections.Generic.List<GameObject>();
            var allGos = UnityEngine.Object.FindObjectsOfType<GameObject>();
            for (int i = 0; i < allGos.Length; i++)
            {
                string path = GetHierarchyPath(allGos[i].transform);
                if (regex.IsMatch(path))
                    results.Add(allGos[i]);
            }
            return results.ToArray();
        }
    }
}
