using System;
using System.Collections.Generic;
using System.IO;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;

namespace GarraLio
{
    public partial class MainWindow : Window
    {
        [DllImport("wininet.dll", SetLastError = true)]
        private static extern bool InternetSetOption(IntPtr hInternet, int dwOption, IntPtr lpBuffer, int dwBufferLength);

        // WinINet options that make running programs reread the proxy settings.
        private const int INTERNET_OPTION_SETTINGS_CHANGED = 39;
        private const int INTERNET_OPTION_REFRESH = 37;

        private void Connect()
        {
            Connect_Click(this, new RoutedEventArgs());
        }

        /// <summary>
        /// The power ring: a tap while connecting aborts, as the "Tap to abort" status says.
        /// </summary>
        private void ToggleConnection()
        {
            if (_isConnected || _isConnecting) Disconnect();
            else Connect();
        }

        /// <summary>
        /// Safe in any state: it ends the core and the relay, undoes the system proxy and the
        /// OpenVPN credentials file, and brings the status controls back to how they start.
        /// </summary>
        private void Disconnect()
        {
            // Connect_Click sets the proxy only for proxy cores, and the settings toggle keeps it
            // in step with SystemProxy while connected.
            bool proxyWasSet = _isConnected && _settings.SystemProxy && (_activeConfig == null || _activeConfig.Protocol != "OpenVPN");
            _isConnecting = false;
            _isConnected = false;
            _uptimeTimer.Stop();
            _dnsAutoSwitchTimer.Stop();

            System.Diagnostics.Process proc = _coreProcess;
            _coreProcess = null;
            if (proc != null)
            {
                // A process that never started or has already exited throws here.
                try { if (!proc.HasExited) proc.Kill(); } catch { }
            }
            AwgUdpProxy.StopActive();
            if (proxyWasSet) SetWindowsSystemProxy(false, "");
            try
            {
                string authFile = Path.Combine(_coreDir, "ovpn_auth.txt");
                if (File.Exists(authFile)) File.Delete(authFile);
            }
            catch { }

            _lblHomeStatus.Text = "Disconnected";
            _lblHomeStatus.Foreground = ThemeManager.TextPrimary;
            _lblHomeSub.Text = "Click to connect encrypted tunnel";
            _lblPowerText.Text = "CONNECT";
            _ringPower.Stroke = new SolidColorBrush(Color.FromRgb(226, 232, 240));
            _ringPower.Fill = new SolidColorBrush(Color.FromRgb(241, 245, 249));
            _badgeProtected.Visibility = Visibility.Collapsed;
            _lblSidebarStatus.Text = "Disconnected";
            _dotSidebar.Fill = new SolidColorBrush(Color.FromRgb(148, 163, 184));
            _lblSidebarServer.Text = "No active server";
            _lblSidebarProxy.Text = "System Proxy: OFF";
            _lblCoreInboundPorts.Text = "SOCKS5: " + _settings.SocksPort + " | HTTP: " + _settings.HttpPort;
            _lblHomeUptime.Text = "--:--:--";
            _lblSpeedDown.Text = "↓ Live Down: 0.0 KB/s";
            _lblSpeedUp.Text = "↑ Live Up: 0.0 KB/s";
            _lblSpeedDownHeader.Text = "↓ 0.0 KB/s";
            _lblSpeedUpHeader.Text = "↑ 0.0 KB/s";
            _lblTrafficTotal.Text = "Session Total Bandwidth: 0.00 MB";
        }

        /// <summary>
        /// The first port from start up on which nothing listens, over TCP or UDP.
        /// </summary>
        private int GetAvailablePort(int start)
        {
            HashSet<int> used = new HashSet<int>();
            try
            {
                IPGlobalProperties props = IPGlobalProperties.GetIPGlobalProperties();
                foreach (System.Net.IPEndPoint ep in props.GetActiveTcpListeners()) used.Add(ep.Port);
                foreach (System.Net.IPEndPoint ep in props.GetActiveUdpListeners()) used.Add(ep.Port);
            }
            catch { }
            for (int port = start; port <= 65535; port++)
            {
                if (!used.Contains(port)) return port;
            }
            return start;
        }

        /// <summary>
        /// Writes the current user's Internet Settings, with local addresses bypassed, then tells
        /// WinINet so that running programs take the change without a restart.
        /// </summary>
        private void SetWindowsSystemProxy(bool enable, string address)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings", true))
                {
                    if (key == null) return;
                    key.SetValue("ProxyEnable", enable ? 1 : 0, RegistryValueKind.DWord);
                    if (enable)
                    {
                        key.SetValue("ProxyServer", address);
                        key.SetValue("ProxyOverride", "localhost;127.*;10.*;172.16.*;172.17.*;172.18.*;172.19.*;172.20.*;172.21.*;172.22.*;172.23.*;172.24.*;172.25.*;172.26.*;172.27.*;172.28.*;172.29.*;172.30.*;172.31.*;192.168.*;<local>");
                    }
                }
                InternetSetOption(IntPtr.Zero, INTERNET_OPTION_SETTINGS_CHANGED, IntPtr.Zero, 0);
                InternetSetOption(IntPtr.Zero, INTERNET_OPTION_REFRESH, IntPtr.Zero, 0);
            }
            catch { }
        }

        /// <summary>
        /// Bytes received and sent so far over the interfaces that are up, loopback left out.
        /// </summary>
        private void GetTunnelNetworkBytes(out long bytesIn, out long bytesOut)
        {
            bytesIn = 0;
            bytesOut = 0;
            try
            {
                foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni.OperationalStatus != OperationalStatus.Up || ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    IPInterfaceStatistics stats = ni.GetIPStatistics();
                    bytesIn += stats.BytesReceived;
                    bytesOut += stats.BytesSent;
                }
            }
            catch { }
        }

        /// <summary>
        /// Runs each second while connected: uptime, the speeds since the last tick and the
        /// session's total.
        /// </summary>
        private void OnUptimeTick(object sender, EventArgs e)
        {
            if (!_isConnected) return;
            TimeSpan up = DateTime.Now - _connectTime;
            _lblHomeUptime.Text = $"{(int)up.TotalHours:00}:{up.Minutes:00}:{up.Seconds:00}";

            long nowIn, nowOut;
            GetTunnelNetworkBytes(out nowIn, out nowOut);
            // An adapter that goes away lowers the sums; that tick counts as no traffic.
            long deltaIn = Math.Max(0, nowIn - _lastBytesIn);
            long deltaOut = Math.Max(0, nowOut - _lastBytesOut);
            _lastBytesIn = nowIn;
            _lastBytesOut = nowOut;
            _sessionBytesIn += deltaIn;
            _sessionBytesOut += deltaOut;

            double kbIn = deltaIn / 1024.0, kbOut = deltaOut / 1024.0;
            _lblSpeedDown.Text = $"↓ Live Down: {kbIn:0.0} KB/s";
            _lblSpeedUp.Text = $"↑ Live Up: {kbOut:0.0} KB/s";
            _lblSpeedDownHeader.Text = $"↓ {kbIn:0.0} KB/s";
            _lblSpeedUpHeader.Text = $"↑ {kbOut:0.0} KB/s";
            _lblTrafficTotal.Text = $"Session Total Bandwidth: {(_sessionBytesIn + _sessionBytesOut) / 1048576.0:0.00} MB";
        }

        /// <summary>
        /// With "Reconnect on Network Change" on, a network that comes back while a connection is
        /// up gets a fresh core. The event arrives on a worker thread.
        /// </summary>
        private void OnNetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
        {
            if (!e.IsAvailable) return;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!_settings.ReconnectOnNetwork || !_isConnected) return;
                Disconnect();
                Connect();
            }));
        }
    }
}
