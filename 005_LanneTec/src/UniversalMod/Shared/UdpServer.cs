/*
 * Runs a loopback-only UDP endpoint on a port chosen by the OS and publishes that port in a JSON
 * file in the temp directory, which a timer rewrites every second. Start binds the socket, writes
 * the file, starts the timer and then a background receive thread. Each datagram's sender becomes
 * the target for Send, and non-blank UTF-8 text is passed to the message callback on the receive
 * thread. Stop clears _running, waits for the timer, closes the socket to unblock Receive and
 * deletes the file. Repeats of the same receive error are throttled to one warning per ten
 * seconds.
 */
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
        private const int SioUdpConnReset = unchecked((int)0x9800000C);
        /// <summary>
        /// Within this window, a receive error identical to the last logged one is only counted.
        /// </summary>
        private const long ReceiveErrorLogIntervalTicks = TimeSpan.TicksPerSecond * 10;
        private readonly Action<string> _onMessage;
        private readonly string _portFileName;
        private readonly Action<string> _logInfo, _logWarn;
        private UdpClient _udp;
        private int _port;
        private string _portFilePath;
        private Thread _receiveThread;
        private Timer _portFileTimer;
        private volatile bool _running;
        /// <summary>
        /// Written by the receive thread and read by Send on other threads. It stays null until the
        /// first datagram arrives, so Send drops messages until then.
        /// </summary>
        private volatile IPEndPoint _clientEndpoint;
        /// <summary>
        /// Throttling state, touched only by LogReceiveException on the receive thread.
        /// </summary>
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
            // Port 0 makes the OS pick a free port, and the actual number is read back from the
            // bound socket below.
            _udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            DisableWindowsUdpConnectionReset(_udp);
            _port = ((IPEndPoint)_udp.Client.LocalEndPoint).Port;
            _portFilePath = Path.Combine(Path.GetTempPath(), _portFileName);
            WritePortFile();
            _portFileTimer = new Timer(_ => WritePortFile(), null, PortFileRefreshIntervalMs, PortFileRefreshIntervalMs);
            // A background thread does not keep the process alive if Stop is never called.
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
                // Dispose(WaitHandle) returns false if the timer was already disposed, for example
                // on a second Stop, so the wait is skipped instead of blocking forever.
                if (_portFileTimer != null && _portFileTimer.Dispose(timerDone)) timerDone.WaitOne();
            }
            // Closing the socket makes the blocked Receive throw, and ReceiveLoop exits without
            // logging because _running is already false.
            try { _udp?.Close(); if (_portFilePath != null && File.Exists(_portFilePath)) File.Delete(_portFilePath); }
            catch (Exception ex) { _logWarn("停止 UDP 服务器时出现异常: " + ex.Message); }
        }

        internal void Send(string message)
        {
            if (_udp == null || _clientEndpoint == null) return;
            try { var bytes = Encoding.UTF8.GetBytes(message); _udp.Send(bytes, bytes.Length, _clientEndpoint); }
            catch (Exception ex) { _logWarn("UDP 发送失败: " + ex.Message); }
        }

        private void WritePortFile()
        {
            if (_portFilePath == null) return;
            // The doubled braces are literal braces, giving text like {"port":50123,"ts":<Unix
            // milliseconds>}, so the timestamp advances with each timer tick.
            try { var json = $"{{\"port\":{_port},\"ts\":{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}}}"; File.WriteAllText(_portFilePath, json); }
            catch (Exception ex) { _logWarn("写入端口文件失败: " + ex.Message); }
        }

        private void ReceiveLoop()
        {
            if (_udp == null)
                return;
            while (_running)
            {
                try
                {
                    var remote = new IPEndPoint(IPAddress.Any, 0);
                    var data = _udp.Receive(ref remote);
                    // Replies always go to whoever sent the most recent datagram.
                    _clientEndpoint = remote;
                    var msg = Encoding.UTF8.GetString(data);
                    if (!string.IsNullOrWhiteSpace(msg)) _onMessage(msg);
                }
                catch (ObjectDisposedException)
                {
                    break;
                }
                catch (SocketException ex)
                {
                    if (_running)
                    {
                        // A reset means the last reply target is unreachable, so it is dropped
                        // until another datagram arrives.
                        if (ex.SocketErrorCode == SocketError.ConnectionReset)
                            _clientEndpoint = null;
                        LogReceiveException("UDP 接收异常", ex);
                    }
                }
                catch (Exception ex)
                {
                    if (_running)
                        LogReceiveException("UDP 接收未知异常", ex);
                }
            }
        }

        /// <summary>
        /// The signature is exception type, socket error and message. Example: error A at 0 s is
        /// logged, A at 3 s and 6 s is counted (2), and A at 12 s is logged with a "2 suppressed"
        /// suffix, then the count resets. A different signature is logged at once and resets the
        /// count.
        /// </summary>
        private void LogReceiveException(string label, Exception exception)
        {
            var socketError = exception is SocketException socketException
                ? socketException.SocketErrorCode.ToString()
                : "n/a";
            var signature = exception.GetType().FullName + "|" + socketError + "|" + exception.Message;
            var now = DateTime.UtcNow.Ticks;
            if (_lastReceiveErrorSignature == signature &&
                now - _lastReceiveErrorLogTicks < ReceiveErrorLogIntervalTicks)
            {
                _suppressedReceiveErrorCount++;
                return;
            }

            var suppressedSummary = _lastReceiveErrorSignature == signature &&
                                    _suppressedReceiveErrorCount > 0
                ? $"；已抑制同类异常 {_suppressedReceiveErrorCount} 条"
                : string.Empty;
            _lastReceiveErrorSignature = signature;
            _lastReceiveErrorLogTicks = now;
            _suppressedReceiveErrorCount = 0;
            _logWarn($"{label}: socketError={socketError}, {exception.Message}{suppressedSummary}");
        }

        private void DisableWindowsUdpConnectionReset(UdpClient udp)
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                return;
            // A single zero byte as input turns off ConnectionReset reports caused by ICMP
            // port-unreachable replies to earlier sends; if this fails, only a warning is logged
            // and the server keeps running.
            try { udp.Client.IOControl(unchecked((IOControlCode)SioUdpConnReset), new byte[] { 0x00 }, null); }
            catch (Exception ex) { _logWarn("关闭 Windows UDP ConnectionReset 上报失败: " + ex.Message); }
        }
    }
}
