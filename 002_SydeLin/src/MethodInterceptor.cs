/*
 * Installs Harmony prefixes on methods named in JSON subscription requests and turns each
 * intercepted call into a JSON event that is sent through a UdpServer. Subscribe resolves targets
 * by reflection, trying IL2CPP type-name and assembly-name variants, patches each method once, and
 * records one PatchBinding per subscription and target. RebuildSnapshot copies those bindings,
 * under _lock, into an immutable dictionary that the prefix reads without locking. The prefix
 * queues an event straight into the subscription queue when its binding has no selectors;
 * otherwise it goes into a bounded pending queue that ProcessPendingEvents drains, applying
 * GameObject, filter and path selectors. TryFlushEvents then serializes and sends up to
 * MaxEventsPerFrame events per subscription, and ClearAll unpatches everything and resets the
 * shared state.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using HarmonyLib;
using MelonLoader;
using SimpleJSON;
using UniversalMod.Shared;

namespace SydeLin
{
    /// <summary>
    /// All state is static, so subscriptions are process-wide and one Harmony instance owns every
    /// patch this class installs.
    /// </summary>
    internal static class MethodInterceptor
    {
        /// <summary>
        /// The same id creates _harmony and is passed to UnpatchAll, so ClearAll removes only
        /// patches owned by this instance.
        /// </summary>
        private const string HarmonyId = "com.torvozo.bridge.il2cpp.intercept";
        /// <summary>
        /// These command names tag each response string, so the receiver can tell subscribe
        /// replies, unsubscribe replies and pushed events apart; CmdEvent also tags the oversize
        /// error event.
        /// </summary>
        private const string CmdSubscribe = "subscribe-method-intercept";
        private const string CmdUnsubscribe = "unsubscribe-method-intercept";
        private const string CmdEvent = "method-intercept-event";
        // The largest UDP payload over IPv4: 65535 less the 8-byte UDP and 20-byte IP headers.
        private const int MaxUdpBytes = 65507;
        /// <summary>
        /// _filterMismatchLogCount is shared by LogFilterWarnings and LogEventWarnings, so filter
        /// misses and path warnings together stop logging after this many lines, until ClearAll
        /// resets the counter.
        /// </summary>
        private const int MaxFilterMismatchLogs = 10;
        /// <summary>
        /// Caps the lines logged for a single event, so one noisy event cannot use up the whole
        /// global budget.
        /// </summary>
        private const int MaxFilterWarningsPerEvent = 4;
        /// <summary>
        /// Caps the GameObject path mismatch warnings logged by ProcessPendingEvents; ClearAll
        /// resets the counter.
        /// </summary>
        private const int MaxPathMismatchLogs = 10;
        /// <summary>
        /// Upper bound on _pendingEvents, enforced through _pendingEventCount; deferred events
        /// beyond it are dropped, not queued.
        /// </summary>
        private const int MaxDeferredEvents = 8192;
        /// <summary>
        /// Each ProcessPendingEvents call handles at most this many deferred events, and the rest
        /// wait for later calls.
        /// </summary>
        private const int MaxDeferredEventsPerFrame = 512;
        /// <summary>
        /// _deferredBacklogLogCount counts both dropped-event warnings and processing failures, so
        /// the two kinds share this one cap.
        /// </summary>
        private const int MaxDeferredBacklogLogs = 5;
        private static int _pathMismatchLogCount;
        private static int _filterMismatchLogCount;
        private static int _deferredBacklogLogCount;
        /// <summary>
        /// Tracks the number of items in _pendingEvents with Interlocked, so EnqueueDeferred can
        /// reserve a slot atomically before it enqueues; ProcessPendingEvents decrements it once
        /// per dequeue.
        /// </summary>
        private static int _pendingEventCount;

        private static readonly Harmony _harmony = new Harmony(HarmonyId);
        /// <summary>
        /// Held for every change to _subscriptions and _patchBindings; WarmupIl2CppTypesForMethod
        /// runs inside Subscribe's locked section, so the warmup cache is also touched only under
        /// this lock.
        /// </summary>
        private static readonly object _lock = new object();
        /// <summary>
        /// Keyed by subscription id, with one live subscription per id; a Subscribe with a known id
        /// and a different configuration replaces it.
        /// </summary>
        private static readonly Dictionary<string, Subscription> _subscriptions = new Dictionary<string, Subscription>();
        /// <summary>
        /// A method has an entry exactly while it is patched: the entry is added just before
        /// Harmony.Patch and removed when the patch fails or the method's last binding goes.
        /// </summary>
        private static readonly Dictionary<MethodBase, List<PatchBinding>> _patchBindings = new Dictionary<MethodBase, List<PatchBinding>>();

        /// <summary>
        /// Always replaced as a whole and never changed after it is published, so the prefix can
        /// read it without _lock; volatile makes each new reference visible to threads that run
        /// patched methods.
        /// </summary>
        private static volatile Dictionary<MethodBase, BindingEntry[]> _bindingsSnapshot = new Dictionary<MethodBase, BindingEntry[]>();

        /// <summary>
        /// One subscription's settings plus its outgoing event queue; the prefix and pending events
        /// hold direct references to it, so a replaced or removed subscription is detected through
        /// Active.
        /// </summary>
        private sealed class Subscription
        {
            internal string Id = string.Empty;
            /// <summary>
            /// The full serialized request text; a Subscribe whose text equals this returns the
            /// existing result without repatching, and any textual difference counts as a new
            /// configuration.
            /// </summary>
            internal string ConfigurationFingerprint = string.Empty;
            /// <summary>
            /// Depth passed to ObjectSerializer when arguments and path values for this
            /// subscription are serialized.
            /// </summary>
            internal int MaxDepth;
            internal int MaxEventsPerFrame;
            /// <summary>
            /// Set to false under _lock when the subscription is removed, but read without it by
            /// TryFlushEvents and ProcessPendingEvents, which may still hold a reference to the old
            /// object.
            /// </summary>
            internal volatile bool Active = true;
            /// <summary>
            /// Filled by the prefix and by ProcessPendingEvents and drained by TryFlushEvents,
            /// which may run on different threads, hence a concurrent queue.
            /// </summary>
            internal readonly ConcurrentQueue<InterceptEvent> EventQueue = new ConcurrentQueue<InterceptEvent>();
            /// <summary>
            /// Methods this subscription bound, in binding order; used both for the subscribe reply
            /// and to find bindings to remove. A method matched by two targets appears here twice
            /// and has two bindings.
            /// </summary>
            internal readonly List<MethodBase> PatchedMethods = new List<MethodBase>();
        }

        /// <summary>
        /// Mutable selector record for one target on one method, kept in _patchBindings under
        /// _lock; RebuildSnapshot copies it into a BindingEntry for the prefix.
        /// </summary>
        private sealed class PatchBinding
        {
            internal string SubscriptionId = string.Empty;
            /// <summary>
            /// Null means no GameObject selector; otherwise ProcessPendingEvents requires the
            /// instance's GameObject to match this name.
            /// </summary>
            internal string GameObjectName;
            internal List<FilterRule> Filters = new List<FilterRule>();
            /// <summary>
            /// Null when the target listed no instance paths, since ResolveTarget turns an empty
            /// list into null.
            /// </summary>
            internal string[] InstancePaths;
            internal ArgPathSpec[] ArgPaths = Array.Empty<ArgPathSpec>();
        }

        // Immutable per-method binding entry for hot-path iteration without LINQ/lock.
        private readonly struct BindingEntry
        {
            internal readonly string SubscriptionId;
            internal readonly string GameObjectName;
            internal readonly FilterRule[] Filters;
            internal readonly string[] InstancePaths;
            internal readonly ArgPathSpec[] ArgPaths;
            internal readonly Subscription Subscription;
            internal readonly bool RequiresDeferredProcessing;

            /// <summary>
            /// filters and argPaths must be non-null because their lengths are read here;
            /// RebuildSnapshot and PatchBinding's defaults supply empty arrays, while instancePaths
            /// may be null.
            /// </summary>
            internal BindingEntry(string subId, string goName, FilterRule[] filters, string[] instancePaths, ArgPathSpec[] argPaths, Subscription sub)
            {
                SubscriptionId = subId;
                GameObjectName = goName;
                Filters = filters;
                InstancePaths = instancePaths;
                ArgPaths = argPaths;
                Subscription = sub;
                // Example: a binding with one filter rule gets true and its events go through
                // ProcessPendingEvents; a binding with no name, filters or paths gets false and
                // the prefix queues its events directly.
                RequiresDeferredProcessing = goName != null
                    || filters.Length > 0
                    || (instancePaths != null && instancePaths.Length > 0)
                    || argPaths.Length > 0;
            }
        }

        /// <summary>
        /// Captures everything needed to finish a deferred event later: the live instance, a copy
        /// of the argument array, the binding's selectors, and the Subscription, whose Active flag
        /// reveals a removal in between.
        /// </summary>
        private sealed class PendingInterceptEvent
        {
            internal string TypeName;
            internal string MethodName;
            internal string InstanceName;
            internal object Instance;
            internal object[] Args;
            internal string GameObjectName;
            internal FilterRule[] Filters = Array.Empty<FilterRule>();
            internal string[] InstancePaths;
            internal ArgPathSpec[] ArgPaths = Array.Empty<ArgPathSpec>();
            internal Subscription Subscription;
        }

        // Bindings without GameObject/filter/path selectors are queued directly from the prefix;
        // the others are deferred and evaluated in ProcessPendingEvents.
        private static readonly MethodInfo _prefixMethod =
            typeof(MethodInterceptor).GetMethod(nameof(OnMethodPrefix), BindingFlags.Static | BindingFlags.NonPublic);
        /// <summary>
        /// Bounded to MaxDeferredEvents by the reserve-then-enqueue counting in EnqueueDeferred.
        /// </summary>
        private static readonly ConcurrentQueue<PendingInterceptEvent> _pendingEvents = new ConcurrentQueue<PendingInterceptEvent>();

        // ---------- 公共接口 ----------

        internal static string Subscribe(JSONNode args)
        {
            // Subscribe checks for an identical existing subscription, resolves every target
            // outside _lock, then under the lock rechecks, replaces, patches and publishes a new
            // snapshot; failures come back as error response strings, not exceptions.
            string id = JsonHelper.GetString(args, "id");
            // Without an id the error response carries a JSON null id.
            if (string.IsNullOrEmpty(id)) return BuildErrorResponse(CmdSubscribe, null, "缺少 id");

            JSONArray targets = JsonHelper.GetArray(args, "targets");
            if (targets == null || targets.Count == 0) return BuildErrorResponse(CmdSubscribe, id, "缺少 targets");

            // Default depth 1 when the request omits maxDepth.
            int maxDepth = JsonHelper.GetInt(args, "maxDepth", 1);
            // maxEventsPerFrame defaults to 50 and caps how many queued events TryFlushEvents
            // sends for this subscription per call. It is at least 1, so that queued events are
            // always drained.
            int maxEventsPerFrame = Math.Max(1, JsonHelper.GetInt(args, "maxEventsPerFrame", 50));
            // Taken from the whole args node, so every field, including targets and limits, is
            // part of the identity check.
            string fingerprint = args.ToString();

            lock (_lock)
            {
                // Idempotent retry: an identical request returns the methods already patched and
                // changes nothing.
                if (_subscriptions.TryGetValue(id, out Subscription existing) &&
                    existing.ConfigurationFingerprint == fingerprint)
                {
                    return BuildSubscribeOkResponse(
                        id,
                        existing.PatchedMethods.Select(FormatMethodSignature).ToList());
                }
            }

            // Resolution uses reflection over all loaded assemblies and may load assemblies, so it
            // runs without the lock; the first failing target aborts the call before any state is
            // touched.
            var resolvedTargets = new List<ResolvedTarget>();
            for (int t = 0; t < targets.Count; t++)
            {
                ResolvedTarget resolved = ResolveTarget(targets[t]);
                if (resolved.Error != null) return BuildErrorResponse(CmdSubscribe, id, resolved.Error);
                resolvedTargets.Add(resolved);
            }

            lock (_lock)
            {
                // Another caller may have installed the same configuration between the two locked
                // sections, so the check is repeated before anything is replaced.
                if (_subscriptions.TryGetValue(id, out Subscription replacement) &&
                    replacement.ConfigurationFingerprint == fingerprint)
                {
                    return BuildSubscribeOkResponse(
                        id,
                        replacement.PatchedMethods.Select(FormatMethodSignature).ToList());
                }

                // Replace only after every target resolved successfully. This preserves the previous
                // subscription when a target fails to resolve while making idempotent retries safe; a
                // patch that fails below leaves no subscription under the id.
                bool replaced = _subscriptions.ContainsKey(id);
                // Removing the old bindings may unpatch methods whose last binding belonged to the
                // old subscription; the loop below patches them again if the new configuration
                // still targets them.
                if (replaced) RemoveSubscriptionBindings(id);

                var sub = new Subscription
                {
                    Id = id,
                    ConfigurationFingerprint = fingerprint,
                    MaxDepth = maxDepth,
                    MaxEventsPerFrame = maxEventsPerFrame
                };

                var patchedList = new List<string>();

                foreach (var target in resolvedTargets)
                {
                    // Methods is null only in error results, which the resolution loop has already
                    // rejected.
                    if (target.Methods == null) continue;
                    foreach (var method in target.Methods)
                    {
                        // Only the first binding for a method installs the Harmony patch; later
                        // subscriptions share that single prefix and only add a binding.
                        if (!_patchBindings.TryGetValue(method, out List<PatchBinding> bindings))
                        {
                            bindings = new List<PatchBinding>();
                            _patchBindings[method] = bindings;
                            // Runs before Patch, so the method's IL2CPP types are initialised on
                            // this thread before the prefix can first fire.
                            WarmupIl2CppTypesForMethod(method);

                            try
                            {
                                _harmony.Patch(method, prefix: new HarmonyMethod(_prefixMethod));
                            }
                            catch (Exception ex)
                            {
                                // The empty binding list created just above is removed so that a
                                // later Subscribe for this method tries to patch it again. The new
                                // subscription is registered first, so that the cleanup finds it and
                                // drops the bindings and patches of the methods patched before this one.
                                _patchBindings.Remove(method);
                                _subscriptions[id] = sub;
                                RemoveSubscriptionBindings(id);
                                // Publishes the reduced binding set, so the prefix stops seeing
                                // bindings that were just removed.
                                RebuildSnapshot();
                                return BuildErrorResponse(CmdSubscribe, id,
                                    $"Patch {method.DeclaringType?.FullName}.{method.Name} 失败: {ex.Message}");
                            }
                        }

                        // ParseFilters and ParseArgPathSpecs return empty collections on success;
                        // the null fallbacks keep the non-null contract that BindingEntry relies
                        // on.
                        bindings.Add(new PatchBinding
                        {
                            SubscriptionId = id,
                            GameObjectName = target.GameObjectName,
                            Filters = target.Filters ?? new List<FilterRule>(),
                            InstancePaths = target.InstancePaths,
                            ArgPaths = target.ArgPaths ?? Array.Empty<ArgPathSpec>()
                        });

                        sub.PatchedMethods.Add(method);
                        patchedList.Add(FormatMethodSignature(method));
                    }
                }

                // The subscription becomes visible only after every patch succeeded;
                // RebuildSnapshot skips bindings whose id is not in _subscriptions, so this order
                // matters.
                _subscriptions[id] = sub;
                RebuildSnapshot();
                // Only a new id is logged; a replacement is silent.
                if (!replaced) Plugin.Instance.LogInfo($"[{DateTime.Now:HH:mm:ss.fff}] 方法拦截订阅 '{id}' 已激活, {patchedList.Count} 个方法");
                return BuildSubscribeOkResponse(id, patchedList);
            }
        }

        /// <summary>
        /// Removes the subscription's bindings, unpatches methods left without any binding, drops
        /// its queued events and publishes a new snapshot; an unknown id yields an error response.
        /// </summary>
        internal static string Unsubscribe(JSONNode args)
        {
            string id = JsonHelper.GetString(args, "id");
            if (string.IsNullOrEmpty(id)) return BuildErrorResponse(CmdUnsubscribe, null, "缺少 id");

            lock (_lock)
            {
                if (!_subscriptions.ContainsKey(id))
                {
                    return BuildErrorResponse(CmdUnsubscribe, id, $"订阅 '{id}' 不存在");
                }

                RemoveSubscriptionBindings(id);
                // Must follow the removal so the prefix stops queueing events for this id.
                RebuildSnapshot();
                Plugin.Instance.LogInfo($"[{DateTime.Now:HH:mm:ss.fff}] 方法拦截订阅 '{id}' 已取消");
            }
            var jData = new JSONObject { ["id"] = id };
            return JsonHelper.BuildResponse(CmdUnsubscribe, jData);
        }

        /// <summary>
        /// Takes a copy of the subscriptions under _lock and sends outside it, so the network sends
        /// never hold the lock that Subscribe and Unsubscribe need.
        /// </summary>
        internal static void TryFlushEvents(UdpServer server)
        {
            if (server == null) return;
            List<Subscription> subs;
            lock (_lock)
            {
                if (_subscriptions.Count == 0) return;
                subs = new List<Subscription>(_subscriptions.Values);
            }
            foreach (var sub in subs)
            {
                // A subscription removed after the copy was taken has Active false and is skipped,
                // and its queue was already drained.
                if (!sub.Active) continue;
                int count = 0;
                // Example: with MaxEventsPerFrame 50 and 120 events queued, this call sends 50,
                // and the remaining 70 go out over the next two calls.
                while (count < sub.MaxEventsPerFrame && sub.EventQueue.TryDequeue(out InterceptEvent evt))
                {
                    var eventData = new JSONObject
                    {
                        ["id"] = sub.Id,
                        ["typeName"] = evt.TypeName,
                        ["methodName"] = evt.MethodName,
                    };
                    // These keys appear only when set: instanceName is null for static methods,
                    // and the two path results exist only for events that went through
                    // ProcessPendingEvents.
                    if (evt.InstanceName != null) eventData["instanceName"] = evt.InstanceName;
                    if (evt.InstanceValues != null) eventData["instance"] = evt.InstanceValues;
                    if (evt.ArgScopes != null) eventData["argScopes"] = evt.ArgScopes;

                    var argsNode = new JSONArray();
                    if (evt.Args != null)
                    {
                        foreach (var arg in evt.Args)
                        {
                            // Serialization happens here at flush time, so reference-type
                            // arguments show their state when flushed, not when the call was made.
                            argsNode.Add(SerializeArgSafe(arg, sub.MaxDepth));
                        }
                    }
                    eventData["args"] = argsNode;

                    string eventMessage = JsonHelper.BuildResponse(CmdEvent, eventData, null);
                    // The size check measures UTF-8 bytes, not characters, because the limit
                    // applies to the encoded datagram. An oversized event is replaced by an error
                    // event that names the method, so the controller still learns that the call
                    // happened.
                    if (Encoding.UTF8.GetByteCount(eventMessage) > MaxUdpBytes)
                    {
                        var fallback = new JSONObject
                        {
                            ["id"] = sub.Id,
                            ["error"] = $"事件超过 UDP 包大小限制 ({MaxUdpBytes} bytes): {evt.TypeName}.{evt.MethodName}"
                        };
                        // The fallback event keeps the subscription id, so the receiver can still
                        // route it.
                        server.Send(JsonHelper.BuildResponse(CmdEvent, fallback, null));
                    }
                    else
                    {
                        server.Send(eventMessage);
                    }
                    // Oversize events count toward the per-call limit like any other.
                    count++;
                }
            }
        }

        /// <summary>
        /// Unpatches every method, deactivates and empties every subscription, discards pending
        /// events and resets all log caps, so warnings are logged again afterwards.
        /// </summary>
        internal static void ClearAll()
        {
            lock (_lock)
            {
                _harmony.UnpatchAll(HarmonyId);
                _patchBindings.Clear();
                foreach (var sub in _subscriptions.Values)
                {
                    // Deactivating before draining makes any thread that still holds this
                    // Subscription, such as a flush in progress, stop sending for it.
                    sub.Active = false;
                    while (sub.EventQueue.TryDequeue(out _)) { }
                }
                _subscriptions.Clear();
                while (_pendingEvents.TryDequeue(out _)) { }
                // Reset only after the pending queue is drained, so the counter matches the now
                // empty queue.
                _pendingEventCount = 0;
                _pathMismatchLogCount = 0;
                _filterMismatchLogCount = 0;
                _deferredBacklogLogCount = 0;
                // Both maps are empty here, so an empty snapshot is published directly instead of
                // calling RebuildSnapshot.
                _bindingsSnapshot = new Dictionary<MethodBase, BindingEntry[]>();
            }
            Plugin.Instance.LogInfo($"[{DateTime.Now:HH:mm:ss.fff}] 已清除所有方法拦截订阅");
        }

        // ---------- Harmony Prefix ----------

        private static void OnMethodPrefix(object[] __args, object __instance, MethodBase __originalMethod)
        {
            // One shared prefix serves every patched method; Harmony fills __args, __instance and
            // __originalMethod by parameter name, and the bindings are looked up by the original
            // method. It returns void, so the original method always runs afterwards.
            if (!_bindingsSnapshot.TryGetValue(__originalMethod, out var entries) || entries.Length == 0) return;

            string instanceName = null;
            bool nameCaptured = false;
            for (int i = 0; i < entries.Length; i++)
            {
                var entry = entries[i];
                // The instance name is computed once per call, at the first entry, and shared by
                // all entries for that call.
                if (!nameCaptured)
                {
                    nameCaptured = true;
                    instanceName = GetInstanceName(__instance);
                }

                // Any selector means the event must be evaluated later in ProcessPendingEvents,
                // not here inside the game's call.
                if (entry.RequiresDeferredProcessing)
                {
                    EnqueueDeferred(new PendingInterceptEvent
                    {
                        TypeName = __originalMethod.DeclaringType?.FullName,
                        MethodName = __originalMethod.Name,
                        InstanceName = instanceName,
                        Instance = __instance,
                        Args = __args == null ? null : (object[])__args.Clone(),
                        GameObjectName = entry.GameObjectName,
                        Filters = entry.Filters,
                        InstancePaths = entry.InstancePaths,
                        ArgPaths = entry.ArgPaths,
                        Subscription = entry.Subscription
                    });
                    continue;
                }

                // Fast path: with no selectors to evaluate, the event goes straight into the
                // subscription's queue.
                entry.Subscription.EventQueue.Enqueue(new InterceptEvent
                {
                    TypeName = __originalMethod.DeclaringType?.FullName,
                    MethodName = __originalMethod.Name,
                    InstanceName = instanceName,
                    Args = __args == null ? null : (object[])__args.Clone()
                });
            }
        }

        private static void EnqueueDeferred(PendingInterceptEvent pending)
        {
            // Reserve-then-check: the counter is raised first and lowered again if over the cap.
            // Example: with 8192 events pending, the increment yields 8193, so it is undone back
            // to 8192 and the event is dropped.
            if (Interlocked.Increment(ref _pendingEventCount) > MaxDeferredEvents)
            {
                Interlocked.Decrement(ref _pendingEventCount);
                // Dropped events are logged at most MaxDeferredBacklogLogs times, a budget shared
                // with processing failures, until ClearAll resets it.
                if (_deferredBacklogLogCount < MaxDeferredBacklogLogs)
                {
                    _deferredBacklogLogCount++;
                    Plugin.Instance.LogWarn($"[Intercept] 主线程事件队列已满（>{MaxDeferredEvents}），丢弃事件 {pending.TypeName}.{pending.MethodName}");
                }
                return;
            }
            _pendingEvents.Enqueue(pending);
        }

        internal static void ProcessPendingEvents()
        {
            // Handles at most MaxDeferredEventsPerFrame events per call and returns early once the
            // queue is empty; every dequeued event decrements the counter, even when it is then
            // skipped.
            for (int i = 0; i < MaxDeferredEventsPerFrame; i++)
            {
                if (!_pendingEvents.TryDequeue(out PendingInterceptEvent pending)) return;
                Interlocked.Decrement(ref _pendingEventCount);

                try
                {
                    Subscription sub = pending.Subscription;
                    // Events queued for a removed or replaced subscription are dropped here,
                    // because the old Subscription object has Active false.
                    if (sub == null || !sub.Active) continue;

                    var warnings = new List<string>();
                    if (pending.GameObjectName != null)
                    {
                        // A null GameObject, for example for a static method, counts as a
                        // non-match and is not logged; only an actual path mismatch is logged,
                        // with the real hierarchy path.
                        object go = GameObjectFinder.TryGetComponentGameObject(pending.Instance);
                        if (go == null || !GameObjectFinder.Matches(go, pending.GameObjectName))
                        {
                            if (go != null && _pathMismatchLogCount < MaxPathMismatchLogs)
                            {
                                _pathMismatchLogCount++;
                                Plugin.Instance.LogWarn($"[Intercept] 路径不匹配: expected='{pending.GameObjectName}', actual='{GameObjectFinder.GetHierarchyPath(go)}'");
                                // The notice that the cap was reached is logged once, on the
                                // warning that reaches it.
                                if (_pathMismatchLogCount == MaxPathMismatchLogs)
                                {
                                    Plugin.Instance.LogWarn($"[Intercept] 路径不匹配日志已达 {MaxPathMismatchLogs} 条上限，后续将不再输出");
                                }
                            }
                            continue;
                        }
                    }

                    // No original method is passed, so LogFilterWarnings labels these misses as
                    // deferred.
                    if (!MatchesFilters(pending.Filters, pending.Instance, pending.Args, null)) continue;

                    // Path failures do not drop the event: the failing path gets a JSON null value
                    // and a warning, and the event is still queued.
                    JSONObject instanceValues = ExtractPathValues(
                        pending.Instance, pending.InstancePaths, sub.MaxDepth, warnings);
                    JSONObject argScopes = ExtractArgPathValues(
                        pending.Args, pending.ArgPaths, sub.MaxDepth, warnings);
                    if (warnings.Count > 0)
                    {
                        LogEventWarnings(pending.TypeName, pending.MethodName, warnings);
                    }

                    sub.EventQueue.Enqueue(new InterceptEvent
                    {
                        TypeName = pending.TypeName,
                        MethodName = pending.MethodName,
                        InstanceName = pending.InstanceName,
                        Args = pending.Args,
                        InstanceValues = instanceValues,
                        ArgScopes = argScopes
                    });
                }
                catch (Exception ex)
                {
                    // A failure drops only this event; the loop goes on with the next one, and the
                    // failure is logged within the shared backlog cap.
                    if (_deferredBacklogLogCount < MaxDeferredBacklogLogs)
                    {
                        _deferredBacklogLogCount++;
                        Plugin.Instance.LogWarn($"[Intercept] 主线程事件处理失败 {pending.TypeName}.{pending.MethodName}: {ex.Message}");
                    }
                }
            }
        }

        private static JSONObject ExtractPathValues(object root, string[] paths, int maxDepth, List<string> warnings)
        {
            // Returning null, rather than an empty object, makes TryFlushEvents leave the key out
            // of the event.
            if (root == null || paths == null || paths.Length == 0) return null;

            var values = new JSONObject();
            foreach (var path in paths)
            {
                try
                {
                    // Example: paths ["hp","pos.x"] produce {"hp":...,"pos.x":...}, each key being
                    // the path text and each value serialized to the subscription's depth.
                    object value = ObjectSerializer.ResolveDeepPath(root, path, warnings);
                    values[path] = ObjectSerializer.Serialize(value, maxDepth, warnings, path);
                }
                catch (Exception ex)
                {
                    values[path] = JSONNull.CreateOrGet();
                    warnings.Add($"读取路径 '{path}' 失败: {ex.Message}");
                }
            }
            return values;
        }

        private static JSONObject ExtractArgPathValues(object[] args, ArgPathSpec[] specs, int maxDepth, List<string> warnings)
        {
            if (args == null || specs == null || specs.Length == 0) return null;

            var scopes = new JSONObject();
            foreach (var spec in specs)
            {
                // A spec whose argIndex is past the call's actual arguments is skipped silently,
                // not reported as an error.
                if (spec.ArgIndex < 0 || spec.ArgIndex >= args.Length) continue;
                var values = ExtractPathValues(args[spec.ArgIndex], spec.Paths, maxDepth, warnings);
                if (values != null)
                {
                    // Keys are argument indexes as invariant digits, so argIndex 2 becomes the key
                    // "2" on every locale.
                    scopes[spec.ArgIndex.ToString(System.Globalization.CultureInfo.InvariantCulture)] = values;
                }
            }
            // null when no spec yielded values, so the argScopes key is left out.
            return scopes.Count > 0 ? scopes : null;
        }

        private static void LogEventWarnings(string typeName, string methodName, List<string> warnings)
        {
            // Shares _filterMismatchLogCount with LogFilterWarnings. Example: with the counter at
            // 8 and 6 warnings, two lines are logged and the global cap then stops the rest.
            if (_filterMismatchLogCount >= MaxFilterMismatchLogs) return;
            int eventLogged = 0;
            foreach (string warning in warnings)
            {
                if (_filterMismatchLogCount >= MaxFilterMismatchLogs) break;
                if (eventLogged >= MaxFilterWarningsPerEvent) return;
                _filterMismatchLogCount++;
                eventLogged++;
                Plugin.Instance.LogWarn($"[Intercept] {typeName}.{methodName}: {warning}");
            }
        }

        // Pre-initialise IL2CPP wrapper types on the subscribe thread so the Harmony prefix
        // doesn't hit an uninitialised Il2Cpp class-pointer store.
        private static readonly HashSet<Type> _warmedUpTypes = new HashSet<Type>();
        /// <summary>
        /// Resolved once, even when not found, so a failed lookup is not repeated for every type.
        /// </summary>
        private static Type _il2cppClassPointerStoreType;
        private static bool _il2cppStoreResolved;

        /// <summary>
        /// Warms the declaring type, the return type (constructors have none, hence the MethodInfo
        /// check) and every parameter type; exceptions are logged and swallowed, so a warmup
        /// failure never stops the patch.
        /// </summary>
        private static void WarmupIl2CppTypesForMethod(MethodBase method)
        {
            try
            {
                WarmupIl2CppType(method.DeclaringType);
                var mi = method as MethodInfo;
                if (mi != null) WarmupIl2CppType(mi.ReturnType);
                foreach (var param in method.GetParameters())
                {
                    WarmupIl2CppType(param.ParameterType);
                }
            }
            catch (Exception ex)
            {
                Plugin.Instance.LogWarn($"[Warmup] {method.DeclaringType?.FullName}.{method.Name}: {ex.Message}");
            }
        }

        private static void WarmupIl2CppType(Type type)
        {
            if (type == null || type == typeof(void)) return;
            // A by-ref or pointer parameter is unwrapped, so ref Foo warms Foo itself.
            if (type.IsByRef || type.IsPointer) type = type.GetElementType();
            if (type == null || type.IsPrimitive || type == typeof(string) || type == typeof(object)) return;
            if (!IsIl2CppWrapper(type)) return;
            // Each type is warmed once; the cache also ends recursion through declaring types.
            if (!_warmedUpTypes.Add(type)) return;

            // Forces the wrapper type's static constructor to run now.
            try { System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(type.TypeHandle); }
            catch (Exception ex) { Plugin.Instance.LogWarn($"[Warmup] RunClassConstructor {type.FullName}: {ex.Message}"); }

            try
            {
                if (!_il2cppStoreResolved)
                {
                    _il2cppStoreResolved = true;
                    // Two possible full names of the generic class are tried, and the first one
                    // found is used.
                    _il2cppClassPointerStoreType =
                        Type.GetType("Il2CppInterop.Runtime.Il2CppClassPointerStore`1, Il2CppInterop.Runtime")
                        ?? Type.GetType("Il2CppInterop.Runtime.Runtime.Il2CppClassPointerStore`1, Il2CppInterop.Runtime");
                    if (_il2cppClassPointerStoreType == null)
                        Plugin.Instance.LogWarn("[Warmup] 未能定位 Il2CppInterop.Runtime.Il2CppClassPointerStore，nested type 场景可能仍会 NRE");
                }

                if (_il2cppClassPointerStoreType != null)
                {
                    var generic = _il2cppClassPointerStoreType.MakeGenericType(type);
                    var field = generic.GetField("NativeClassPtr", BindingFlags.Public | BindingFlags.Static);
                    // Reading the static field of the closed generic type forces that type's
                    // static initialisation for this wrapper type.
                    field?.GetValue(null);
                }
            }
            catch (Exception ex) { Plugin.Instance.LogWarn($"[Warmup] Il2CppClassPointerStore {type.FullName}: {ex.Message}"); }

            // Nested types also warm their enclosing types, recursively.
            if (type.DeclaringType != null && type.DeclaringType != type) WarmupIl2CppType(type.DeclaringType);
        }

        /// <summary>
        /// Called with _lock held after every change to _patchBindings or _subscriptions; it builds
        /// a fresh dictionary and publishes it with one reference assignment, so the prefix sees
        /// either the old or the new set, never a mix.
        /// </summary>
        private static void RebuildSnapshot()
        {
            var snap = new Dictionary<MethodBase, BindingEntry[]>(_patchBindings.Count);
            foreach (var kvp in _patchBindings)
            {
                var list = kvp.Value;
                var entries = new BindingEntry[list.Count];
                int valid = 0;
                for (int i = 0; i < list.Count; i++)
                {
                    var pb = list[i];
                    // Bindings whose subscription id is no longer registered are left out, and a
                    // method with no live bindings gets no snapshot entry at all.
                    if (_subscriptions.TryGetValue(pb.SubscriptionId, out Subscription sub))
                    {
                        // Copying the list makes the snapshot independent of later changes to the
                        // PatchBinding; empty filters share Array.Empty.
                        var filters = pb.Filters.Count == 0 ? Array.Empty<FilterRule>() : pb.Filters.ToArray();
                        entries[valid++] = new BindingEntry(
                            pb.SubscriptionId, pb.GameObjectName,
                            filters, pb.InstancePaths, pb.ArgPaths, sub);
                    }
                }

                // Example: 3 bindings with 1 orphan gives valid = 2, so the first two entries are
                // copied into a length-2 array.
                if (valid == entries.Length)
                {
                    snap[kvp.Key] = entries;
                }
                else if (valid > 0)
                {
                    var trimmed = new BindingEntry[valid];
                    Array.Copy(entries, trimmed, valid);
                    snap[kvp.Key] = trimmed;
                }
            }
            _bindingsSnapshot = snap;
        }

        // ---------- 解析与反射 ----------

        private static ResolvedTarget ResolveTarget(JSONNode target)
        {
            // A target needs a selector object and a methodName; without selector.componentName
            // every game assembly is searched by name and parameter types, otherwise one resolved
            // type is searched. Error messages list candidates so the request can be corrected.
            JSONNode selector = JsonHelper.GetObject(target, "selector");
            if (selector == null) return new ResolvedTarget { Error = "target 缺少 selector" };

            string componentName = JsonHelper.GetString(selector, "componentName");
            string methodName = JsonHelper.GetString(target, "methodName");
            if (string.IsNullOrEmpty(methodName)) return new ResolvedTarget { Error = "target 缺少 methodName" };

            string assemblyHint = JsonHelper.GetString(selector, "assembly");
            string gameObjectName = JsonHelper.GetString(selector, "gameObjectName");
            ParseFiltersResult filtersResult = ParseFilters(selector);
            if (filtersResult.Error != null)
            {
                return new ResolvedTarget { Error = filtersResult.Error };
            }

            var parameterTypes = JsonHelper.GetStringList(target, "parameterTypes");
            var instancePaths = JsonHelper.GetStringList(target, "instancePaths");
            // An empty list is treated as absent, so BindingEntry does not treat it as a selector.
            if (instancePaths != null && instancePaths.Count == 0) instancePaths = null;
            ParseArgPathsResult argPathsResult = ParseArgPathSpecs(target);
            if (argPathsResult.Error != null)
            {
                return new ResolvedTarget { Error = argPathsResult.Error };
            }

            List<MethodInfo> methods;

            if (string.IsNullOrEmpty(componentName))
            {
                methods = FindMethodsBySignature(methodName, parameterTypes, assemblyHint);
                if (methods.Count == 0)
                {
                    // Example: parameterTypes ["System.Int32","System.String"] add "(System.Int32,
                    // System.String)" to the message; without parameterTypes nothing is added.
                    string parmDesc = parameterTypes != null ? "(" + string.Join(", ", parameterTypes) + ")" : "";
                    string sameName = DescribeSameNameCandidatesGlobal(methodName, assemblyHint);
                    return new ResolvedTarget
                    {
                        Error = $"未在任何类型中找到方法签名 '{methodName}{parmDesc}'" + (assemblyHint != null ? $" (assembly={assemblyHint})" : "") + sameName
                    };
                }
            }
            else
            {
                Type type = FindType(componentName, assemblyHint);
                if (type == null)
                {
                    // The error lists every type name variant that was tried.
                    var candidates = BuildTypeCandidates(componentName);
                    return new ResolvedTarget
                    {
                        Error = $"未找到类型 '{componentName}'" + (assemblyHint != null ? $" (assembly={assemblyHint})" : "") + "；尝试候选: [" + string.Join(", ", candidates) + "]"
                    };
                }
                methods = FindMethods(type, methodName, parameterTypes);
                if (methods.Count == 0)
                {
                    string parmDesc = parameterTypes != null ? "(" + string.Join(", ", parameterTypes) + ")" : "";
                    string sameName = DescribeSameNameCandidatesOnType(type, methodName);
                    return new ResolvedTarget { Error = $"未找到方法 '{componentName}.{methodName}{parmDesc}'{sameName}" };
                }
            }

            return new ResolvedTarget
            {
                Methods = methods,
                GameObjectName = gameObjectName,
                Filters = filtersResult.Rules,
                InstancePaths = instancePaths == null ? null : instancePaths.ToArray(),
                ArgPaths = argPathsResult.Specs ?? Array.Empty<ArgPathSpec>()
            };
        }

        /// <summary>
        /// Each item needs a non-negative argIndex and a non-empty paths list; the first invalid
        /// item fails the whole target with its index. Example: [{"argIndex":1,"paths":["a.b"]}]
        /// gives one spec for argument 1.
        /// </summary>
        private static ParseArgPathsResult ParseArgPathSpecs(JSONNode target)
        {
            JSONArray argPathsNode = JsonHelper.GetArray(target, "argPaths");
            if (argPathsNode == null || argPathsNode.Count == 0) return new ParseArgPathsResult { Specs = Array.Empty<ArgPathSpec>() };

            var specs = new List<ArgPathSpec>();
            for (int i = 0; i < argPathsNode.Count; i++)
            {
                JSONNode item = argPathsNode[i];
                if (item == null) return new ParseArgPathsResult { Error = $"target.argPaths[{i}] 不能为空" };
                int argIndex = JsonHelper.GetInt(item, "argIndex", -1);
                if (argIndex < 0) return new ParseArgPathsResult { Error = $"target.argPaths[{i}] 缺少非负 argIndex" };
                var paths = JsonHelper.GetStringList(item, "paths");
                if (paths == null || paths.Count == 0) return new ParseArgPathsResult { Error = $"target.argPaths[{i}] 缺少 paths" };
                specs.Add(new ArgPathSpec { ArgIndex = argIndex, Paths = paths.ToArray() });
            }
            return new ParseArgPathsResult { Specs = specs.ToArray() };
        }

        /// <summary>
        /// All parameter type names are resolved before any scan, and one unresolvable name returns
        /// an empty list. With parameter types, an exact match per type is found; without, every
        /// declared overload with the name is returned. Abstract methods, interfaces, open generic
        /// types and framework assemblies are skipped.
        /// </summary>
        internal static List<MethodInfo> FindMethodsBySignature(string methodName, List<string> parameterTypeNames, string assemblyHint)
        {
            var results = new List<MethodInfo>();
            var assemblies = AppDomain.CurrentDomain.GetAssemblies();

            Type[] parmTypes = null;
            if (parameterTypeNames != null && parameterTypeNames.Count > 0)
            {
                parmTypes = new Type[parameterTypeNames.Count];
                for (int i = 0; i < parameterTypeNames.Count; i++)
                {
                    // Type.GetType is the fallback for names, such as assembly-qualified ones,
                    // that FindType's candidates do not cover.
                    Type t = FindType(parameterTypeNames[i], null) ?? Type.GetType(parameterTypeNames[i]);
                    if (t == null)
                    {
                        Plugin.Instance.LogWarn($"[Intercept] 签名查找无法解析参数类型 '{parameterTypeNames[i]}'，返回空结果");
                        return results;
                    }
                    parmTypes[i] = t;
                }
            }

            foreach (var asm in assemblies)
            {
                if (!string.IsNullOrEmpty(assemblyHint) && !AssemblyNameMatches(asm, assemblyHint)) continue;
                string asmName = asm.GetName().Name ?? string.Empty;
                if (IsSystemOrFrameworkAssembly(asmName)) continue;

                Type[] types;
                try { types = asm.GetTypes(); }
                catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).ToArray(); }
                catch { continue; }

                foreach (var type in types)
                {
                    if (type == null || type.IsInterface || type.IsGenericTypeDefinition) continue;
                    try
                    {
                        if (parmTypes != null)
                        {
                            // DeclaredOnly keeps an inherited method from being reported once for
                            // every type that derives from its declaring type.
                            MethodInfo method = type.GetMethod(methodName,
                                BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                                null, parmTypes, null);
                            if (method != null && !method.IsAbstract) results.Add(method);
                        }
                        else
                        {
                            var methods = type.GetMethods(
                                BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                            foreach (var m in methods)
                            {
                                if (m.Name == methodName && !m.IsAbstract) results.Add(m);
                            }
                        }
                    }
                    catch { }
                }
            }

            return results;
        }

        private static bool IsSystemOrFrameworkAssembly(string asmName)
        {
            // Skip runtime, framework, mod-loader and engine assemblies so that
            // signature searches only scan game code.
            if (asmName.Length == 0) return true;
            if (asmName == "mscorlib" || asmName == "netstandard") return true;
            if (asmName == "SimpleJSON" || asmName == "SydeLin") return true;
            if (asmName == "UnityEngine") return true;
            // Ordinal prefix checks are case-sensitive, and any assembly whose name starts with
            // "System" is skipped.
            if (asmName.StartsWith("System", StringComparison.Ordinal)) return true;
            if (asmName.StartsWith("Microsoft.", StringComparison.Ordinal)) return true;
            if (asmName.StartsWith("MelonLoader", StringComparison.Ordinal)) return true;
            if (asmName.StartsWith("Il2CppInterop", StringComparison.Ordinal)) return true;
            if (asmName.StartsWith("MonoMod", StringComparison.Ordinal)) return true;
            if (asmName == "0Harmony" || asmName == "Iced") return true;
            if (asmName.StartsWith("UnityEngine.", StringComparison.Ordinal)) return true;
            if (asmName.StartsWith("Il2Cppmscorlib", StringComparison.Ordinal)) return true;
            if (asmName.StartsWith("Il2CppSystem", StringComparison.Ordinal)) return true;
            if (asmName.StartsWith("Il2CppNewtonsoft", StringComparison.Ordinal)) return true;
            if (asmName.StartsWith("Il2CppUnityEngine.", StringComparison.Ordinal)) return true;
            if (asmName == "Il2CppUnityEngine") return true;
            return false;
        }

        /// <summary>
        /// Lists up to 6 declared overloads on the type; reflection errors yield an empty suffix,
        /// so error reporting itself never throws.
        /// </summary>
        private static string DescribeSameNameCandidatesOnType(Type type, string methodName)
        {
            try
            {
                var methods = type.GetMethods(
                    BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                var arr = methods.Where(m => m.Name == methodName).Take(6)
                                 .Select(FormatMethodSignature)
                                 .ToList();
                if (arr.Count == 0) return "";
                return "；同名方法: [" + string.Join(" | ", arr) + "]";
            }
            catch { return ""; }
        }

        /// <summary>
        /// Stops after 8 signatures across all searched assemblies; the three break checks leave
        /// the method, type and assembly loops in turn.
        /// </summary>
        private static string DescribeSameNameCandidatesGlobal(string methodName, string assemblyHint)
        {
            var found = new List<string>();
            var assemblies = AppDomain.CurrentDomain.GetAssemblies();
            foreach (var asm in assemblies)
            {
                if (found.Count >= 8) break;
                if (!string.IsNullOrEmpty(assemblyHint) && !AssemblyNameMatches(asm, assemblyHint)) continue;
                string asmName = asm.GetName().Name ?? string.Empty;
                if (IsSystemOrFrameworkAssembly(asmName)) continue;

                Type[] types;
                try { types = asm.GetTypes(); }
                catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).ToArray(); }
                catch { continue; }

                foreach (var type in types)
                {
                    if (type == null || type.IsInterface || type.IsGenericTypeDefinition) continue;
                    try
                    {
                        var methods = type.GetMethods(
                            BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                        foreach (var m in methods)
                        {
                            if (m.Name != methodName || m.IsAbstract) continue;
                            found.Add(FormatMethodSignature(m));
                            if (found.Count >= 8) break;
                        }
                    }
                    catch { }
                    if (found.Count >= 8) break;
                }
            }

            if (found.Count == 0) return "";
            return "；同名候选（签名不匹配）: [" + string.Join(" | ", found) + "]";
        }

        // selector.filters: AND only, source=instance|arg, operator=equals|regex, equals supports bool/number/enum/string/null.
        internal static ParseFiltersResult ParseFilters(JSONNode selector)
        {
            // No filters gives an empty rule list, not null. Items are checked in order and the
            // first invalid one returns an error with its index; source is matched
            // case-insensitively, but operator must be exactly "equals" or "regex".
            JSONArray filtersNode = JsonHelper.GetArray(selector, "filters");
            if (filtersNode == null || filtersNode.Count == 0)
            {
                return new ParseFiltersResult { Rules = new List<FilterRule>() };
            }

            var rules = new List<FilterRule>();
            for (int i = 0; i < filtersNode.Count; i++)
            {
                JSONNode raw = filtersNode[i];
                if (raw == null)
                {
                    return new ParseFiltersResult { Error = $"selector.filters[{i}] 不能为空" };
                }

                string source = JsonHelper.GetString(raw, "source");
                if (string.IsNullOrEmpty(source))
                {
                    return new ParseFiltersResult { Error = $"selector.filters[{i}] 缺少 source" };
                }

                // Only a missing path is rejected; an empty path is allowed and means the root
                // value itself is compared.
                string path = JsonHelper.GetString(raw, "path");
                if (path == null)
                {
                    return new ParseFiltersResult { Error = $"selector.filters[{i}] 缺少 path" };
                }

                string op = JsonHelper.GetString(raw, "operator");
                if (!string.Equals(op, "equals", StringComparison.Ordinal)
                    && !string.Equals(op, "regex", StringComparison.Ordinal))
                {
                    return new ParseFiltersResult { Error = $"selector.filters[{i}] 仅支持 operator='equals' 或 operator='regex'" };
                }

                string expected = JsonHelper.GetString(raw, "value");
                if (expected == null)
                {
                    return new ParseFiltersResult { Error = $"selector.filters[{i}] 缺少 value" };
                }

                var rule = new FilterRule
                {
                    Path = path,
                    Operator = op,
                    ExpectedValue = expected
                };

                if (string.Equals(source, "instance", StringComparison.OrdinalIgnoreCase))
                {
                    rule.Source = FilterSource.Instance;
                }
                else if (string.Equals(source, "arg", StringComparison.OrdinalIgnoreCase))
                {
                    rule.Source = FilterSource.Arg;
                    // The -1 default makes a missing argIndex fail the check below.
                    rule.ArgIndex = JsonHelper.GetInt(raw, "argIndex", -1);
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
        /// With an assembly hint, loaded matching assemblies are searched first, then Assembly.Load
        /// is tried on name variants, then all assemblies, so a wrong hint can still find the type.
        /// Within an assembly the first candidate name that resolves wins.
        /// </summary>
        internal static Type FindType(string fullName, string assemblyHint)
        {
            var assemblies = AppDomain.CurrentDomain.GetAssemblies();
            var candidates = BuildTypeCandidates(fullName);
            if (!string.IsNullOrEmpty(assemblyHint))
            {
                foreach (var asm in assemblies)
                {
                    if (!AssemblyNameMatches(asm, assemblyHint)) continue;
                    var byHint = FindTypeInAssembly(asm, candidates);
                    if (byHint != null) return byHint;
                }

                // Lazy load：Game 可能尚未加载该程序集，强制 Assembly.Load 后再查。
                foreach (var name in BuildAssemblyNameCandidates(assemblyHint))
                {
                    var loaded = SafeLoadAssembly(name);
                    if (loaded == null) continue;
                    var type = FindTypeInAssembly(loaded, candidates);
                    if (type != null) return type;
                }

                // Refreshed because SafeLoadAssembly may have added assemblies that the final
                // search should include.
                assemblies = AppDomain.CurrentDomain.GetAssemblies();
            }
            foreach (var asm in assemblies)
            {
                var type = FindTypeInAssembly(asm, candidates);
                if (type != null) return type;
            }
            return null;
        }

        /// <summary>
        /// Example: "Game.Player.Stats" gives, in order, "Game.Player.Stats",
        /// "Il2CppGame.Player.Stats", "Game.Player+Stats", "Game+Player+Stats",
        /// "Il2CppGame.Player+Stats", "Il2CppGame+Player+Stats".
        /// </summary>
        internal static List<string> BuildTypeCandidates(string fullName)
        {
            var candidates = new List<string> { fullName };
            var seen = new HashSet<string>(candidates, StringComparer.Ordinal);

            string alternate = BuildIl2CppTypeNameAlternate(fullName);
            AddTypeCandidate(candidates, seen, alternate);

            if (fullName.Contains("."))
            {
                AddNestedDotToPlusVariants(candidates, seen, fullName);
                AddNestedDotToPlusVariants(candidates, seen, alternate);
            }
            return candidates;
        }

        // IL2CPP wrapper types carry an "Il2Cpp" prefix on namespaced names, or live in the
        // "Il2Cpp" namespace for bare names; map between the prefixed and unprefixed forms.
        private static string BuildIl2CppTypeNameAlternate(string fullName)
        {
            // Examples: "Il2Cpp.Foo" maps to "Foo", "Il2CppGame.Foo" to "Game.Foo", "Foo" to
            // "Il2Cpp.Foo", "Game.Foo" to "Il2CppGame.Foo", and "Outer+Inner" to
            // "Il2Cpp.Outer+Inner".
            if (fullName.StartsWith("Il2Cpp.", StringComparison.Ordinal))
                return fullName.Substring("Il2Cpp.".Length);
            if (fullName.StartsWith("Il2Cpp", StringComparison.Ordinal))
                return fullName.Substring("Il2Cpp".Length);

            int plus = fullName.IndexOf('+');
            string namePart = plus >= 0 ? fullName.Substring(0, plus) : fullName;
            // Bare names (no namespace) map into the "Il2Cpp" namespace.
            if (!namePart.Contains("."))
                return "Il2Cpp." + fullName;
            return "Il2Cpp" + fullName;
        }

        /// <summary>
        /// The set drops duplicates while the list keeps first-seen order, which sets lookup
        /// precedence.
        /// </summary>
        private static void AddTypeCandidate(List<string> candidates, HashSet<string> seen, string candidate)
        {
            if (seen.Add(candidate))
            {
                candidates.Add(candidate);
            }
        }

        /// <summary>
        /// Example: "Game.dll" gives ["Game", "Il2CppGame"], and "Il2CppGame" gives ["Il2CppGame",
        /// "Game"]; duplicates are removed case-insensitively.
        /// </summary>
        internal static List<string> BuildAssemblyNameCandidates(string hint)
        {
            string baseName = hint.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)
                ? hint.Substring(0, hint.Length - 4)
                : hint;

            var names = new List<string> { baseName };
            if (baseName.StartsWith("Il2Cpp", StringComparison.OrdinalIgnoreCase))
            {
                names.Add(baseName.Substring("Il2Cpp".Length));
            }
            else
            {
                names.Add("Il2Cpp" + baseName);
            }

            return names.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        // CLR FullName nested types use '+', but callers may send '.'; try up to four
        // trailing dots converted to '+'.
        private static void AddNestedDotToPlusVariants(List<string> candidates, HashSet<string> seen, string fullName)
        {
            // Conversions accumulate from the right. Example: "A.B.C.D.E.F" adds "A.B.C.D.E+F",
            // "A.B.C.D+E+F", "A.B.C+D+E+F" and "A.B+C+D+E+F"; the leftmost dot is left unchanged.
            char[] chars = fullName.ToCharArray();
            int converted = 0;
            for (int i = chars.Length - 1; i >= 0 && converted < 4; i--)
            {
                if (chars[i] != '.') continue;
                chars[i] = '+';
                AddTypeCandidate(candidates, seen, new string(chars));
                converted++;
            }
        }

        /// <summary>
        /// Case-insensitive, and a trailing ".dll" is ignored. Example: hint "Game.dll" matches the
        /// assemblies "Game" and "Il2CppGame".
        /// </summary>
        private static bool AssemblyNameMatches(Assembly asm, string hint)
        {
            string name = asm.GetName().Name ?? string.Empty;
            string baseHint = hint.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)
                ? hint.Substring(0, hint.Length - 4) : hint;
            if (string.Equals(name, baseHint, StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(name, "Il2Cpp" + baseHint, StringComparison.OrdinalIgnoreCase)) return true;
            // IL2CPP wrapper assemblies are prefixed with Il2Cpp even
            // when the logical assembly name is the same.
            if (name.StartsWith("Il2Cpp", StringComparison.OrdinalIgnoreCase)
                && string.Equals(name.Substring("Il2Cpp".Length), baseHint, StringComparison.OrdinalIgnoreCase))
                return true;
            return false;
        }

        private static Type SafeGetType(Assembly asm, string fullName)
        {
            // Exceptions from GetType become null, so one bad candidate name does not end the
            // search.
            try { return asm.GetType(fullName); } catch { return null; }
        }

        private static Type FindTypeInAssembly(Assembly asm, List<string> candidates)
        {
            foreach (var candidate in candidates)
            {
                var type = SafeGetType(asm, candidate);
                if (type != null) return type;
            }
            return null;
        }

        private static Assembly SafeLoadAssembly(string assemblyName)
        {
            try
            {
                // Each successful load is logged; any failure returns null, and the caller tries
                // the next name.
                var asm = Assembly.Load(new AssemblyName(assemblyName));
                Plugin.Instance.LogInfo("[TypeResolver] 已惰性加载程序集: " + asm.GetName().Name);
                return asm;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Without parameter types, every overload with the name that is declared on this type
        /// itself is returned. With them, GetMethod needs an exact match and, lacking DeclaredOnly,
        /// may return an inherited method; an unresolvable parameter type gives an empty list.
        /// </summary>
        internal static List<MethodInfo> FindMethods(Type type, string methodName, List<string> parameterTypeNames)
        {
            var bindingFlags = BindingFlags.Instance | BindingFlags.Static |
                               BindingFlags.Public | BindingFlags.NonPublic;

            if (parameterTypeNames == null || parameterTypeNames.Count == 0)
            {
                return type.GetMethods(bindingFlags).Where(method => method.Name == methodName && method.DeclaringType == type).ToList();
            }

            Type[] paramTypes = new Type[parameterTypeNames.Count];
            for (int i = 0; i < parameterTypeNames.Count; i++)
            {
                paramTypes[i] = FindType(parameterTypeNames[i], null) ?? Type.GetType(parameterTypeNames[i]);
                if (paramTypes[i] == null) return new List<MethodInfo>();
            }

            var method = type.GetMethod(methodName, bindingFlags, null, paramTypes, null);
            return method != null ? new List<MethodInfo> { method } : new List<MethodInfo>();
        }

        // ---------- 过滤器匹配评估 ----------

        private static bool MatchesFilters(FilterRule[] filters, object instance, object[] args, MethodBase originalMethod)
        {
            // Rules are ANDed: the first rule whose value cannot be read, or does not match, ends
            // the check and logs why. No rules means a match.
            if (filters == null || filters.Length == 0) return true;

            List<string> warnings = null;
            for (int i = 0; i < filters.Length; i++)
            {
                var rule = filters[i];
                if (warnings == null) warnings = new List<string>();

                if (!TryResolveFilterValue(rule, instance, args, warnings, out object actual))
                {
                    LogFilterWarnings(originalMethod, warnings);
                    return false;
                }

                if (!CompareFilterValue(actual, rule))
                {
                    warnings.Add($"过滤规则未命中: {rule.Source}.{rule.Path} operator='{rule.Operator}' expected='{rule.ExpectedValue}' actual='{DescribeValue(actual)}'");
                    LogFilterWarnings(originalMethod, warnings);
                    return false;
                }
            }
            return true;
        }

        // Instance-only filter check used by fetch-value-by-selector.
        internal static bool MatchesInstanceFilters(FilterRule[] filters, object instance, List<string> warnings = null, bool includeMismatchWarnings = false)
        {
            // filters must not be null. Rules with source 'arg' fail at once because there are no
            // arguments; reasons for unreadable values are always recorded, but mismatches only
            // when includeMismatchWarnings is set.
            if (filters.Length == 0) return true;
            List<string> sink = warnings ?? new List<string>();
            for (int i = 0; i < filters.Length; i++)
            {
                var rule = filters[i];
                if (rule.Source != FilterSource.Instance)
                {
                    sink.Add("fetch-value-by-selector 仅支持 source='instance' 的 filters");
                    return false;
                }
                if (!TryResolveFilterValue(rule, instance, null, sink, out object actual))
                {
                    // TryResolveFilterValue has already reported the reason in sink.
                    return false;
                }
                if (!CompareFilterValue(actual, rule))
                {
                    if (includeMismatchWarnings)
                    {
                        sink.Add($"过滤规则未命中: {rule.Path} operator='{rule.Operator}' expected='{rule.ExpectedValue}' actual='{DescribeValue(actual)}'");
                    }
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The root is the instance or args[ArgIndex]; missing or out-of-range arguments fail with
        /// a warning before any path is read.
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

            // No path means "match against root value itself".
            if (string.IsNullOrEmpty(rule.Path))
            {
                value = root;
                return true;
            }

            // A separate list makes only this path's warnings decide the result, because the
            // caller's list may already hold earlier entries.
            var pathWarnings = new List<string>();
            value = ObjectSerializer.ResolveDeepPath(root, rule.Path, pathWarnings);
            if (pathWarnings.Count > 0)
            {
                warnings.AddRange(pathWarnings);
                return false;
            }
            return true;
        }

        private static bool CompareFilterValue(object actualValue, FilterRule rule)
        {
            if (string.Equals(rule.Operator, "regex", StringComparison.Ordinal))
            {
                return CompareRegex(actualValue, rule.ExpectedValue);
            }
            return CompareEquals(actualValue, rule.ExpectedValue);
        }

        /// <summary>
        /// Checks run in order: null, bool, enum, number, string; any other type never matches.
        /// Examples: int 3 matches "3.0", "Hello" matches "hello", null matches "NULL", but the
        /// string "null" does not match "null".
        /// </summary>
        private static bool CompareEquals(object actualValue, string expectedText)
        {
            if (actualValue == null)
            {
                return string.Equals(expectedText, "null", StringComparison.OrdinalIgnoreCase);
            }

            if (string.Equals(expectedText, "null", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (actualValue is bool actualBool)
            {
                // Accepts "true" or "false" in any case; other text never matches a bool.
                if (!TryParseExpectedBool(expectedText, out bool expectedBool)) return false;
                return actualBool == expectedBool;
            }

            if (actualValue.GetType().IsEnum)
            {
                // Enums compare by name, so "Idle" matches that member but its numeric value as
                // text does not.
                return string.Equals(actualValue.ToString(), expectedText, StringComparison.OrdinalIgnoreCase);
            }

            if (TryConvertToDouble(actualValue, out double actualNumber))
            {
                // Invariant Float parsing: "1e3" matches 1000, while "1,5" fails to parse and
                // gives no match.
                if (!double.TryParse(expectedText, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double expectedNumber))
                    return false;
                // Equals rather than ==, so an expected "NaN" matches a NaN value.
                return actualNumber.Equals(expectedNumber);
            }

            if (actualValue is string actualString)
            {
                return string.Equals(actualString, expectedText, StringComparison.OrdinalIgnoreCase);
            }

            return false;
        }

        /// <summary>
        /// Only strings can match, and an invalid pattern gives false, not an error. The match is
        /// case-sensitive and unanchored, so pattern "b" matches "abc".
        /// </summary>
        private static bool CompareRegex(object actualValue, string pattern)
        {
            if (!(actualValue is string actualString)) return false;
            try
            {
                return System.Text.RegularExpressions.Regex.IsMatch(actualString, pattern);
            }
            catch
            {
                return false;
            }
        }

        private static bool TryParseExpectedBool(string text, out bool value)
        {
            if (string.Equals(text, bool.TrueString, StringComparison.OrdinalIgnoreCase)) { value = true; return true; }
            if (string.Equals(text, bool.FalseString, StringComparison.OrdinalIgnoreCase)) { value = false; return true; }
            value = false;
            return false;
        }

        /// <summary>
        /// Every built-in numeric type is widened to double; long, ulong and decimal values beyond
        /// 2^53 are rounded, so 9007199254740993 becomes 9007199254740992.
        /// </summary>
        private static bool TryConvertToDouble(object value, out double number)
        {
            switch (value)
            {
                case byte byteValue:
                    number = byteValue;
                    return true;
                case sbyte sbyteValue:
                    number = sbyteValue;
                    return true;
                case short shortValue:
                    number = shortValue;
                    return true;
                case ushort ushortValue:
                    number = ushortValue;
                    return true;
                case int intValue:
                    number = intValue;
                    return true;
                case uint uintValue:
                    number = uintValue;
                    return true;
                case long longValue:
                    number = longValue;
                    return true;
                case ulong ulongValue:
                    number = ulongValue;
                    return true;
                case float floatValue:
                    number = floatValue;
                    return true;
                case double doubleValue:
                    number = doubleValue;
                    return true;
                case decimal decimalValue:
                    number = (double)decimalValue;
                    return true;
                default:
                    number = 0;
                    return false;
            }
        }

        /// <summary>
        /// Text for log messages only; objects other than null, bool, number, enum and string show
        /// as their type name in angle brackets.
        /// </summary>
        private static string DescribeValue(object value)
        {
            if (value == null) return "null";
            if (value is bool b) return b ? bool.TrueString : bool.FalseString;
            if (TryConvertToDouble(value, out double number)) return number.ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (value.GetType().IsEnum) return value.ToString() ?? "<null-enum>";
            if (value is string s) return s;
            return "<" + value.GetType().Name + ">";
        }

        // Log filter mismatches with context, capped at MaxFilterMismatchLogs
        // to avoid swamping the MelonLoader log.
        private static void LogFilterWarnings(MethodBase originalMethod, List<string> warnings)
        {
            if (warnings == null || warnings.Count == 0) return;
            if (_filterMismatchLogCount >= MaxFilterMismatchLogs) return;
            int eventLogged = 0;
            foreach (string warning in warnings)
            {
                if (_filterMismatchLogCount >= MaxFilterMismatchLogs) break;
                if (eventLogged >= MaxFilterWarningsPerEvent) break;
                _filterMismatchLogCount++;
                eventLogged++;
                string methodName = originalMethod == null
                    ? "deferred"
                    : originalMethod.DeclaringType?.FullName + "." + originalMethod.Name;
                Plugin.Instance.LogWarn($"[Intercept] 过滤未命中 {methodName}: {warning}");
            }
            if (_filterMismatchLogCount == MaxFilterMismatchLogs)
            {
                Plugin.Instance.LogWarn($"[Intercept] 过滤未命中日志已达 {MaxFilterMismatchLogs} 条上限，后续将不再输出");
            }
        }

        // ---------- 序列化辅助 ----------

        private static string GetInstanceName(object instance)
        {
            // Null for static calls. IL2CPP wrappers give only their type name; other objects give
            // a public string "name" property if present, else ToString, else "<error>" when that
            // throws.
            if (instance == null) return null;
            if (IsIl2CppWrapper(instance.GetType()))
            {
                return instance.GetType().Name;
            }
            try
            {
                var prop = instance.GetType().GetProperty("name", BindingFlags.Public | BindingFlags.Instance);
                if (prop != null)
                {
                    var val = prop.GetValue(instance) as string;
                    if (val != null) return val;
                }
            }
            catch { }

            try { return instance.ToString(); }
            catch { return "<error>"; }
        }

        private static JSONNode SerializeArgSafe(object arg, int maxDepth)
        {
            // Primitives are serialized at depth 0, enums become their name, IL2CPP wrappers
            // become a stub, and everything else is serialized to maxDepth with its warnings
            // discarded.
            if (arg == null) return JSONNull.CreateOrGet();

            Type type = arg.GetType();
            if (ObjectSerializer.IsPrimitive(type))
                return ObjectSerializer.Serialize(arg, 0, new List<string>(), "arg");

            if (type.IsEnum) return arg.ToString() ?? "<null-enum>";

            // IL2CPP wrappers are emitted as a stub object carrying only the runtime type name.
            if (IsIl2CppWrapper(type))
            {
                return new JSONObject { ["__type"] = type.FullName };
            }

            var warnings = new List<string>();
            return ObjectSerializer.Serialize(arg, maxDepth, warnings, "arg");
        }

        // IL2CPP runtime objects that wrap a native peer: anything deriving from
        // Il2CppObjectBase, or any type from a generated Il2Cpp* assembly.
        private static bool IsIl2CppWrapper(Type type)
        {
            // Base types are compared by full-name string, so no compile-time reference to the
            // interop types is needed; the base-type check runs before the assembly-name rule
            // below.
            for (Type cur = type; cur != null && cur != typeof(object); cur = cur.BaseType)
            {
                string fullName = cur.FullName;
                if (fullName == "Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase"
                    || fullName == "Il2CppInterop.Runtime.Il2CppObjectBase")
                {
                    return true;
                }
            }
            // Il2CppInterop assemblies are dependencies of the mod itself, not game wrappers.
            string asmName = type.Assembly.GetName().Name ?? string.Empty;
            // Example: a type from an "Il2CppGame" assembly is a wrapper, while one from
            // "Il2CppInterop.Runtime" is not, unless it derives from Il2CppObjectBase.
            if (!asmName.StartsWith("Il2Cpp", StringComparison.Ordinal)) return false;
            if (asmName.StartsWith("Il2CppInterop", StringComparison.Ordinal)) return false;
            return true;
        }

        /// <summary>
        /// Parameter types use short names, e.g. "Game.Player.TakeDamage(Int32, String)", so two
        /// overloads whose parameter types share short names format alike.
        /// </summary>
        private static string FormatMethodSignature(MethodBase method)
        {
            var parameters = method.GetParameters();
            var paramStr = string.Join(", ", parameters.Select(p => p.ParameterType.Name));
            return $"{method.DeclaringType?.FullName}.{method.Name}({paramStr})";
        }

        /// <summary>
        /// The caller holds _lock and publishes with RebuildSnapshot afterwards. All bindings for
        /// the id are removed from each method, and a method is unpatched only when no other
        /// subscription still binds it.
        /// </summary>
        private static void RemoveSubscriptionBindings(string id)
        {
            if (!_subscriptions.TryGetValue(id, out Subscription sub)) return;

            foreach (var method in sub.PatchedMethods)
            {
                if (_patchBindings.TryGetValue(method, out List<PatchBinding> bindings))
                {
                    bindings.RemoveAll(b => b.SubscriptionId == id);
                    if (bindings.Count == 0)
                    {
                        _patchBindings.Remove(method);
                        // Removes only this class's prefix from the method, so any other patches
                        // on it remain.
                        _harmony.Unpatch(method, _prefixMethod);
                    }
                }
            }

            while (sub.EventQueue.TryDequeue(out _)) { }
            sub.Active = false;
            _subscriptions.Remove(id);
        }

        // ---------- 响应构建 ----------

        private static string BuildErrorResponse(string command, string id, string error)
        {
            // Error responses always carry an "id" key, JSON null when the id is unknown.
            var jData = new JSONObject();
            if (id != null) jData["id"] = id;
            else jData["id"] = JSONNull.CreateOrGet();
            jData["error"] = error;
            return JsonHelper.BuildResponse(command, jData);
        }

        /// <summary>
        /// The reply lists one formatted signature per entry in patchedMethods, in binding order.
        /// </summary>
        private static string BuildSubscribeOkResponse(string id, List<string> patchedMethods)
        {
            var jData = new JSONObject();
            jData["id"] = id;
            var arr = new JSONArray();
            foreach (var m in patchedMethods) arr.Add(m);
            jData["patchedMethods"] = arr;
            return JsonHelper.BuildResponse(CmdSubscribe, jData);
        }

        // ---------- 结构内部类型 ----------

        internal enum FilterSource
        {
            Instance,
            Arg
        }

        /// <summary>
        /// ArgIndex is used only when Source is Arg; ExpectedValue stays text and is interpreted by
        /// the chosen operator at compare time.
        /// </summary>
        internal sealed class FilterRule
        {
            internal FilterSource Source;
            internal int ArgIndex;
            internal string Path = string.Empty;
            internal string Operator = string.Empty;
            internal string ExpectedValue = string.Empty;
        }

        /// <summary>
        /// Exactly one field is set: Rules on success, Error on failure.
        /// </summary>
        internal sealed class ParseFiltersResult
        {
            internal List<FilterRule> Rules;
            internal string Error;
        }

        /// <summary>
        /// Paths are read from the argument at ArgIndex, and the results are keyed by that index in
        /// the event.
        /// </summary>
        private sealed class ArgPathSpec
        {
            internal int ArgIndex;
            internal string[] Paths = Array.Empty<string>();
        }

        private sealed class ParseArgPathsResult
        {
            internal ArgPathSpec[] Specs;
            internal string Error;
        }

        /// <summary>
        /// Queued by value; InstanceValues and ArgScopes are set only by ProcessPendingEvents.
        /// </summary>
        private struct InterceptEvent
        {
            internal string TypeName;
            internal string MethodName;
            internal string InstanceName;
            internal object[] Args;
            internal JSONObject InstanceValues;
            internal JSONObject ArgScopes;
        }

        /// <summary>
        /// When Error is set, the other fields are left unset and the whole Subscribe call fails.
        /// </summary>
        private struct ResolvedTarget
        {
            internal List<MethodInfo> Methods;
            internal string GameObjectName;
            internal List<FilterRule> Filters;
            internal string[] InstancePaths;
            internal ArgPathSpec[] ArgPaths;
            internal string Error;
        }
    }
}
