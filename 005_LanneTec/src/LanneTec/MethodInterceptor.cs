/*
 * Lets a remote client watch calls to game methods chosen by type name and method name. Subscribe
 * resolves each target's methods by reflection and gives each method one shared Harmony prefix;
 * every subscription that wants the method adds a PatchBinding to that method's list. When a
 * patched method runs, OnMethodPrefix checks each binding's optional GameObject path and filter
 * rules, then queues an InterceptEvent on the matching subscription. TryFlushEvents later drains a
 * bounded number of events per subscription, serializes their arguments and sends them through the
 * UdpServer. _subscriptions and _patchBindings are shared state guarded by _lock, and a method
 * keeps its prefix only while at least one binding for it remains.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using HarmonyLib;
using SimpleJSON;
using UniversalMod.Shared;
using UnityEngine;

namespace LanneTec
{
    /// <summary>
    /// All members are static, so one set of subscriptions, bindings and patches is shared by every
    /// caller of the class.
    /// </summary>
    internal static class MethodInterceptor
    {
        /// <summary>
        /// Identifies the patches made through _harmony; ClearAll passes it to UnpatchAll.
        /// </summary>
        private const string HarmonyId = "com.torvozo.bridge.intercept";
        private static readonly Harmony _harmony = new Harmony(HarmonyId);
        /// <summary>
        /// Guards _subscriptions and _patchBindings. It is taken both by the command handlers and
        /// by the prefix, which runs on whatever thread calls a patched method.
        /// </summary>
        private static readonly object _lock = new object();
        /// <summary>
        /// Keyed by the id the client sends; a second Subscribe with the same id replaces the first
        /// unless its request text is identical.
        /// </summary>
        private static readonly Dictionary<string, Subscription> _subscriptions = new Dictionary<string, Subscription>();
        /// <summary>
        /// Maps each patched method to the subscriptions bound to it. An entry is present while the
        /// method carries the prefix; once its list empties, the entry is removed and the method is
        /// unpatched.
        /// </summary>
        private static readonly Dictionary<MethodBase, List<PatchBinding>> _patchBindings = new Dictionary<MethodBase, List<PatchBinding>>();
        /// <summary>
        /// Found by its string name, so this must match OnMethodPrefix and the flags must match its
        /// static, non-public declaration.
        /// </summary>
        private static readonly MethodInfo _prefixMethod = typeof(MethodInterceptor).GetMethod("OnMethodPrefix", BindingFlags.Static | BindingFlags.NonPublic);
        /// <summary>
        /// Subscribe answers under this command name, both on success and on error.
        /// </summary>
        private const string CmdSubscribe = "subscribe-method-intercept";
        private const string CmdUnsubscribe = "unsubscribe-method-intercept";
        /// <summary>
        /// Used for normal events and for the overflow notice that replaces an event too large to
        /// send.
        /// </summary>
        private const string CmdEvent = "method-intercept-event";

        // The largest UDP payload over IPv4: 65535 less the 8-byte UDP and 20-byte IP headers.
        private const int MaxUdpBytes = 65507;
        /// <summary>
        /// A single budget for the whole process, shared by all filter warnings. Only ClearAll
        /// resets it.
        /// </summary>
        private const int MaxFilterMismatchLogs = 10;
        /// <summary>
        /// Limits how many lines one LogFilterWarnings call may write, even while the shared budget
        /// is not used up.
        /// </summary>
        private const int MaxFilterWarningsPerEvent = 4;
        /// <summary>
        /// Budget for GameObject path mismatch warnings, also reset only by ClearAll.
        /// </summary>
        private const int MaxPathMismatchLogs = 10;

        // 路径门禁的有界日志状态：防止 prefix 高频命中时
        // gameObjectName mismatch 路径把日志刷爆
        private static int _pathMismatchLogCount;
        /// <summary>
        /// Counts lines written by LogFilterWarnings against MaxFilterMismatchLogs.
        /// </summary>
        private static int _filterMismatchLogCount;

        /// <summary>
        /// 处理订阅请求
        /// </summary>
        internal static string Subscribe(JSONNode args)
        {
            // A missing id is answered with an error whose id field is JSON null.
            string id = JsonHelper.GetString(args, "id");
            if (string.IsNullOrEmpty(id))
            {
                return BuildErrorResponse(CmdSubscribe, null, "缺少 id");
            }

            // The targets array must hold at least one entry. Each entry is validated by
            // ResolveTarget before anything is patched.
            var targets = JsonHelper.GetArray(args, "targets");
            if (targets == null || targets.Count == 0)
            {
                return BuildErrorResponse(CmdSubscribe, id, "缺少 targets");
            }

            // maxDepth is used as given. maxEventsPerFrame is at least 1, so that queued events
            // are always drained.
            int maxDepth = JsonHelper.GetInt(args, "maxDepth", 1);
            int maxEventsPerFrame = Math.Max(1, JsonHelper.GetInt(args, "maxEventsPerFrame", 50));
            // The whole request text is the fingerprint. A repeat of the identical request returns
            // the current method list without repatching, while any change, such as a different
            // maxDepth, makes the subscription rebuild.
            string configurationFingerprint = args.ToString();

            // This early check skips the reflection work for a request that is already active.
            lock (_lock)
            {
                if (_subscriptions.TryGetValue(id, out Subscription existingSubscription)
                    && existingSubscription.ConfigurationFingerprint == configurationFingerprint)
                {
                    return BuildSubscribeOkResponse(
                        id,
                        existingSubscription.PatchedMethods.Select(FormatMethodSignature).ToList());
                }
            }

            // Targets are resolved outside the lock, so patched methods that fire in the meantime
            // do not wait on the assembly scan. The first bad target ends the request, and any
            // existing subscription under this id stays as it was.
            var resolvedTargets = new List<ResolvedTarget>();
            for (int i = 0; i < targets.Count; i++)
            {
                ResolvedTarget target = ResolveTarget(targets[i]);
                if (target.Error != null)
                {
                    return BuildErrorResponse(CmdSubscribe, id, target.Error);
                }
                resolvedTargets.Add(target);
            }

            lock (_lock)
            {
                // The check is repeated because another call could have registered the same id and
                // configuration between the two locks.
                if (_subscriptions.TryGetValue(id, out Subscription currentSubscription)
                    && currentSubscription.ConfigurationFingerprint == configurationFingerprint)
                {
                    return BuildSubscribeOkResponse(
                        id,
                        currentSubscription.PatchedMethods.Select(FormatMethodSignature).ToList());
                }

                // A changed configuration under a known id drops the old bindings first. That can
                // unpatch a method that the new configuration patches again in the loop below.
                bool reactivatedLogicalSubscription = _subscriptions.ContainsKey(id);
                if (reactivatedLogicalSubscription)
                {
                    RemoveSubscriptionBindings(id);
                }

                // The new subscription starts with an empty event queue, so events queued under
                // the old configuration are not delivered.
                var subscription = new Subscription
                {
                    Id = id,
                    ConfigurationFingerprint = configurationFingerprint,
                    MaxDepth = maxDepth,
                    MaxEventsPerFrame = maxEventsPerFrame
                };
                var patchedMethodSignatures = new List<string>();

                foreach (ResolvedTarget target in resolvedTargets)
                {
                    foreach (MethodInfo method in target.Methods)
                    {
                        // Only the first binding for a method triggers Harmony.Patch. Later
                        // subscriptions just join the list, because the single prefix walks all
                        // bindings.
                        if (!_patchBindings.TryGetValue(method, out List<PatchBinding> bindings))
                        {
                            bindings = new List<PatchBinding>();
                            _patchBindings[method] = bindings;

                            try
                            {
                                _harmony.Patch(method, prefix: new HarmonyMethod(_prefixMethod));
                            }
                            catch (Exception ex)
                            {
                                // The empty binding list is taken out again, so that a later
                                // subscribe patches this method afresh instead of finding an entry
                                // with no patch behind it. The subscription is registered first, so
                                // that the cleanup drops the bindings and patches of the methods
                                // patched before this one.
                                _patchBindings.Remove(method);
                                _subscriptions[id] = subscription;
                                RemoveSubscriptionBindings(id);
                                return BuildErrorResponse(CmdSubscribe, id,
                                    $"Patch {method.DeclaringType?.FullName}.{method.Name} 失败: {ex.Message}");
                            }
                        }

                        // If two targets of one subscription resolve to the same method, it gets
                        // two bindings and is listed twice, so a call that passes both gates
                        // queues two events.
                        bindings.Add(new PatchBinding
                        {
                            SubscriptionId = id,
                            GameObjectName = target.GameObjectName,
                            Filters = target.Filters
                        });
                        subscription.PatchedMethods.Add(method);
                        patchedMethodSignatures.Add(FormatMethodSignature(method));
                    }
                }

                // The subscription is registered only after every method is patched, so the prefix
                // cannot find it half-built.
                _subscriptions[id] = subscription;

                // 同一个逻辑订阅刷新配置不会重复输出激活日志。
                if (!reactivatedLogicalSubscription)
                {
                    Plugin.Log.LogInfo($"[{DateTime.Now:HH:mm:ss.fff}] 方法拦截订阅 '{id}' 已激活, {patchedMethodSignatures.Count} 个方法");
                }

                // Lists one signature per binding added, in target order.
                return BuildSubscribeOkResponse(id, patchedMethodSignatures);
            }
        }

        /// <summary>
        /// 取消订阅
        /// </summary>
        internal static string Unsubscribe(JSONNode args)
        {
            // Unsubscribe takes only the id and ignores every other field.
            string id = JsonHelper.GetString(args, "id");
            if (string.IsNullOrEmpty(id))
            {
                return BuildErrorResponse(CmdUnsubscribe, null, "缺少 id");
            }

            lock (_lock)
            {
                // An unknown id is reported as an error and not treated as success.
                if (!_subscriptions.ContainsKey(id))
                {
                    return BuildErrorResponse(CmdUnsubscribe, id, $"订阅 '{id}' 不存在");
                }

                // Unpatches the methods this subscription alone was using and drops its queued
                // events.
                RemoveSubscriptionBindings(id);
                Plugin.Log.LogInfo($"[{DateTime.Now:HH:mm:ss.fff}] 方法拦截订阅 '{id}' 已取消");

                var data = new JSONObject();
                data["id"] = id;
                return JsonHelper.BuildResponse(CmdUnsubscribe, data);
            }
        }

        /// <summary>
        /// 主线程 Update 中调用，发送捕获的方法拦截事件
        /// </summary>
        internal static void TryFlushEvents(UdpServer server)
        {
            // A null server returns with the queues left untouched, so events wait for a later
            // call.
            if (server == null)
            {
                return;
            }

            List<Subscription> subscriptions;
            lock (_lock)
            {
                if (_subscriptions.Count == 0)
                {
                    return;
                }
                // Sending happens outside the lock, using this copied list, so Subscribe and
                // Unsubscribe are not blocked while events are serialized.
                subscriptions = new List<Subscription>(_subscriptions.Values);
            }

            foreach (Subscription subscription in subscriptions)
            {
                int eventsSent = 0;
                // Caps the events sent per subscription per call. For example, with
                // MaxEventsPerFrame 50 and 120 events queued, successive calls send 50, 50 and
                // then 20.
                while (eventsSent < subscription.MaxEventsPerFrame && subscription.EventQueue.TryDequeue(out InterceptEvent evt))
                {
                    var data = new JSONObject();
                    data["id"] = subscription.Id;
                    data["typeName"] = evt.TypeName;
                    data["methodName"] = evt.MethodName;
                    // Static methods and null instances leave InstanceName null, and then the key
                    // is omitted.
                    if (evt.InstanceName != null)
                    {
                        data["instanceName"] = evt.InstanceName;
                    }

                    var argsArray = new JSONArray();
                    if (evt.Args != null)
                    {
                        foreach (object arg in evt.Args)
                        {
                            // Arguments are serialized now, not when the call happened. Because
                            // the stored array is a shallow copy, a mutable argument shows its
                            // state at flush time.
                            argsArray.Add(SerializeArgSafe(arg, subscription.MaxDepth));
                        }
                    }
                    data["args"] = argsArray;

                    string response = JsonHelper.BuildResponse(CmdEvent, data);

                    // 超出 UDP 包大小上限的事件跳过，
                    // 改发错误事件告知宿主，避免 Send 抛 SocketException 卡死 Unity 主线程。
                    int byteCount = Encoding.UTF8.GetByteCount(response);
                    if (byteCount > MaxUdpBytes)
                    {
                        var overflowData = new JSONObject();
                        overflowData["id"] = subscription.Id;
                        overflowData["error"] = $"事件超过 UDP 包大小限制 ({MaxUdpBytes} bytes): {evt.TypeName}.{evt.MethodName}";
                        server.Send(JsonHelper.BuildResponse(CmdEvent, overflowData));
                    }
                    else
                    {
                        server.Send(response);
                    }
                    // An overflow notice counts against MaxEventsPerFrame just like a sent event.
                    eventsSent++;
                }
            }
        }

        /// <summary>
        /// 清除所有订阅
        /// </summary>
        internal static void ClearAll()
        {
            lock (_lock)
            {
                // UnpatchAll with this Harmony id removes every patch owned by the id, including
                // methods that other plugins patched under the same id.
                _harmony.UnpatchAll(HarmonyId);
                // Emptying the bindings makes any prefix call still in flight return early.
                _patchBindings.Clear();

                foreach (var sub in _subscriptions.Values)
                {
                    // Queues are drained before the map is cleared, in case a TryFlushEvents
                    // snapshot still holds these Subscription objects.
                    while (sub.EventQueue.TryDequeue(out _)) { }
                }
                _subscriptions.Clear();
                // Resetting both counters lets warnings be logged again under new subscriptions.
                _pathMismatchLogCount = 0;
                _filterMismatchLogCount = 0;
            }

            Plugin.Log.LogInfo($"[{DateTime.Now:HH:mm:ss.fff}] 已清除所有方法拦截订阅");
        }

        #region Harmony Prefix

        /// <summary>
        /// Harmony Prefix 回调——__originalMethod 由 Harmony 自动注入（避免 StackTrace.GetFrame 开销）
        /// </summary>
        private static void OnMethodPrefix(object[] __args, object __instance, MethodBase __originalMethod)
        {
            // Returns void, so the original method always runs afterwards. Harmony passes null for
            // __instance when the method is static.
            List<PatchBinding> bindings;
            lock (_lock)
            {
                // A call can arrive just after the method lost its last binding, and then nothing
                // is recorded.
                if (!_patchBindings.TryGetValue(__originalMethod, out bindings))
                {
                    return;
                }
                // The list is copied so it can be walked outside the lock while Subscribe or
                // Unsubscribe edit the original.
                bindings = new List<PatchBinding>(bindings);
            }

            // 惰性求值 instanceName / instanceGameObject：仅在处理第一个 binding 时计算一次。
            string instanceName = null;
            GameObject instanceGameObject = null;
            bool goEvaluated = false;

            foreach (PatchBinding binding in bindings)
            {
                if (!goEvaluated)
                {
                    goEvaluated = true;
                    instanceName = GetInstanceName(__instance);
                    if (__instance is Component comp)
                    {
                        // Accessing gameObject on a destroyed Component can throw, and the
                        // exception is swallowed here. instanceGameObject then stays null, and any
                        // binding that needs a path is skipped.
                        try { instanceGameObject = comp.gameObject; } catch { }
                    }
                }

                // A null GameObjectName means the binding has no path gate.
                if (binding.GameObjectName != null)
                {
                    // Static methods and instances that are not Components have no GameObject, so
                    // no binding with a path can match them. Only a mismatch against a real
                    // GameObject is logged.
                    if (instanceGameObject == null || !GameObjectFinder.Matches(instanceGameObject, binding.GameObjectName))
                    {
                        // 路径 mismatch 分支纳入 10 条上限，
                        // 否则 prefix 高频命中时会无限刷日志。
                        if (instanceGameObject != null && _pathMismatchLogCount < MaxPathMismatchLogs)
                        {
                            _pathMismatchLogCount++;
                            Plugin.Log.LogWarning($"[Intercept] 路径不匹配: expected='{binding.GameObjectName}', actual='{GameObjectFinder.GetHierarchyPath(instanceGameObject.transform)}'");
                            if (_pathMismatchLogCount == MaxPathMismatchLogs)
                            {
                                Plugin.Log.LogWarning($"[Intercept] 路径不匹配日志已达 {MaxPathMismatchLogs} 条上限，后续将不再输出");
                            }
                        }
                        continue;
                    }
                }

                // Filters run only after the path gate passes, so filter warnings never come from
                // path mismatches.
                if (MatchesFilters(binding, __instance, __args, __originalMethod))
                {
                    Subscription sub;
                    lock (_lock)
                    {
                        // The subscription may have been removed after the bindings were copied.
                        // In that case the binding is skipped.
                        if (!_subscriptions.TryGetValue(binding.SubscriptionId, out sub))
                        {
                            continue;
                        }
                    }

                    // The queue is concurrent, so this enqueue needs no lock even though
                    // TryFlushEvents dequeues on another thread. Clone copies the argument array,
                    // not the objects it holds.
                    sub.EventQueue.Enqueue(new InterceptEvent
                    {
                        TypeName = __originalMethod.DeclaringType?.FullName,
                        MethodName = __originalMethod.Name,
                        InstanceName = instanceName,
                        Args = __args?.Clone() as object[]
                    });
                }
            }
        }

        #endregion

        #region Type & Method Resolution

        /// <summary>
        /// The expected shape is selector with componentName, optional assembly, gameObjectName and
        /// filters, plus methodName and optional parameterTypes. The first missing or invalid field
        /// ends the check with its error.
        /// </summary>
        private static ResolvedTarget ResolveTarget(JSONNode target)
        {
            JSONNode selector = JsonHelper.GetObject(target, "selector");
            if (selector == null)
            {
                return new ResolvedTarget { Error = "target 缺少 selector" };
            }

            string componentName = JsonHelper.GetString(selector, "componentName");
            if (string.IsNullOrEmpty(componentName))
            {
                return new ResolvedTarget { Error = "selector 缺少 componentName" };
            }

            string methodName = JsonHelper.GetString(target, "methodName");
            if (string.IsNullOrEmpty(methodName))
            {
                return new ResolvedTarget { Error = "target 缺少 methodName" };
            }

            string assembly = JsonHelper.GetString(selector, "assembly");
            string gameObjectName = JsonHelper.GetString(selector, "gameObjectName");
            // One bad filter rule rejects the whole target.
            ParseFiltersResult filterResult = ParseFilters(selector);
            if (filterResult.Error != null)
            {
                return new ResolvedTarget { Error = filterResult.Error };
            }

            // Without parameterTypes, FindMethods returns every overload with that name.
            var parameterTypes = JsonHelper.GetStringList(target, "parameterTypes");

            // componentName must be the type's full name, namespace included, because it goes
            // straight to Assembly.GetType.
            Type type = FindType(componentName, assembly);
            if (type == null)
            {
                return new ResolvedTarget { Error = $"未找到类型 '{componentName}'" + (assembly != null ? $" (assembly={assembly})" : "") };
            }

            var methods = FindMethods(type, methodName, parameterTypes);
            if (methods.Count == 0)
            {
                string paramsSig = parameterTypes != null ? $"({string.Join(", ", parameterTypes)})" : "";
                return new ResolvedTarget { Error = $"未找到方法 '{componentName}.{methodName}{paramsSig}'" };
            }

            return new ResolvedTarget
            {
                Methods = methods,
                GameObjectName = gameObjectName,
                Filters = filterResult.Rules
            };
        }

        /// <summary>
        /// Builds one FilterRule per entry. An absent or empty filters array gives an empty rule
        /// list, which MatchesFilters treats as always matching.
        /// </summary>
        private static ParseFiltersResult ParseFilters(JSONNode selector)
        {
            var filtersArray = JsonHelper.GetArray(selector, "filters");
            if (filtersArray == null || filtersArray.Count == 0)
            {
                return new ParseFiltersResult { Rules = new List<FilterRule>() };
            }

            var rules = new List<FilterRule>();
            for (int i = 0; i < filtersArray.Count; i++)
            {
                JSONNode filter = filtersArray[i];
                if (filter == null)
                {
                    return new ParseFiltersResult { Error = $"selector.filters[{i}] 不能为空" };
                }

                string sourceText = JsonHelper.GetString(filter, "source");
                if (string.IsNullOrEmpty(sourceText))
                {
                    return new ParseFiltersResult { Error = $"selector.filters[{i}] 缺少 source" };
                }

                // An empty path is allowed and means the whole instance or argument is compared;
                // only a missing path is an error.
                string path = JsonHelper.GetString(filter, "path");
                if (path == null)
                {
                    return new ParseFiltersResult { Error = $"selector.filters[{i}] 缺少 path" };
                }

                // The operator is case-sensitive, so "Equals" or "REGEX" are rejected.
                string op = JsonHelper.GetString(filter, "operator");
                if (!string.Equals(op, "equals", StringComparison.Ordinal)
                    && !string.Equals(op, "regex", StringComparison.Ordinal))
                {
                    return new ParseFiltersResult { Error = $"selector.filters[{i}] 仅支持 operator='equals' 或 operator='regex'" };
                }

                // value 仅作为"期望值"承载称谓存在；与 source / path / operator 一致，
                // 缺失视为协议违约（防止 Lua nil 语义被误读为 "equals null"）。
                string expectedValue = JsonHelper.GetString(filter, "value");
                if (expectedValue == null)
                {
                    return new ParseFiltersResult { Error = $"selector.filters[{i}] 缺少 value" };
                }

                var rule = new FilterRule
                {
                    Path = path,
                    Operator = op,
                    ExpectedValue = expectedValue
                };

                // source is compared case-insensitively. For example,
                // {"source":"Arg","argIndex":0,"path":"","operator":"equals","value":"42"} passes
                // when the first argument is the number 42.
                if (string.Equals(sourceText, "instance", StringComparison.OrdinalIgnoreCase))
                {
                    rule.Source = FilterSource.Instance;
                }
                else if (string.Equals(sourceText, "arg", StringComparison.OrdinalIgnoreCase))
                {
                    rule.Source = FilterSource.Arg;
                    // The default of -1 makes a missing argIndex fail the check below.
                    rule.ArgIndex = JsonHelper.GetInt(filter, "argIndex", -1);
                    if (rule.ArgIndex < 0)
                    {
                        return new ParseFiltersResult { Error = $"selector.filters[{i}] 在 source='arg' 时必须提供非负 argIndex" };
                    }
                }
                else
                {
                    return new ParseFiltersResult { Error = $"selector.filters[{i}] source 仅支持 'instance' 或 'arg'" };
                }

                rules.Add(rule);
            }

            return new ParseFiltersResult { Rules = rules };
        }

        /// <summary>
        /// Rules are combined with AND. The first rule that fails stops the check, and later rules
        /// are not evaluated.
        /// </summary>
        private static bool MatchesFilters(PatchBinding binding, object instance, object[] args, MethodBase originalMethod)
        {
            if (binding.Filters == null || binding.Filters.Count == 0)
            {
                return true;
            }

            // Collected for this call only and handed to LogFilterWarnings, which applies the
            // shared budget.
            var warnings = new List<string>();

            for (int i = 0; i < binding.Filters.Count; i++)
            {
                FilterRule rule = binding.Filters[i];
                object actualValue;
                if (!TryResolveFilterValue(rule, instance, args, warnings, out actualValue))
                {
                    // 参数越界 / 路径读取失败也属于过滤未命中，共享过滤日志上限
                    LogFilterWarnings(originalMethod, warnings);
                    return false;
                }

                // equals 按值类型比较（null 与字符串 "null" 等价），
                // regex 仅对字符串值做正则匹配。
                if (!CompareFilterValue(actualValue, rule))
                {
                    warnings.Add($"过滤规则未命中: {rule.Source}.{rule.Path} operator='{rule.Operator}' expected='{rule.ExpectedValue}' actual='{DescribeValue(actualValue)}'");
                    LogFilterWarnings(originalMethod, warnings);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Picks the instance or the indexed argument as the root, then walks rule.Path from it.
        /// </summary>
        private static bool TryResolveFilterValue(FilterRule rule, object instance, object[] args, List<string> warnings, out object value)
        {
            value = null;

            object root;
            if (rule.Source == FilterSource.Instance)
            {
                root = instance;
            }
            else
            {
                if (args == null)
                {
                    warnings.Add($"参数过滤读取失败: arg[{rule.ArgIndex}] 不存在（args 为 null）");
                    return false;
                }
                if (rule.ArgIndex < 0 || rule.ArgIndex >= args.Length)
                {
                    warnings.Add($"参数过滤读取失败: arg[{rule.ArgIndex}] 越界（args.Length={args.Length}）");
                    return false;
                }
                root = args[rule.ArgIndex];
            }

            // path 留空表示对整个目标做匹配
            if (string.IsNullOrEmpty(rule.Path))
            {
                value = root;
                return true;
            }

            var localWarnings = new List<string>();
            // Any warning from the path walk counts as a failure, even if a value came back.
            value = ObjectSerializer.ResolveDeepPath(root, rule.Path, localWarnings);
            if (localWarnings.Count > 0)
            {
                warnings.AddRange(localWarnings);
                return false;
            }

            return true;
        }

        /// <summary>
        /// ParseFilters admits only two operators, so anything other than regex is equals.
        /// </summary>
        private static bool CompareFilterValue(object actualValue, FilterRule rule)
        {
            if (string.Equals(rule.Operator, "regex", StringComparison.Ordinal))
            {
                return CompareRegex(actualValue, rule.ExpectedValue);
            }

            return CompareEquals(actualValue, rule.ExpectedValue);
        }

        /// <summary>
        /// The checks run in order: null, bool, enum, number, string. Any other type, such as a
        /// struct or class, never equals, so a path must reach a simple field.
        /// </summary>
        private static bool CompareEquals(object actualValue, string expectedText)
        {
            if (actualValue == null)
            {
                return expectedText == null || string.Equals(expectedText, "null", StringComparison.OrdinalIgnoreCase);
            }

            // A non-null actual value never matches the text "null". This includes the string
            // "null" itself, because this check runs before the string comparison.
            if (string.Equals(expectedText, "null", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (actualValue is bool b)
            {
                if (!TryParseExpectedBool(expectedText, out bool expected))
                {
                    return false;
                }
                return b == expected;
            }

            if (actualValue.GetType().IsEnum)
            {
                // Enums compare by member name, case-insensitively, so "Idle" matches the value
                // Idle but its numeric value does not.
                return string.Equals(actualValue.ToString(), expectedText, StringComparison.OrdinalIgnoreCase);
            }

            if (TryConvertToDouble(actualValue, out double num))
            {
                if (!double.TryParse(expectedText, NumberStyles.Float, CultureInfo.InvariantCulture, out double expectedNum))
                {
                    return false;
                }
                // The comparison is exact after widening. For example, an int 3 against "3.0"
                // matches, but a float 0.1f widens to 0.100000001490116 and does not match "0.1".
                return num.Equals(expectedNum);
            }

            if (actualValue is string s)
            {
                // Case-insensitive, so "Player" equals "player".
                return string.Equals(s, expectedText, StringComparison.OrdinalIgnoreCase);
            }

            return false;
        }

        /// <summary>
        /// Only string values can match. The pattern is not anchored, so "Play" matches "Player",
        /// and an invalid pattern simply fails on every call without any warning.
        /// </summary>
        private static bool CompareRegex(object actualValue, string pattern)
        {
            if (!(actualValue is string text))
            {
                return false;
            }

            try
            {
                return Regex.IsMatch(text, pattern);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Only "true" and "false", in any letter case, are accepted; "1" or "yes" make the equals
        /// check fail.
        /// </summary>
        private static bool TryParseExpectedBool(string text, out bool value)
        {
            if (string.Equals(text, bool.TrueString, StringComparison.OrdinalIgnoreCase))
            {
                value = true;
                return true;
            }
            if (string.Equals(text, bool.FalseString, StringComparison.OrdinalIgnoreCase))
            {
                value = false;
                return true;
            }

            value = false;
            return false;
        }

        /// <summary>
        /// Covers the built-in numeric types. char is not among them, so char values never match in
        /// CompareEquals. Integers beyond 2^53 lose precision, so 9007199254740993 compares equal
        /// to "9007199254740992".
        /// </summary>
        private static bool TryConvertToDouble(object value, out double number)
        {
            number = 0;
            if (value == null)
            {
                return false;
            }

            switch (value)
            {
                case byte b: number = b; return true;
                case sbyte sb: number = sb; return true;
                case short s: number = s; return true;
                case ushort us: number = us; return true;
                case int i: number = i; return true;
                case uint ui: number = ui; return true;
                case long l: number = l; return true;
                case ulong ul: number = ul; return true;
                case float f: number = f; return true;
                case double d: number = d; return true;
                case decimal m: number = (double)m; return true;
            }

            return false;
        }

        /// <summary>
        /// Formats the actual value for mismatch warnings in the same style the equals check reads
        /// it. Numbers use the invariant culture, so 1.5 shows as "1.5" whatever the locale.
        /// </summary>
        private static string DescribeValue(object value)
        {
            if (value == null)
            {
                return "null";
            }
            if (value is bool b)
            {
                return b ? bool.TrueString : bool.FalseString;
            }
            if (TryConvertToDouble(value, out double num))
            {
                return num.ToString(CultureInfo.InvariantCulture);
            }
            if (value.GetType().IsEnum)
            {
                return value.ToString();
            }
            if (value is string s)
            {
                return s;
            }
            return $"<{value.GetType().Name}>";
        }

        // 参数越界 / 路径读取失败 / 过滤未命中共享 10 条上限，
        // 单次事件最多输出 4 条。
        private static void LogFilterWarnings(MethodBase originalMethod, List<string> warnings)
        {
            // Once the budget is spent, every later call returns here, so the cap notice below is
            // written only once.
            if (warnings == null || warnings.Count == 0 || _filterMismatchLogCount >= MaxFilterMismatchLogs)
            {
                return;
            }

            // For example, with 9 lines already logged and 3 new warnings, one line is written,
            // the count reaches 10 and the cap notice follows.
            int loggedThisInvocation = 0;
            foreach (string warning in warnings)
            {
                if (_filterMismatchLogCount >= MaxFilterMismatchLogs)
                {
                    break;
                }

                if (loggedThisInvocation >= MaxFilterWarningsPerEvent)
                {
                    break;
                }

                _filterMismatchLogCount++;
                loggedThisInvocation++;
                Plugin.Log.LogWarning($"[Intercept] 过滤未命中 {originalMethod.DeclaringType?.FullName}.{originalMethod.Name}: {warning}");
            }

            if (_filterMismatchLogCount == MaxFilterMismatchLogs)
            {
                Plugin.Log.LogWarning($"[Intercept] 过滤未命中日志已达 {MaxFilterMismatchLogs} 条上限，后续将不再输出");
            }
        }

        /// <summary>
        /// The hint is matched against each assembly's simple name plus ".dll", ignoring case, so
        /// "Game.dll" selects an assembly named Game. If that assembly lacks the type, the search
        /// falls back to all assemblies, and the first in load order wins.
        /// </summary>
        private static Type FindType(string fullName, string assemblyHint)
        {
            var assemblies = AppDomain.CurrentDomain.GetAssemblies();

            if (!string.IsNullOrEmpty(assemblyHint))
            {
                foreach (var asm in assemblies)
                {
                    string asmName = asm.GetName().Name + ".dll";
                    if (string.Equals(asmName, assemblyHint, StringComparison.OrdinalIgnoreCase))
                    {
                        var type = asm.GetType(fullName);
                        if (type != null)
                        {
                            return type;
                        }
                    }
                }
            }

            foreach (var asm in assemblies)
            {
                try
                {
                    var type = asm.GetType(fullName);
                    if (type != null)
                    {
                        return type;
                    }
                }
                catch
                {
                    // 某些动态/反射程序集 GetType 可能抛 NotSupportedException，跳过即可
                }
            }

            return null;
        }

        private static List<MethodInfo> FindMethods(Type type, string methodName, List<string> parameterTypeNames)
        {
            const BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

            if (parameterTypeNames == null || parameterTypeNames.Count == 0)
            {
                // Without parameter types, every overload with that name is returned, both
                // instance and static, and all of them get patched. DeclaredOnly is not set, so
                // inherited instance methods are included too, except a base class's private ones.
                return type.GetMethods(flags).Where(method => method.Name == methodName).ToList();
            }

            // Parameter types need full names such as "System.Int32". Type.GetType also accepts
            // assembly-qualified names, but a short alias like "int" resolves to nothing, and then
            // no method is returned.
            var paramTypes = new Type[parameterTypeNames.Count];
            for (int i = 0; i < parameterTypeNames.Count; i++)
            {
                paramTypes[i] = FindType(parameterTypeNames[i], null);
                if (paramTypes[i] == null)
                {
                    paramTypes[i] = Type.GetType(parameterTypeNames[i]);
                }
                if (paramTypes[i] == null)
                {
                    return new List<MethodInfo>();
                }
            }

            // Needs an exact parameter list match, and yields at most one method.
            var method = type.GetMethod(methodName, flags, null, paramTypes, null);
            return method != null ? new List<MethodInfo> { method } : new List<MethodInfo>();
        }

        /// <summary>
        /// Uses short parameter type names, so a method with an int and a float parameter lists as
        /// "(Int32, Single)".
        /// </summary>
        private static string FormatMethodSignature(MethodBase method)
        {
            var parameters = method.GetParameters();
            string paramsStr = string.Join(", ", parameters.Select(p => p.ParameterType.Name));
            return $"{method.DeclaringType?.FullName}.{method.Name}({paramsStr})";
        }

        #endregion

        #region Argument Serialization

        /// <summary>
        /// 序列化单个参数——按 runtime 类型决定策略
        /// </summary>
        private static JSONNode SerializeArgSafe(object arg, int maxDepth)
        {
            // Null arguments become JSON null instead of being dropped, so argument positions stay
            // aligned.
            if (arg == null)
            {
                return JSONNull.CreateOrGet();
            }

            Type runtimeType = arg.GetType();

            // 基元类型直接复用 ObjectSerializer 的处理路径
            if (ObjectSerializer.IsPrimitive(runtimeType))
            {
                // Primitives are serialized at depth 0, since they have no members to walk.
                return ObjectSerializer.Serialize(arg, 0, new List<string>(), "arg");
            }

            // 兜底：万一 IsPrimitive 漏掉 Enum，仍然走纯字符串分支（runtime 类型已知 + Enum.ToString 安全）
            if (runtimeType.IsEnum)
            {
                return new JSONString(arg.ToString());
            }

            // Unity object
            if (arg is UnityEngine.Object uo)
            {
                var obj = new JSONObject();
                obj["__type"] = runtimeType.Name;
                try
                {
                    obj["name"] = uo.name;
                }
                catch
                {
                    obj["name"] = null;
                }
                return obj;
            }

            // 复合类型 / 集合 / GameObject / Component 等走 ObjectSerializer.Serialize
            var warnings = new List<string>();
            // Warnings from the serializer are discarded; only the JSON result is sent.
            return ObjectSerializer.Serialize(arg, maxDepth, warnings, "arg");
        }

        /// <summary>
        /// Components are named by their GameObject's name, and other instances by ToString, which
        /// for a class without an override gives its type name. "&lt;error&gt;" marks a getter or
        /// ToString that threw.
        /// </summary>
        private static string GetInstanceName(object instance)
        {
            if (instance == null)
            {
                return null;
            }
            if (instance is Component comp)
            {
                try { return comp.gameObject.name; } catch { return "<error>"; }
            }
            try { return instance.ToString(); } catch { return "<error>"; }
        }

        #endregion

        #region Internal Helpers

        /// <summary>
        /// One per active id. The prefix fills EventQueue and TryFlushEvents empties it, and
        /// PatchedMethods records one entry per binding so RemoveSubscriptionBindings can find
        /// them.
        /// </summary>
        private sealed class Subscription
        {
            internal string Id;
            internal string ConfigurationFingerprint;
            internal readonly ConcurrentQueue<InterceptEvent> EventQueue = new ConcurrentQueue<InterceptEvent>();
            internal int MaxDepth;
            internal int MaxEventsPerFrame;
            internal readonly List<MethodBase> PatchedMethods = new List<MethodBase>();
        }

        /// <summary>
        /// Ties one subscription to one patched method, carrying the target's path gate and
        /// filters. Bindings made from the same target share one Filters list.
        /// </summary>
        private sealed class PatchBinding
        {
            internal string SubscriptionId;
            internal string GameObjectName;
            internal List<FilterRule> Filters;
        }

        /// <summary>
        /// ArgIndex is used only when Source is Arg.
        /// </summary>
        private sealed class FilterRule
        {
            internal FilterSource Source;
            internal string Path;
            internal int ArgIndex;
            internal string Operator;
            internal string ExpectedValue;
        }

        /// <summary>
        /// Exactly one of Rules and Error is set.
        /// </summary>
        private sealed class ParseFiltersResult
        {
            internal List<FilterRule> Rules;
            internal string Error;
        }

        private enum FilterSource
        {
            Instance,
            Arg
        }

        /// <summary>
        /// A snapshot taken at call time. Args is the cloned array, not the live one.
        /// </summary>
        private struct InterceptEvent
        {
            internal string TypeName;
            internal string MethodName;
            internal string InstanceName;
            internal object[] Args;
        }

        /// <summary>
        /// When Error is set, the other fields stay default and must not be used.
        /// </summary>
        private struct ResolvedTarget
        {
            internal List<MethodInfo> Methods;
            internal string GameObjectName;
            internal List<FilterRule> Filters;
            internal string Error;
        }

        /// <summary>
        /// Callers must already hold _lock. A method is unpatched only when its last binding goes,
        /// so other subscriptions on the same method keep working.
        /// </summary>
        private static void RemoveSubscriptionBindings(string id)
        {
            if (!_subscriptions.TryGetValue(id, out Subscription sub))
            {
                return;
            }

            foreach (MethodBase method in sub.PatchedMethods)
            {
                if (_patchBindings.TryGetValue(method, out List<PatchBinding> bindings))
                {
                    bindings.RemoveAll(b => b.SubscriptionId == id);
                    if (bindings.Count == 0)
                    {
                        _patchBindings.Remove(method);
                        _harmony.Unpatch(method, _prefixMethod);
                    }
                }
            }
            // Events already queued are discarded rather than flushed.
            while (sub.EventQueue.TryDequeue(out _)) { }
            _subscriptions.Remove(id);
        }

        /// <summary>
        /// A null id is written as explicit JSON null, so the id key is always present.
        /// </summary>
        private static string BuildErrorResponse(string command, string id, string error)
        {
            var data = new JSONObject();
            if (id != null)
            {
                data["id"] = id;
            }
            else
            {
                data["id"] = JSONNull.CreateOrGet();
            }
            data["error"] = error;
            return JsonHelper.BuildResponse(command, data);
        }

        /// <summary>
        /// Serves both a new subscription and an unchanged repeat, and lists one signature per
        /// binding, so duplicates can appear.
        /// </summary>
        private static string BuildSubscribeOkResponse(string id, List<string> patchedMethods)
        {
            var data = new JSONObject();
            data["id"] = id;
            var arr = new JSONArray();
            foreach (string m in patchedMethods)
            {
                arr.Add(m);
            }
            data["patchedMethods"] = arr;
            return JsonHelper.BuildResponse(CmdSubscribe, data);
        }

        #endregion
    }
}
