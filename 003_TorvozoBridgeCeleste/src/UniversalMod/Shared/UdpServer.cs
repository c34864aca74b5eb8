using System.Net;
using System.Net.Sockets;
using System.Text;

namespace UniversalMod.Shared;

/// <summary>
/// 跨 Mono 平台的 UDP 服务通用组件，可在任意 Celeste 模组插件中以源码形式复用。
/// 设计:
///   - 绑定 127.0.0.1 的动态端口并把端口号写入临时目录文件, 供客户端读取。
///   - 后台线程循环收包, 通过委托 <see cref="_onMessage"/> 把文本交回调用方 (由调用方负责反序列化)。
///   - 暴露 <see cref="Send"/>, 把响应写回最近一次收到请求的客户端端点。
/// </summary>
internal sealed class UdpServer
{
    /// <summary>端口号文件刷新间隔(毫秒), 1 秒一次。</summary>
    private const int PortFileRefreshIntervalMs = 1000;

    private readonly Action<string> _onMessage;
    private readonly string _portFileName;
    private readonly Action<string> _logInfo;
    private readonly Action<string> _logWarn;

    private UdpClient? _udp;
    private int _port;
    private string? _portFilePath;
    private Thread? _receiveThread;
    private Timer? _portFileTimer;
    private volatile bool _running;
    private volatile IPEndPoint? _clientEndpoint;

    /// <param name="onMessage">收到一帧消息后的回调 (原始 UTF-8 文本)；由调用方反序列化并派发。</param>
    /// <param name="portFileName">端口号文件在临时目录中的文件名, 不同模组应保持不同以避免冲突。</param>
    /// <param name="logInfo">信息级日志回调, 参数为待输出文本(由调用方负责加日志前缀)。</param>
    /// <param name="logWarn">警告级日志回调, 参数为待输出文本(由调用方负责加日志前缀)。</param>
    internal UdpServer(Action<string> onMessage, string portFileName, Action<string> logInfo, Action<string> logWarn)
    {
        _onMessage = onMessage;
        _portFileName = portFileName;
        _logInfo = logInfo;
        _logWarn = logWarn;
    }

    /// <summary>启动 UDP 监听, 绑定动态端口并启动后台接收线程。</summary>
    internal void Start()
    {
        _running = true;

        // 绑定动态端口(端口 0 由 OS 分配)
        _udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        // Port 0 asks the OS for a free port, so the real number is only known after binding and
        // must be read back here for the port file.
        _port = ((IPEndPoint)_udp.Client.LocalEndPoint!).Port;
        _portFilePath = Path.Combine(Path.GetTempPath(), _portFileName);

        // Written once right away so a client can find the port without waiting for the first
        // timer tick.
        WritePortFile();

        // 内嵌定时器: 1 秒刷新一次端口号文件
        _portFileTimer = new Timer(
            _ => WritePortFile(),
            null,
            PortFileRefreshIntervalMs,
            PortFileRefreshIntervalMs);

        // 启动后台 UDP 接收线程
        _receiveThread = new Thread(ReceiveLoop)
        {
            IsBackground = true,
            Name = _portFileName + "-UdpRecv"
        };
        _receiveThread.Start();

        _logInfo($"UDP 服务器已启动，端口 {_port}");
    }

    /// <summary>停止 UDP 监听、释放资源并删除端口号文件。</summary>
    internal void Stop()
    {
        // Cleared before closing the socket so the receive loop treats the resulting exception as
        // shutdown and exits without logging a warning.
        _running = false;
        // A port file write that the timer has already started is waited for, so it cannot
        // recreate the file after the delete below.
        using (var timerDone = new ManualResetEvent(false))
        {
            if (_portFileTimer is not null && _portFileTimer.Dispose(timerDone))
            {
                timerDone.WaitOne();
            }
        }
        try
        {
            // Closing the socket unblocks the pending Receive call, which is how the background
            // thread is made to leave its loop.
            _udp?.Close();
            if (_portFilePath is not null && File.Exists(_portFilePath))
            {
                File.Delete(_portFilePath);
            }
        }
        catch (Exception e)
        {
            _logWarn($"停止 UDP 服务器时出现异常: {e.Message}");
        }
    }

    /// <summary>
    /// 将文本回传给最近一次收到 UDP 请求的客户端。
    /// 若此前未收到过任何请求, 端点为空, 方法直接返回 (无可发送目标)。
    /// </summary>
    internal void Send(string message)
    {
        if (_udp is null || _clientEndpoint is null)
        {
            return;
        }
        try
        {
            var data = Encoding.UTF8.GetBytes(message);
            // Send runs on the game thread while the receive thread may replace _clientEndpoint;
            // the volatile field gives one consistent endpoint per read.
            _udp.Send(data, data.Length, _clientEndpoint);
        }
        catch (Exception e)
        {
            _logWarn($"UDP 发送失败: {e.Message}");
        }
    }

    private void WritePortFile()
    {
        if (_portFilePath is null)
        {
            return;
        }
        try
        {
            // 毫秒级 Unix 时间戳
            var tsMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // The file holds one JSON object, for example {"port":51234,"ts":1700000000000}; the
            // timestamp changes every second, so a stale ts tells a client the server is no longer
            // refreshing.
            var json = $"{{\"port\":{_port},\"ts\":{tsMs}}}";
            File.WriteAllText(_portFilePath, json);
        }
        catch (Exception e)
        {
            _logWarn($"写入端口文件失败: {e.Message}");
        }
    }

    private void ReceiveLoop()
    {
        if (_udp is null)
        {
            return;
        }
        while (_running)
        {
            try
            {
                // Receive overwrites this endpoint with the sender's address.
                var remote = new IPEndPoint(IPAddress.Any, 0);
                var bytes = _udp.Receive(ref remote);
                // Each received datagram replaces the reply target, so Send always answers whoever
                // sent the most recent packet; before any packet arrives there is no target and
                // Send drops messages.
                _clientEndpoint = remote;

                var raw = Encoding.UTF8.GetString(bytes);
                // Empty or whitespace-only datagrams still update the reply endpoint but are not
                // handed to the callback.
                if (!string.IsNullOrWhiteSpace(raw))
                {
                    _onMessage(raw);
                }
            }
            catch (ObjectDisposedException)
            {
                // 停止时由 _udp.Close() 抛出, 属于正常退出
                break;
            }
            catch (SocketException e)
            {
                // 仅在运行中打印异常
                if (_running)
                {
                    _logWarn($"UDP 接收异常: {e.Message}");
                }
            }
            catch (Exception e)
            {
                if (_running)
                {
                    _logWarn($"UDP 接收未知异常: {e.Message}");
                }
            }
        }
    }
}
