using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace UniversalMod.Shared
{
    internal sealed class UdpServer
    {
        private const int PortFileRefreshIntervalMs = 1000;
        private const long ReceiveErrorLogIntervalTicks = 10 * TimeSpan.TicksPerSecond;
        private const uint SioUdpConnReset = 0x9800000C;

        private readonly Action<string> _onMessage;
        private readonly string _portFileName;
        private readonly Action<string> _logInfo;
        private readonly Action<string> _logWarn;

        private UdpClient _udp;
        private int _port;
        private string _portFilePath;
        private Thread _receiveThread;
        private Timer _portFileTimer;
        private volatile bool _running;
        /// <summary>
        /// The receive thread writes this and Send reads it on whatever thread calls it; volatile
        /// makes the newest sender visible across threads.
        /// </summary>
        private volatile IPEndPoint _clientEndpoint;
        private string _lastReceiveErrorSignature;
        private long _lastReceiveErrorLogTicks;
        private int _suppressedReceiveErrorCount;

        internal UdpServer(Action<string> onMessage, string portFileName, Action<string> logInfo, Action<string> logWarn)
        {
            _onMessage = onMessage;
            _portFileName = portFileName;
            _logInfo = logInfo;
            _logWarn = logWarn;
        }

        internal void Start()
        {
            _running = true;
            // Port 0 lets the OS choose a free port, which is read back on the next lines; binding
            // to loopback keeps the socket off external interfaces.
            _udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            DisableWindowsUdpConnectionReset(_udp);
            _port = ((IPEndPoint)_udp.Client.LocalEndPoint).Port;
            _portFilePath = Path.Combine(Path.GetTempPath(), _portFileName);
            WritePortFile();
            // The port never changes after Start, so each rewrite only refreshes the ts field, in
            // Unix milliseconds.
            _portFileTimer = new Timer(_ => WritePortFile(), null, PortFileRefreshIntervalMs, PortFileRefreshIntervalMs);
            _receiveThread = new Thread(ReceiveLoop) { IsBackground = true, Name = _portFileName + "-UdpRecv" };
            _receiveThread.Start();
            _logInfo($"UDP 服务器已启动，端口 {_port}");
        }

        internal void Stop()
        {
            _running = false;
            // A port file write that the timer has already started is waited for, so it cannot
            // recreate the file after the delete below.
            using (var timerDone = new ManualResetEvent(false))
            {
                if (_portFileTimer != null && _portFileTimer.Dispose(timerDone))
                    timerDone.WaitOne();
            }
            try
            {
                // Closing the socket makes the blocked Receive throw; because _running is already
                // false, the loop exits instead of logging.
                _udp?.Close();
                if (_portFilePath != null && File.Exists(_portFilePath))
                    File.Delete(_portFilePath);
            }
            catch (Exception e)
            {
                _logWarn("停止 UDP 服务器时出现异常: " + e.Message);
            }
        }

        internal void Send(string message)
        {
            // Messages are silently dropped before any datagram has arrived, or after a
            // connection-reset error has cleared the endpoint.
            if (_udp == null || _clientEndpoint == null)
                return;
            try
            {
                byte[] data = Encoding.UTF8.GetBytes(message);
                _udp.Send(data, data.Length, _clientEndpoint);
            }
            catch (Exception e)
            {
                _logWarn("UDP 发送失败: " + e.Message);
            }
        }

        private void WritePortFile()
        {
            if (_portFilePath == null)
                return;
            try
            {
                string json = $"{{\"port\":{_port},\"ts\":{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}}}";
                File.WriteAllText(_portFilePath, json);
            }
            catch (Exception e)
            {
                _logWarn("写入端口文件失败: " + e.Message);
            }
        }

        private void ReceiveLoop()
        {
            if (_udp == null)
                return;
            while (_running)
            {
                try
                {
                    // Receive overwrites remote with the sender's address, so the latest sender
                    // becomes the reply target.
                    IPEndPoint remote = new IPEndPoint(IPAddress.Any, 0);
                    byte[] data = _udp.Receive(ref remote);
                    _clientEndpoint = remote;
                    string message = Encoding.UTF8.GetString(data);
                    if (!string.IsNullOrWhiteSpace(message))
                        _onMessage(message);
                }
                catch (ObjectDisposedException)
                {
                    break;
                }
                catch (SocketException socketException)
                {
                    if (!_running)
                        break;
                    // A reset means the last reply target is gone, so Send does nothing until a
                    // new datagram arrives.
                    if (socketException.SocketErrorCode == SocketError.ConnectionReset)
                        _clientEndpoint = null;
                    LogReceiveException("UDP 接收异常", socketException);
                }
                catch (Exception e)
                {
                    if (_running) LogReceiveException("UDP 接收未知异常", e);
                }
            }
        }

        private void LogReceiveException(string label, Exception exception)
        {
            // The signature combines exception type, socket error code (n/a for non-socket errors)
            // and message; only an exact repeat is throttled.
            string socketErrorCode = (exception as SocketException)?.SocketErrorCode.ToString() ?? "n/a";
            string signature = $"{exception.GetType().FullName}|{socketErrorCode}|{exception.Message}";
            long nowTicks = DateTime.UtcNow.Ticks;
            // Example: the same error at 0 s is logged, and at 3 s and 7 s it is counted (2). At
            // 12 s it is logged with "2 suppressed" appended, which restarts the 10-second window.
            if (_lastReceiveErrorSignature == signature &&
                nowTicks - _lastReceiveErrorLogTicks < ReceiveErrorLogIntervalTicks)
            {
                _suppressedReceiveErrorCount++;
                return;
            }

            // A different signature is logged at once and resets the count, without reporting how
            // many of the previous error were suppressed.
            string suppressedSuffix =
                _lastReceiveErrorSignature == signature && _suppressedReceiveErrorCount > 0
                    ? $"；已抑制同类异常 {_suppressedReceiveErrorCount} 条"
                    : string.Empty;
            _lastReceiveErrorSignature = signature;
            _lastReceiveErrorLogTicks = nowTicks;
            _suppressedReceiveErrorCount = 0;
            _logWarn($"{label}: socketError={socketErrorCode}, {exception.Message}{suppressedSuffix}");
        }

        private void DisableWindowsUdpConnectionReset(UdpClient udp)
        {
            // On Windows, an ICMP port-unreachable from an earlier send otherwise shows up as
            // ConnectionReset on a later receive; the zero byte in the IOControl input turns that
            // reporting off.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                return;
            try
            {
                udp.Client.IOControl(unchecked((int)SioUdpConnReset), new byte[] { 0 }, null);
            }
            catch (Exception e)
            {
                _logWarn("关闭 Windows UDP ConnectionReset 上报失败: " + e.Message);
            }
        }
    }
}
