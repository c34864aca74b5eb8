/*
 * Reports three Celeste player actions (death, climb start and dash start) as small JSON messages
 * over a loopback UDP server. Load starts the server before it attaches the hooks. Unload detaches
 * the hooks, then stops the server and clears it, after which SendEvent drops events. Each event
 * kind keeps its own counter. Incoming messages are ignored.
 */
using Celeste;
using Celeste.Mod;

using Microsoft.Xna.Framework;

namespace TorvozoBridgeCeleste;

public class TorvozoBridgeCelesteModule : EverestModule
{
    /// <summary>
    /// Assigned by the constructor, so it refers to the most recently constructed module.
    /// </summary>
    public static TorvozoBridgeCelesteModule Instance { get; private set; } = null!;

    // 日志前缀
    private const string LogTag = "TorvozoBridgeCeleste";

    // 端口号文件名(临时目录下), 供客户端完成 UDP 端口发现。
    private const string PortFileName = "torvozo-bridge-celeste-port";

    // UDP 服务器 (裸 UDP 协议)
    private UniversalMod.Shared.UdpServer? _udp;

    // 事件自增序号, 配合 Interlocked 使用。
    private int _deathSn;
    private int _climbSn;
    private int _dashSn;

    public TorvozoBridgeCelesteModule() => Instance = this;

    /// <summary>模组加载时调用, 挂钩原版状态与启动 UDP 服务器。</summary>
    public override void Load()
    {
        // Both log callbacks route through Everest's Logger under LogTag, so server messages carry
        // this mod's prefix.
        _udp = new UniversalMod.Shared.UdpServer(
            onMessage: OnMessageReceived,
            portFileName: PortFileName,
            logInfo: message => Logger.Log(LogLevel.Info, LogTag, message),
            logWarn: message => Logger.Log(LogLevel.Warn, LogTag, message));
        _udp.Start();

        On.Celeste.Player.Die += OnPlayerDie;
        On.Celeste.Player.ClimbBegin += OnClimbBegin;
        On.Celeste.Player.DashBegin += OnDashBegin;

        Logger.Log(LogLevel.Info, LogTag, "TorvozoBridgeCeleste 已加载");
    }

    /// <summary>模组卸载时调用, 恢复原版方法、关闭 UDP 服务器、清理临时端口文件。</summary>
    public override void Unload()
    {
        // Hooks are removed before the server stops, so no hook runs against a stopped server.
        On.Celeste.Player.Die -= OnPlayerDie;
        On.Celeste.Player.ClimbBegin -= OnClimbBegin;
        On.Celeste.Player.DashBegin -= OnDashBegin;
        _udp?.Stop();
        _udp = null;
    }

    /// <summary>
    /// 元事件信封协议: 自增序号 Interlocked.Increment 保证并发安全。
    /// 新增事件只需调用本方法并传入新的 command 字符串。
    /// </summary>
    private void SendEvent(string command, ref int counter)
    {
        if (_udp is null)
        {
            return;
        }
        // The counter is incremented before sending, so sequence numbers start at 1. For example,
        // the second dash sends {"command":"dash-event","data":{"sn":2}}. Send drops the message
        // if no client has sent a packet yet, but the number is still consumed.
        var sn = Interlocked.Increment(ref counter); // 线程安全无锁
        // 手动拼接 JSON 信封
        _udp.Send($"{{\"command\":\"{command}\",\"data\":{{\"sn\":{sn}}}}}");
    }

    /// <summary>
    /// 钩子: 先调用原方法(orig), 然后读取结果。
    /// </summary>
    private PlayerDeadBody OnPlayerDie(On.Celeste.Player.orig_Die orig, Player self,
        Vector2 direction, bool evenIfInvincible, bool registerDeathInStats)
    {
        var dead = orig(self, direction, evenIfInvincible, registerDeathInStats);

        // A null result means no dead body was produced, so no death event is sent.
        if (dead is not null)
        {
            SendEvent("death-event", ref _deathSn);
        }

        return dead;
    }

    /// <summary>On. 钩子: 先调用原方法(orig), 再发送事件。</summary>
    private void OnClimbBegin(On.Celeste.Player.orig_ClimbBegin orig, Player self)
    {
        orig(self);
        // Sent after orig, so the event follows the game's own climb setup.
        SendEvent("climb-event", ref _climbSn);
    }

    /// <summary>On. 钩子: 先调用原方法(orig), 再发送事件。</summary>
    private void OnDashBegin(On.Celeste.Player.orig_DashBegin orig, Player self)
    {
        orig(self);
        SendEvent("dash-event", ref _dashSn);
    }

    /// <summary>UDP 接收线程回调: 暂无入站命令, 空实现。</summary>
    private void OnMessageReceived(string rawMessage)
    {
    }
}
