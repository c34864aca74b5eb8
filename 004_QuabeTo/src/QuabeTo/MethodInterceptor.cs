/*
 * Lets a remote client hook game methods at runtime through Harmony and receive filtered call
 * events over UDP. Subscribe finds each target's type and every method with the requested name by
 * reflection, then parses that target's rules. It patches each method once with a shared prefix
 * and postfix, and records one binding per subscription in an index keyed by method. When a
 * patched method runs, one of the two hooks checks each binding's AND-ed rules against the
 * instance and arguments, then queues a serialized event on the matching subscription.
 * TryFlushEvents, driven from the main loop, drains those queues with a per-call cap and sends the
 * events. SyncRoot guards the subscription map and the index. Initialize must run before
 * Subscribe.
 */
using System.Collections.Concurrent;
using System.Reflection;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using HarmonyLib;

namespace QuabeTo
{
    internal static class MethodInterceptor
    {
        private const string CmdSubscribe = UniversalMod.Shared.ProtocolConstants.SubscribeMethodIntercept;
        private const string CmdUnsubscribe = UniversalMod.Shared.ProtocolConstants.UnsubscribeMethodIntercept;
        private const string CmdEvent = UniversalMod.Shared.ProtocolConstants.MethodInterceptEvent;
        /// <summary>
        /// Only ClearAll uses this id, passing it to UnpatchAll so that every patch registered
        /// under it is removed in one call.
        /// </summary>
        private const string HarmonyId = "com.torvozo.bridge.sts2";

        // 保存当前插件自己的 Harmony 实例引用，Prefix/Postfix 都依赖它存在。
        private static Harmony? harmony;
        /// <summary>
        /// Guards Subscriptions and PatchBindings and the Subscription objects reached through
        /// them. Event queues are ConcurrentQueue and are drained outside this lock.
        /// </summary>
        private static readonly object SyncRoot = new();
        // 维护订阅 ID 到订阅项的映射，供取消订阅和补发事件时查找。
        private static readonly Dictionary<string, Subscription> Subscriptions = new(StringComparer.Ordinal);
        // 维护“被打补丁方法 -> 命中的订阅列表”的反向索引，避免每次都重新扫描全部订阅。
        private static readonly Dictionary<MethodBase, List<PatchBinding>> PatchBindings = new();
        // 缓存 Prefix/Postfix 方法句柄，方便后续动态 Patch/Unpatch。
        private static readonly MethodInfo? PrefixMethod = typeof(MethodInterceptor).GetMethod(nameof(OnMethodPrefix), BindingFlags.Static | BindingFlags.NonPublic);
        private static readonly MethodInfo? PostfixMethod = typeof(MethodInterceptor).GetMethod(nameof(OnMethodPostfix), BindingFlags.Static | BindingFlags.NonPublic);

        /// <summary>
        /// Must run before Subscribe. Until it does, Subscribe answers with an error and patches
        /// nothing.
        /// </summary>
        internal static void Initialize(Harmony newHarmony)
        {
            harmony = newHarmony;
        }

        /// <summary>
        /// Expects args shaped as {id, targets:[{selector:{rootType, member:{kind:"method", name},
        /// rules:[...]}}], maxEventsPerFrame?}. It answers with the "Type.Name" keys that were
        /// patched, or with an error response.
        /// </summary>
        internal static string Subscribe(JsonObject args)
        {
            if (harmony == null)
                return BuildErrorResponse(CmdSubscribe, null, "Harmony 尚未初始化");

            string? id = Sts2JsonHelper.GetString(args, "id");
            if (string.IsNullOrWhiteSpace(id))
                return BuildErrorResponse(CmdSubscribe, null, "缺少 id");

            JsonArray? targets = Sts2JsonHelper.GetArray(args, "targets");
            if (targets == null || targets.Count == 0)
                return BuildErrorResponse(CmdSubscribe, id, "缺少 targets");

            lock (SyncRoot)
            {
                // The signature is the compact JSON text of the whole request. Sending the same
                // content with its keys in another order therefore counts as a change and forces a
                // full rebind.
                string signature = args.ToJsonString();
                // When the request repeats an id with an identical signature, the call is
                // idempotent. Nothing is patched or rebound, and the stored keys are echoed back.
                if (Subscriptions.TryGetValue(id, out Subscription? existingSubscription)
                    && string.Equals(existingSubscription.Signature, signature, StringComparison.Ordinal))
                {
                    JsonArray existingPatched = new JsonArray();
                    foreach (string patchedMethod in existingSubscription.PatchedMethodKeys)
                        existingPatched.Add(patchedMethod);

                    return Sts2JsonHelper.BuildResponse(CmdSubscribe, new JsonObject
                    {
                        ["id"] = id,
                        ["patchedMethods"] = existingPatched
                    });
                }

                // 同 ID 重新订阅时先彻底清理旧绑定，避免 Burst/Targets 残留旧 Subscription 产生幽灵事件。
                RemoveSubscriptionBindings(id);

                // maxEventsPerFrame defaults to 50 and is clamped to at least 1. A value of 0 or
                // -5 becomes 1, so a subscription can never be starved completely.
                Subscription subscription = new Subscription
                {
                    Id = id,
                    Signature = signature,
                    MaxEventsPerFrame = Math.Max(1, Sts2JsonHelper.GetInt(args, "maxEventsPerFrame", 50))
                };

                // patchedKeys removes duplicate "Type.Name" keys. Several overloads of one method
                // then appear once in the response, while each overload is still bound separately.
                JsonArray patchedList = new JsonArray();
                HashSet<string> patchedKeys = new(StringComparer.Ordinal);
                // targets 每个成功解析的方法都分别绑定一份独立规则，支持 "OR 多方法 + AND 规则组合"。
                bool hasResolvedTarget = false;
                List<string> errors = new();
                // 先逐个解析 targets，再把成功项统一挂到唯一的 Harmony Patch 上，避免覆盖前一个方法的规则。
                foreach (JsonNode? targetNode in targets)
                {
                    if (targetNode is not JsonObject targetObj)
                        continue;

                    // A target that fails to resolve is skipped and only logged. Its error reaches
                    // the caller only when no target at all resolves.
                    ResolvedTarget resolvedTarget = ResolveTarget(targetObj);
                    if (resolvedTarget.Error != null || resolvedTarget.Methods == null || resolvedTarget.Methods.Count == 0)
                    {
                        string error = resolvedTarget.Error ?? "目标解析失败";
                        errors.Add(error);
                        PluginLog.Warn($"订阅解析失败: id={id}, error={error}");
                        continue;
                    }

                    hasResolvedTarget = true;
                    // The log summary joins the rules as path:operator:value with " && ". For
                    // example, two rules give "instanceIsPlayer:equals:true &&
                    // instanceName:regex:^Foo".
                    string ruleSummary = resolvedTarget.Rules.Count == 0
                        ? "none"
                        : string.Join(" && ", resolvedTarget.Rules.ConvertAll(rule => $"{rule.Path}:{rule.Operator}:{rule.Value}"));
                    PluginLog.Info($"订阅解析成功: id={id}, methods={resolvedTarget.Methods.Count}, rule={ruleSummary}");

                    foreach (MethodInfo methodInfo in resolvedTarget.Methods)
                    {
                        // Only the first subscription for a method installs the Harmony patch.
                        // Later subscriptions just append a binding to the existing list.
                        if (!PatchBindings.TryGetValue(methodInfo, out List<PatchBinding>? bindings))
                        {
                            bindings = new List<PatchBinding>();
                            PatchBindings[methodInfo] = bindings;

                            // 同一个方法首次被订阅时只挂一次原生 Patch；后续所有订阅都走反向索引分发。
                            try
                            {
                                // Both hooks go on every patched method. ShouldHandleInPostfix
                                // later decides which of the two does the work, so each call is
                                // processed once.
                                harmony.Patch(
                                    methodInfo,
                                    prefix: new HarmonyMethod(PrefixMethod),
                                    postfix: new HarmonyMethod(PostfixMethod));
                            }
                            catch (Exception ex)
                            {
                                // The empty binding list is taken out again so that a later
                                // subscribe patches this method afresh, and the subscription is
                                // registered so that the cleanup drops the bindings and patches of
                                // the methods patched before this one.
                                PatchBindings.Remove(methodInfo);
                                Subscriptions[id] = subscription;
                                RemoveSubscriptionBindings(id);
                                return BuildErrorResponse(CmdSubscribe, id,
                                    $"Patch {methodInfo.DeclaringType?.FullName}.{methodInfo.Name} 失败: {ex.Message}");
                            }

                            PluginLog.Info($"已打补丁: {methodInfo.DeclaringType?.FullName}.{methodInfo.Name}");
                        }

                        // Every overload resolved from one target gets its own binding, but all of
                        // them share the same Rules list instance. If two targets of one
                        // subscription resolve the same method, two bindings exist, and a call
                        // matching both enqueues two events.
                        bindings.Add(new PatchBinding
                        {
                            SubscriptionId = id,
                            Rules = resolvedTarget.Rules
                        });

                        // Methods keeps every patched overload, including repeats.
                        // RemoveSubscriptionBindings walks this list to find the index entries to
                        // clean up.
                        subscription.Methods.Add(methodInfo);
                        string methodKey = $"{methodInfo.DeclaringType?.FullName}.{methodInfo.Name}";
                        if (patchedKeys.Add(methodKey))
                        {
                            patchedList.Add(methodKey);
                            subscription.PatchedMethodKeys.Add(methodKey);
                        }
                    }
                }

                // The old bindings for this id were already removed above. A re-subscribe in which
                // no target resolves therefore leaves the id with no subscription at all.
                if (!hasResolvedTarget)
                    return BuildErrorResponse(CmdSubscribe, id, errors.Count == 0 ? "目标解析失败" : string.Join(" | ", errors));

                // The subscription is registered only after every patch succeeded. Until then,
                // hooks that fire skip its bindings because the id lookup in
                // ProcessMethodInvocation fails.
                Subscriptions[id] = subscription;

                return Sts2JsonHelper.BuildResponse(CmdSubscribe, new JsonObject
                {
                    ["id"] = id,
                    ["patchedMethods"] = patchedList
                });
            }
        }

        /// <summary>
        /// Unknown ids are a no-op inside RemoveSubscriptionBindings, so unsubscribing an id that
        /// was never subscribed still returns a success response.
        /// </summary>
        internal static string Unsubscribe(JsonObject args)
        {
            string? id = Sts2JsonHelper.GetString(args, "id");
            if (string.IsNullOrWhiteSpace(id))
                return BuildErrorResponse(CmdUnsubscribe, null, "缺少 id");

            lock (SyncRoot)
            {
                RemoveSubscriptionBindings(id);
            }

            return Sts2JsonHelper.BuildResponse(CmdUnsubscribe, new JsonObject
            {
                ["id"] = id
            });
        }

        /// <summary>
        /// Sends at most MaxEventsPerFrame events per subscription per call and leaves the rest
        /// queued. For example, 120 queued events with a cap of 50 go out as 50, 50 and 20 over
        /// three calls.
        /// </summary>
        internal static void TryFlushEvents(UniversalMod.Shared.UdpServer server)
        {
            List<Subscription> subscriptions;

            lock (SyncRoot)
            {
                if (Subscriptions.Count == 0)
                    return;

                // The values are copied so that UDP sends happen without holding SyncRoot. A
                // subscription removed after this point can still have its queued events sent
                // during this one call.
                subscriptions = Subscriptions.Values.ToList();
            }

            // UDP 发送放在 _Process 主线程做，避免在游戏方法调用栈里触发 Godot API。
            foreach (Subscription subscription in subscriptions)
            {
                int emitted = 0;

                while (emitted < subscription.MaxEventsPerFrame
                    && subscription.Queue.TryDequeue(out InterceptEvent queuedEvent))
                {
                    // The id field lets the receiver route each event to its subscription.
                    // instanceCurrentHp is deep-cloned, so the response gets its own copy of that
                    // node.
                    server.Send(
                        Sts2JsonHelper.BuildResponse(CmdEvent, new JsonObject
                        {
                            ["id"] = subscription.Id,
                            ["typeName"] = queuedEvent.TypeName,
                            ["methodName"] = queuedEvent.MethodName,
                            ["instanceName"] = queuedEvent.InstanceName,
                            ["instanceCurrentHp"] = queuedEvent.InstanceCurrentHp?.DeepClone(),
                            ["args"] = queuedEvent.Args
                        }));

                    emitted++;
                }
            }
        }

        /// <summary>
        /// Drops every binding and subscription together with their unsent queues, and unpatches
        /// everything registered under HarmonyId.
        /// </summary>
        internal static void ClearAll()
        {
            lock (SyncRoot)
            {
                harmony?.UnpatchAll(HarmonyId);
                PatchBindings.Clear();
                Subscriptions.Clear();
            }
        }

        /// <summary>
        /// Harmony injects these parameters by their names. For a static target, __instance is
        /// null, so instance-based rules fail and no instance name or HP is recorded.
        /// </summary>
        private static void OnMethodPrefix(object __instance, MethodBase __originalMethod, object[] __args)
        {
            // CreatureCmd.Kill 的业务判断在 Kill -> KillInternal 的协程链里完成。
            // 如果继续用 Prefix，会把“最后一次攻击阶段”也误判成最终死亡事件。
            // 对这类方法改走 Postfix，确保只在更内层的死亡主链真正完成后再上报。
            if (ShouldHandleInPostfix(__originalMethod))
                return;

            ProcessMethodInvocation(__instance, __originalMethod, __args);
        }

        /// <summary>
        /// Mirrors the prefix: only methods picked by ShouldHandleInPostfix are processed here,
        /// after the original body has run.
        /// </summary>
        private static void OnMethodPostfix(object __instance, MethodBase __originalMethod, object[] __args)
        {
            if (!ShouldHandleInPostfix(__originalMethod))
                return;

            ProcessMethodInvocation(__instance, __originalMethod, __args);
        }

        /// <summary>
        /// Rule matching runs outside the lock on a copied binding list, because reflection reads
        /// can be slow and the index may change meanwhile. The lock is taken again only to enqueue.
        /// </summary>
        private static void ProcessMethodInvocation(object? instance, MethodBase originalMethod, object?[] args)
        {
            List<PatchBinding> bindingsSnapshot;
            lock (SyncRoot)
            {
                if (!PatchBindings.TryGetValue(originalMethod, out List<PatchBinding>? bindingsFromIndex))
                    return;

                // 反向索引直接把“当前方法命中的所有订阅绑定”取出来，后续只做规则匹配与入队。
                bindingsSnapshot = bindingsFromIndex.ToList();
            }

            foreach (PatchBinding binding in bindingsSnapshot)
            {
                if (!MatchRules(binding.Rules, instance, args))
                    continue;

                // 命中后再重新拿锁补发事件，避免在 Harmony 回调里长期持锁或引用已被删除的订阅对象。
                lock (SyncRoot)
                {
                    // Re-checks the id because the subscription may have been removed between
                    // taking the snapshot and matching the rules. Stale bindings then produce no
                    // event.
                    if (!Subscriptions.TryGetValue(binding.SubscriptionId, out Subscription? currentSubscription))
                        continue;

                    // 事件对象按“订阅”单独建模，后续 UDP 发送路径可以直接复用订阅 ID。
                    string? instanceName = instance == null
                        ? null
                        : ReadInstanceMember(instance, "Name")?.ToString();

                    // All event data is serialized right here on the calling thread, at call time.
                    // The queue therefore holds plain JSON, and later flushing never touches game
                    // objects.
                    currentSubscription.Queue.Enqueue(new InterceptEvent(
                        originalMethod.DeclaringType?.FullName,
                        originalMethod.Name,
                        instanceName,
                        BuildInstanceCurrentHpNode(instance),
                        BuildEventArgs(instance, originalMethod, args)));
                }
            }
        }

        /// <summary>
        /// This matches every overload of that type's Kill by full type name and method name. All
        /// other methods are handled in the prefix.
        /// </summary>
        private static bool ShouldHandleInPostfix(MethodBase originalMethod)
        {
            // CreatureCmd.Kill 仅在真正死亡提交时记一次。
            return string.Equals(originalMethod.DeclaringType?.FullName, "MegaCrit.Sts2.Core.Commands.CreatureCmd", StringComparison.Ordinal)
                && string.Equals(originalMethod.Name, "Kill", StringComparison.Ordinal);
        }

        /// <summary>
        /// Yields null when there is no instance or when neither a property nor a field named
        /// CurrentHp can be read.
        /// </summary>
        private static JsonNode? BuildInstanceCurrentHpNode(object? instance)
        {
            if (instance == null)
                return null;

            // 生物 Hook 的 Instance 只传 Name 不足以支撑“我打死了谁”这类业务判断。
            // 这里把实例血量一起带上，后续语义层就能直接读 currentHp，而不用再二次兜底读 Creature 上下文。
            return SerializeEventValue(ReadInstanceMember(instance, "CurrentHp"));
        }

        /// <summary>
        /// One JSON entry is written per argument, in order, each produced by SerializeEventValue.
        /// </summary>
        private static JsonArray BuildEventArgs(object? instance, MethodBase originalMethod, object?[] args)
        {
            // 按调用顺序透传实际参数值。
            JsonArray jsonArgs = new JsonArray();
            foreach (object? arg in args)
                jsonArgs.Add(SerializeEventValue(arg));

            return jsonArgs;
        }

        /// <summary>
        /// Strings, bools and numeric primitives become JSON scalars, and enums become their name
        /// text. Other values, such as char or Guid, fall through to the object branch below.
        /// </summary>
        private static JsonNode? SerializeEventValue(object? value)
        {
            // 先把最常见的原始类型直接落成 JSON 标量，避免 OpenClaw 还要二次猜值类型。
            if (value == null)
                return null;

            switch (value)
            {
                case string stringValue:
                    return JsonValue.Create(stringValue);
                case bool boolValue:
                    return JsonValue.Create(boolValue);
                case byte byteValue:
                    return JsonValue.Create(byteValue);
                case sbyte sbyteValue:
                    return JsonValue.Create(sbyteValue);
                case short shortValue:
                    return JsonValue.Create(shortValue);
                case ushort ushortValue:
                    return JsonValue.Create(ushortValue);
                case int intValue:
                    return JsonValue.Create(intValue);
                case uint uintValue:
                    return JsonValue.Create(uintValue);
                case long longValue:
                    return JsonValue.Create(longValue);
                case ulong ulongValue:
                    return JsonValue.Create(ulongValue);
                case float floatValue:
                    return JsonValue.Create(floatValue);
                case double doubleValue:
                    return JsonValue.Create(doubleValue);
                case decimal decimalValue:
                    return JsonValue.Create(decimalValue);
                case Enum enumValue:
                    return JsonValue.Create(enumValue.ToString());
            }

            // 对数组/列表只展开少量常见字段，避免事件体过大。
            if (value is System.Collections.IEnumerable enumerable && value is not string)
            {
                JsonArray jsonArray = new JsonArray();
                int index = 0;
                foreach (object? item in enumerable)
                {
                    jsonArray.Add(SerializeEventValue(item));
                    index++;

                    // The check runs after an item is added, so exactly 8 entries are kept, not 7
                    // or 9.
                    if (index >= 8)
                        break;
                }

                return jsonArray;
            }

            // 对复杂对象只导出少量高价值字段，
            // 避免把整个 Unity/Godot 对象图打包进事件流。
            JsonObject jsonObject = new JsonObject
            {
                ["typeName"] = value.GetType().FullName
            };

            // 即便对象本身很复杂，也保留一个跨一次协议内稳定的引用标识，
            // 便于 OpenClaw 在同一条事件里把多个 Instance/Arg 视为“同一实体”。
            jsonObject["identityHash"] = System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(value);

            // Name and Side are emitted only when their text is not blank. IsPlayer and CurrentHp
            // are emitted whenever they are non-null, and are serialized recursively.
            string? nameValue = ReadInstanceMember(value, "Name")?.ToString();
            if (!string.IsNullOrWhiteSpace(nameValue))
                jsonObject["name"] = nameValue;

            string? sideValue = ReadInstanceMember(value, "Side")?.ToString();
            if (!string.IsNullOrWhiteSpace(sideValue))
                jsonObject["side"] = sideValue;

            object? isPlayerValue = ReadInstanceMember(value, "IsPlayer");
            if (isPlayerValue != null)
                jsonObject["isPlayer"] = SerializeEventValue(isPlayerValue);

            object? currentHpValue = ReadInstanceMember(value, "CurrentHp");
            if (currentHpValue != null)
                jsonObject["currentHp"] = SerializeEventValue(currentHpValue);

            return jsonObject;
        }

        /// <summary>
        /// Rules combine with AND, and the first failing rule ends the check. An empty rule list
        /// matches every call.
        /// </summary>
        private static bool MatchRules(List<Rule> rules, object? instance, object?[] args)
        {
            if (rules.Count == 0)
                return true;

            foreach (Rule rule in rules)
            {
                if (!MatchRule(rule, instance, args))
                    return false;
            }

            return true;
        }

        private static bool MatchRule(Rule rule, object? instance, object?[] args)
        {
            // The fixed paths are compared first. Indexed argument paths fall through to the two
            // TryMatch helpers, whose suffix sets do not overlap, and any other path fails.
            if (string.Equals(rule.Path, "instanceType", StringComparison.Ordinal))
                return MatchType(rule, instance?.GetType());

            if (string.Equals(rule.Path, "instanceIsPlayer", StringComparison.Ordinal))
                return MatchInstanceMember(rule, instance, "IsPlayer");

            if (string.Equals(rule.Path, "instanceSide", StringComparison.Ordinal))
                return MatchInstanceMember(rule, instance, "Side");

            if (string.Equals(rule.Path, "instanceName", StringComparison.Ordinal))
                return MatchInstanceMember(rule, instance, "Name");

            if (string.Equals(rule.Path, "instanceNetId", StringComparison.Ordinal))
                return MatchNetId(rule, instance);

            if (string.Equals(rule.Path, "instanceOwnerNetId", StringComparison.Ordinal))
                return MatchOwnerNetId(rule, instance);

            if (string.Equals(rule.Path, "instanceIsLocalPlayer", StringComparison.Ordinal))
                return MatchInstanceIsLocalPlayer(rule, instance);

            if (string.Equals(rule.Path, "instancePlayerNetId", StringComparison.Ordinal))
                return MatchInstancePlayerNetId(rule, instance);

            if (string.Equals(rule.Path, "instancePlayerIsLocalPlayer", StringComparison.Ordinal))
                return MatchInstancePlayerIsLocalPlayer(rule, instance);

            // Behaves the same as the generic TryMatchArgTypeRule for index 0. It fails when the
            // method has no arguments or when argument 0 is null.
            if (string.Equals(rule.Path, "dangerouslyFilterArg0Type", StringComparison.Ordinal))
            {
                Type? candidateType = args.Length == 0 ? null : args[0]?.GetType();
                return MatchType(rule, candidateType);
            }

            if (TryMatchArgTypeRule(rule, args))
                return true;

            if (TryMatchArgMemberRule(rule, args))
                return true;

            return false;
        }

        private static bool MatchNetId(Rule rule, object? instance)
        {
            // A null instance or a missing NetId fails the rule whatever its operator is.
            return MatchValue(rule, instance == null ? null : ReadInstanceMember(instance, "NetId"));
        }

        private static bool MatchOwnerNetId(Rule rule, object? instance)
        {
            if (instance == null)
                return false;

            object? owner = ReadInstanceMember(instance, "Owner");
            return MatchValue(rule, owner == null ? null : ReadInstanceMember(owner, "NetId"));
        }

        /// <summary>
        /// When either NetId is missing, this returns false before consulting the rule, so "equals
        /// False" fails too. The player-based variant below instead compares a computed false.
        /// </summary>
        private static bool MatchInstanceIsLocalPlayer(Rule rule, object? instance)
        {
            if (instance == null)
                return false;

            object? instanceNetId = ReadInstanceMember(instance, "NetId");
            object? localNetId = ReadLocalNetId();
            if (instanceNetId == null || localNetId == null)
                return false;

            // NetIds are compared through their ToString text, ignoring case, so numeric and
            // string ids of equal text count as the same.
            bool isLocalPlayer = string.Equals(instanceNetId.ToString(), localNetId.ToString(), StringComparison.OrdinalIgnoreCase);
            return MatchValue(rule, isLocalPlayer);
        }

        private static bool MatchInstancePlayerNetId(Rule rule, object? instance)
        {
            if (instance == null)
                return false;

            object? player = ReadInstanceMember(instance, "Player");
            return MatchValue(rule, player == null ? null : ReadInstanceMember(player, "NetId"));
        }

        private static bool MatchInstancePlayerIsLocalPlayer(Rule rule, object? instance)
        {
            if (instance == null)
                return false;

            object? player = ReadInstanceMember(instance, "Player");
            object? playerNetId = player == null ? null : ReadInstanceMember(player, "NetId");
            object? localNetId = ReadLocalNetId();

            // A missing Player, player NetId or local NetId yields false, which is still passed to
            // the rule. "equals False" therefore matches instances that have no player.
            bool isLocalPlayer = playerNetId != null
                && localNetId != null
                && string.Equals(playerNetId.ToString(), localNetId.ToString(), StringComparison.OrdinalIgnoreCase);

            return MatchValue(rule, isLocalPlayer);
        }

        private static bool MatchInstanceMember(Rule rule, object? instance, string memberName)
        {
            if (instance == null)
                return false;

            object? value = ReadInstanceMember(instance, memberName);
            return MatchValue(rule, value);
        }

        /// <summary>
        /// A property is tried before a field, and indexers are skipped. With these flags, private
        /// members declared on base types are not found. A getter that throws is logged and read as
        /// null.
        /// </summary>
        private static object? ReadInstanceMember(object instance, string memberName)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            Type type = instance.GetType();

            PropertyInfo? property = type.GetProperty(memberName, flags);
            if (property != null && property.GetIndexParameters().Length == 0)
            {
                try
                {
                    return property.GetValue(instance);
                }
                catch (Exception ex)
                {
                    PluginLog.Warn($"读取属性失败: {type.FullName}.{memberName}, {ex.GetType().Name}");
                    return null;
                }
            }

            FieldInfo? field = type.GetField(memberName, flags);
            if (field != null)
            {
                try
                {
                    return field.GetValue(instance);
                }
                catch (Exception ex)
                {
                    PluginLog.Warn($"读取字段失败: {type.FullName}.{memberName}, {ex.GetType().Name}");
                    return null;
                }
            }

            return null;
        }

        /// <summary>
        /// The context type is looked up across all loaded assemblies on every call, then NetId is
        /// read as a static property and, failing that, as a static field. Any failure yields null.
        /// </summary>
        private static object? ReadLocalNetId()
        {
            Type? localContextType = FindType("MegaCrit.Sts2.Core.Context.LocalContext");
            if (localContextType == null)
                return null;

            const BindingFlags flags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
            PropertyInfo? property = localContextType.GetProperty("NetId", flags);
            if (property != null && property.GetIndexParameters().Length == 0)
            {
                try
                {
                    return property.GetValue(null);
                }
                catch (Exception ex)
                {
                    PluginLog.Warn($"读取 LocalContext.NetId 属性失败: {ex.GetType().Name}");
                    return null;
                }
            }

            FieldInfo? field = localContextType.GetField("NetId", flags);
            if (field != null)
            {
                try
                {
                    return field.GetValue(null);
                }
                catch (Exception ex)
                {
                    PluginLog.Warn($"读取 LocalContext.NetId 字段失败: {ex.GetType().Name}");
                    return null;
                }
            }

            return null;
        }

        /// <summary>
        /// Path example: "dangerouslyFilterArg1AnyType" has a prefix of 20 characters and a
        /// 7-character suffix, which leaves "1" as the index.
        /// </summary>
        private static bool TryMatchArgTypeRule(Rule rule, object?[] args)
        {
            if (!rule.Path.StartsWith("dangerouslyFilterArg", StringComparison.Ordinal))
                return false;

            string suffix = string.Empty;
            // "AnyType" must be tested first because it also ends with "Type". Testing "Type"
            // first would leave "1Any" as the index text, and the parse would fail.
            if (rule.Path.EndsWith("AnyType", StringComparison.Ordinal))
                suffix = "AnyType";
            else if (rule.Path.EndsWith("Type", StringComparison.Ordinal))
                suffix = "Type";
            else
                return false;

            int prefixLength = "dangerouslyFilterArg".Length;
            int indexLength = rule.Path.Length - prefixLength - suffix.Length;
            if (!int.TryParse(rule.Path.Substring(prefixLength, indexLength), out int index))
                return false;

            // A rule naming an argument the method does not have fails, which makes the whole AND
            // fail.
            if (index < 0 || index >= args.Length)
                return false;

            if (suffix == "Type")
                return MatchType(rule, args[index]?.GetType());

            // The AnyType form succeeds when at least one element's runtime type matches. A
            // non-collection argument, a string or an empty collection fails.
            return MatchAnyElementType(rule, args[index]);
        }

        private static bool TryMatchArgMemberRule(Rule rule, object?[] args)
        {
            if (!rule.Path.StartsWith("dangerouslyFilterArg", StringComparison.Ordinal))
                return false;

            string memberName = string.Empty;
            bool anyElement = false;

            // Every "Any" suffix is tested before its shorter form because it ends with that form.
            // For example, "AnyName" also ends with "Name".
            if (rule.Path.EndsWith("AnyIsPlayer", StringComparison.Ordinal))
            {
                memberName = "IsPlayer";
                anyElement = true;
            }
            else if (rule.Path.EndsWith("IsPlayer", StringComparison.Ordinal))
            {
                memberName = "IsPlayer";
            }
            else if (rule.Path.EndsWith("AnySide", StringComparison.Ordinal))
            {
                memberName = "Side";
                anyElement = true;
            }
            else if (rule.Path.EndsWith("Side", StringComparison.Ordinal))
            {
                memberName = "Side";
            }
            else if (rule.Path.EndsWith("AnyName", StringComparison.Ordinal))
            {
                memberName = "Name";
                anyElement = true;
            }
            else if (rule.Path.EndsWith("Name", StringComparison.Ordinal))
            {
                memberName = "Name";
            }
            else if (rule.Path.EndsWith("AnyOwnerNetId", StringComparison.Ordinal))
            {
                memberName = "OwnerNetId";
                anyElement = true;
            }
            else if (rule.Path.EndsWith("OwnerNetId", StringComparison.Ordinal))
            {
                memberName = "OwnerNetId";
            }
            else if (rule.Path.EndsWith("AnyOwnerIsLocalPlayer", StringComparison.Ordinal))
            {
                memberName = "OwnerIsLocalPlayer";
                anyElement = true;
            }
            else if (rule.Path.EndsWith("OwnerIsLocalPlayer", StringComparison.Ordinal))
            {
                memberName = "OwnerIsLocalPlayer";
            }
            else if (rule.Path.EndsWith("AnyPlayerNetId", StringComparison.Ordinal))
            {
                memberName = "PlayerNetId";
                anyElement = true;
            }
            else if (rule.Path.EndsWith("PlayerNetId", StringComparison.Ordinal))
            {
                memberName = "PlayerNetId";
            }
            else if (rule.Path.EndsWith("AnyPlayerIsLocalPlayer", StringComparison.Ordinal))
            {
                memberName = "PlayerIsLocalPlayer";
                anyElement = true;
            }
            else if (rule.Path.EndsWith("PlayerIsLocalPlayer", StringComparison.Ordinal))
            {
                memberName = "PlayerIsLocalPlayer";
            }
            else
            {
                return false;
            }

            int prefixLength = "dangerouslyFilterArg".Length;
            // Example: "dangerouslyFilterArg2AnyName" has a suffix length of 3 + 4 = 7, and 28 -
            // 20 - 7 = 1, so the index text is "2".
            int suffixLength = (anyElement ? "Any" : string.Empty).Length + memberName.Length;
            int indexLength = rule.Path.Length - prefixLength - suffixLength;
            if (!int.TryParse(rule.Path.Substring(prefixLength, indexLength), out int index))
                return false;

            if (index < 0 || index >= args.Length)
                return false;

            if (!anyElement)
                return MatchMemberValue(rule, args[index], memberName);

            // For Any rules, the argument must be a non-string collection. One matching element is
            // enough, and a null element never matches.
            if (args[index] is not System.Collections.IEnumerable enumerable || args[index] is string)
                return false;

            foreach (object? item in enumerable)
            {
                if (MatchMemberValue(rule, item, memberName))
                    return true;
            }

            return false;
        }

        private static bool MatchMemberValue(Rule rule, object? instance, string memberName)
        {
            if (instance == null)
                return false;

            object? value;
            // These four names are derived values, built from Owner or Player and then NetId, not
            // members read directly. Every other name is read from the object itself.
            if (string.Equals(memberName, "OwnerNetId", StringComparison.Ordinal))
            {
                object? owner = ReadInstanceMember(instance, "Owner");
                value = owner == null ? null : ReadInstanceMember(owner, "NetId");
            }
            else if (string.Equals(memberName, "OwnerIsLocalPlayer", StringComparison.Ordinal))
            {
                object? owner = ReadInstanceMember(instance, "Owner");
                object? ownerNetId = owner == null ? null : ReadInstanceMember(owner, "NetId");
                object? localNetId = ReadLocalNetId();
                value = ownerNetId != null
                    && localNetId != null
                    && string.Equals(ownerNetId.ToString(), localNetId.ToString(), StringComparison.OrdinalIgnoreCase);
            }
            else if (string.Equals(memberName, "PlayerNetId", StringComparison.Ordinal))
            {
                object? player = ReadInstanceMember(instance, "Player");
                value = player == null ? null : ReadInstanceMember(player, "NetId");
            }
            else if (string.Equals(memberName, "PlayerIsLocalPlayer", StringComparison.Ordinal))
            {
                object? player = ReadInstanceMember(instance, "Player");
                object? playerNetId = player == null ? null : ReadInstanceMember(player, "NetId");
                object? localNetId = ReadLocalNetId();
                value = playerNetId != null
                    && localNetId != null
                    && string.Equals(playerNetId.ToString(), localNetId.ToString(), StringComparison.OrdinalIgnoreCase);
            }
            else
            {
                value = ReadInstanceMember(instance, memberName);
            }
            return MatchValue(rule, value);
        }

        /// <summary>
        /// "equals" compares ToString text ignoring case; for example, a bool true prints "True"
        /// and still matches "true". "regex" is case-sensitive and unanchored, so any substring can
        /// match. Any other operator fails.
        /// </summary>
        private static bool MatchValue(Rule rule, object? value)
        {
            if (value == null)
                return false;

            string valueText = value.ToString() ?? string.Empty;

            if (string.Equals(rule.Operator, "equals", StringComparison.Ordinal))
                return string.Equals(valueText, rule.Value, StringComparison.OrdinalIgnoreCase);

            if (string.Equals(rule.Operator, "regex", StringComparison.Ordinal))
                return Regex.IsMatch(valueText, rule.Value);

            return false;
        }

        private static bool MatchAnyElementType(Rule rule, object? value)
        {
            if (value is not System.Collections.IEnumerable enumerable || value is string)
                return false;

            foreach (object? item in enumerable)
            {
                Type? itemType = item?.GetType();
                if (MatchType(rule, itemType))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// A null type, from a null instance, a null argument or a static target, always fails.
        /// "equals" here is case-sensitive on the full name, unlike MatchValue.
        /// </summary>
        private static bool MatchType(Rule rule, Type? candidateType)
        {
            if (candidateType == null)
                return false;

            if (string.Equals(rule.Operator, "assignableTo", StringComparison.Ordinal))
            {
                // The expected type is resolved by name on every check. If no loaded assembly
                // defines it, the rule fails.
                Type? expectedType = FindType(rule.Value);
                return expectedType != null && expectedType.IsAssignableFrom(candidateType);
            }

            if (string.Equals(rule.Operator, "equals", StringComparison.Ordinal))
                return string.Equals(candidateType.FullName, rule.Value, StringComparison.Ordinal);

            if (string.Equals(rule.Operator, "regex", StringComparison.Ordinal))
                return Regex.IsMatch(candidateType.FullName ?? string.Empty, rule.Value);

            return false;
        }

        /// <summary>
        /// On any error, Methods is null and Error is set. Callers must check Error before reading
        /// Methods.
        /// </summary>
        private static ResolvedTarget ResolveTarget(JsonObject target)
        {
            JsonObject? selector = Sts2JsonHelper.GetObject(target, "selector");
            if (selector == null)
                return new ResolvedTarget(null!, new List<Rule>(), "target 缺少 selector");

            string? rootType = Sts2JsonHelper.GetString(selector, "rootType");
            JsonObject? member = Sts2JsonHelper.GetObject(selector, "member");
            string? kind = Sts2JsonHelper.GetString(member, "kind");
            string? memberName = Sts2JsonHelper.GetString(member, "name");
            JsonArray? rules = Sts2JsonHelper.GetArray(selector, "rules");

            if (string.IsNullOrWhiteSpace(rootType) || string.IsNullOrWhiteSpace(memberName))
                return new ResolvedTarget(null!, new List<Rule>(), "selector 缺少 rootType 或 member.name");

            if (!string.Equals(kind, "method", StringComparison.Ordinal))
                return new ResolvedTarget(null!, new List<Rule>(), "最小验证版只支持 member.kind = method");

            Type? type = FindType(rootType);
            if (type == null)
                return new ResolvedTarget(null!, new List<Rule>(), $"未找到类型 '{rootType}'");

            // 跨 Godot/.NET 版本时方法重载数量可能变化，因此这里采用“按方法名收敛所有同名方法，再交由 Harmony 自动复制补丁”的策略。
            // 这样可以兼容像 Kill(__instance) 这种重载缺失场景，而不必每次新版本都手工枚举参数指纹。
            List<MethodInfo> methods = ResolveMethods(type, memberName);
            if (methods.Count == 0)
            {
                // Only for the Creature root type with a name containing "Death" does a miss also
                // log the candidate methods, to help pick the right name.
                if (string.Equals(rootType, "MegaCrit.Sts2.Core.Entities.Creatures.Creature", StringComparison.Ordinal)
                    && memberName.Contains("Death", StringComparison.Ordinal))
                {
                    PluginLog.Info("Creature 死亡候选方法: " + string.Join(", ", DescribeCandidateMethods(type, "Death", "Dead", "Kill", "Hp")));
                }

                return new ResolvedTarget(null!, new List<Rule>(), $"未找到方法 '{rootType}.{memberName}'");
            }

            List<Rule> parsedRules = ResolveRules(rules);
            return new ResolvedTarget(methods, parsedRules, null);
        }

        /// <summary>
        /// Entries are dropped silently when they are not objects, have an unknown path, or have a
        /// blank operator or value. The operator itself is not validated here; an unknown one
        /// simply never matches.
        /// </summary>
        private static List<Rule> ResolveRules(JsonArray? rules)
        {
            List<Rule> parsedRules = new();
            if (rules == null)
                return parsedRules;

            foreach (JsonNode? ruleNode in rules)
            {
                if (ruleNode is not JsonObject ruleObj)
                    continue;

                string? path = Sts2JsonHelper.GetString(ruleObj, "path");
                if (!string.Equals(path, "instanceType", StringComparison.Ordinal)
                    && !string.Equals(path, "instanceIsPlayer", StringComparison.Ordinal)
                    && !string.Equals(path, "instanceIsLocalPlayer", StringComparison.Ordinal)
                    && !string.Equals(path, "instancePlayerNetId", StringComparison.Ordinal)
                    && !string.Equals(path, "instancePlayerIsLocalPlayer", StringComparison.Ordinal)
                    && !string.Equals(path, "instanceSide", StringComparison.Ordinal)
                    && !string.Equals(path, "instanceName", StringComparison.Ordinal)
                    && !string.Equals(path, "instanceNetId", StringComparison.Ordinal)
                    && !string.Equals(path, "instanceOwnerNetId", StringComparison.Ordinal)
                    && !string.Equals(path, "dangerouslyFilterArg0Type", StringComparison.Ordinal)
                    && !Regex.IsMatch(path ?? string.Empty, "^dangerouslyFilterArg\\d+(Type|AnyType|IsPlayer|AnyIsPlayer|Side|AnySide|Name|AnyName|OwnerNetId|AnyOwnerNetId|OwnerIsLocalPlayer|AnyOwnerIsLocalPlayer|PlayerNetId|AnyPlayerNetId|PlayerIsLocalPlayer|AnyPlayerIsLocalPlayer)$"))
                {
                    continue;
                }

                string? ruleOperator = Sts2JsonHelper.GetString(ruleObj, "operator");
                string? ruleValue = Sts2JsonHelper.GetString(ruleObj, "value");
                if (string.IsNullOrWhiteSpace(ruleOperator) || string.IsNullOrWhiteSpace(ruleValue))
                    continue;

                parsedRules.Add(new Rule
                {
                    Path = path!,
                    Operator = ruleOperator,
                    Value = ruleValue
                });
            }

            return parsedRules;
        }

        private static List<MethodInfo> ResolveMethods(Type rootType, string memberName)
        {
            const BindingFlags methodFlags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
            List<MethodInfo> methods = new();
            foreach (MethodInfo method in rootType.GetMethods(methodFlags))
            {
                if (!string.Equals(method.Name, memberName, StringComparison.Ordinal))
                    continue;

                methods.Add(method);
            }

            return methods;
        }

        /// <summary>
        /// Each method is listed once, even if several keywords hit, with its parameter type short
        /// names. Overloads appear as separate entries, and the list is sorted ordinally for stable
        /// logs.
        /// </summary>
        private static List<string> DescribeCandidateMethods(Type rootType, params string[] keywords)
        {
            const BindingFlags methodFlags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
            List<string> matches = new();

            foreach (MethodInfo method in rootType.GetMethods(methodFlags))
            {
                foreach (string keyword in keywords)
                {
                    if (!method.Name.Contains(keyword, StringComparison.Ordinal))
                        continue;

                    ParameterInfo[] parameters = method.GetParameters();
                    List<string> paramDescriptions = new();
                    foreach (ParameterInfo parameter in parameters)
                        paramDescriptions.Add(parameter.ParameterType.Name);

                    matches.Add($"{method.Name}({string.Join(", ", paramDescriptions)})");
                    break;
                }
            }

            matches.Sort(StringComparer.Ordinal);
            return matches;
        }

        /// <summary>
        /// The first assembly that defines the name wins. Assemblies that throw during lookup are
        /// skipped, and null means no match anywhere.
        /// </summary>
        private static Type? FindType(string fullName)
        {
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    Type? type = assembly.GetType(fullName);
                    if (type != null)
                        return type;
                }
                catch
                {
                }
            }

            return null;
        }

        /// <summary>
        /// Callers must hold SyncRoot. A method loses its Harmony patch only when its binding list
        /// becomes empty, so other subscriptions on that method keep working.
        /// </summary>
        private static void RemoveSubscriptionBindings(string id)
        {
            if (!Subscriptions.TryGetValue(id, out Subscription? subscription))
                return;

            foreach (MethodBase methodInfo in subscription.Methods)
            {
                if (!PatchBindings.TryGetValue(methodInfo, out List<PatchBinding>? bindings))
                    continue;

                bindings.RemoveAll(binding => binding.SubscriptionId == id);

                // 当某个方法下已经没有任何订阅绑定时，同步摘掉 Harmony Patch，
                // 这样内存里的索引和游戏进程里的真实补丁状态才能保持一致。
                if (bindings.Count == 0)
                {
                    PatchBindings.Remove(methodInfo);
                    harmony?.Unpatch(methodInfo, PrefixMethod);
                    harmony?.Unpatch(methodInfo, PostfixMethod);
                }
            }

            Subscriptions.Remove(id);
        }

        /// <summary>
        /// A null id is sent as an empty string, so the response always carries an id field.
        /// </summary>
        private static string BuildErrorResponse(string command, string? id, string error)
        {
            return Sts2JsonHelper.BuildResponse(command, new JsonObject
            {
                ["id"] = id ?? string.Empty,
                ["error"] = error
            });
        }

        /// <summary>
        /// Holds one client subscription. Hooks fill its queue and TryFlushEvents drains it, while
        /// the Methods and PatchedMethodKeys lists are only touched under SyncRoot.
        /// </summary>
        private sealed class Subscription
        {
            internal required string Id;
            internal required string Signature;
            internal int MaxEventsPerFrame;
            /// <summary>
            /// Keys are "Type.Name" without parameters, so several overloads share a single entry.
            /// </summary>
            internal readonly List<string> PatchedMethodKeys = new();
            internal readonly ConcurrentQueue<InterceptEvent> Queue = new();
            // 同一个订阅可能绑定多个方法重载，例如 Kill(__instance) 与 Kill(__instance, doInstantKill)。
            internal readonly List<MethodBase> Methods = new();
        }

        private sealed class PatchBinding
        {
            // 绑定命中时不直接持有 Subscription 引用，避免已退订对象被回调线程继续写入。
            internal required string SubscriptionId;
            /// <summary>
            /// This list is the same instance for all overloads resolved from one target. It is
            /// only read after Subscribe builds it.
            /// </summary>
            internal required List<Rule> Rules;
        }

        /// <summary>
        /// Path, Operator and Value come from ResolveRules and are never blank.
        /// </summary>
        private sealed class Rule
        {
            internal required string Path;
            internal required string Operator;
            internal required string Value;
        }

        /// <summary>
        /// Holds an invocation already serialized at call time, so flushing never reads the live
        /// game objects again.
        /// </summary>
        private readonly record struct InterceptEvent(
            string? TypeName,
            string? MethodName,
            string? InstanceName,
            JsonNode? InstanceCurrentHp,
            JsonArray Args);

        /// <summary>
        /// Either Methods and Rules are filled and Error is null, or Error explains why resolution
        /// failed.
        /// </summary>
        private readonly record struct ResolvedTarget(
            IReadOnlyList<MethodInfo> Methods,
            List<Rule> Rules,
            string? Error);
    }
}
