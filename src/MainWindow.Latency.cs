using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace GarraLio
{
    public partial class MainWindow : Window
    {
        // A small page that answers 204, fetched through each config to time it.
        private const string PingProbeHost = "www.gstatic.com";
        private const string PingProbePath = "/generate_204";

        /// <summary>
        /// Milliseconds (at least 1) until a TCP connection to host:port opens, 0 when none does
        /// within three seconds. OpenVPN remotes are mostly UDP, where a TCP connect proves
        /// nothing, so those get an ICMP echo instead.
        /// </summary>
        private int MeasureLatency(string host, int port, string protocol)
        {
            try
            {
                if (protocol == "OpenVPN")
                {
                    using (Ping ping = new Ping())
                    {
                        PingReply reply = ping.Send(host, 3000);
                        return reply.Status == IPStatus.Success ? Math.Max(1, (int)reply.RoundtripTime) : 0;
                    }
                }

                // The name is resolved before the clock starts, so only the connect is timed.
                IPAddress address = Dns.GetHostAddresses(host)[0];
                using (Socket socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp))
                {
                    Stopwatch sw = Stopwatch.StartNew();
                    IAsyncResult ar = socket.BeginConnect(address, port, null, null);
                    if (!ar.AsyncWaitHandle.WaitOne(3000)) return 0;
                    socket.EndConnect(ar);
                    return Math.Max(1, (int)sw.ElapsedMilliseconds);
                }
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Sets each config's Ping, off the UI thread. With xray present, one batch config gives
        /// every entry it can carry its own SOCKS inbound, and a real HTTP request is timed
        /// through it; the rest, and every entry without xray, get MeasureLatency.
        /// </summary>
        private void MeasureConfigsAuthentic(List<VpnConfig> configs)
        {
            if (configs == null || configs.Count == 0) return;
            Dictionary<int, int> indexToPort = new Dictionary<int, int>();
            string batchJson = File.Exists(_xrayExePath) ? XrayConfigBuilder.BuildBatchPingConfig(configs, _settings, GetAvailablePort(20800), out indexToPort) : null;

            if (batchJson != null)
            {
                string configPath = Path.Combine(_coreDir, "nitro_ping.json");
                Process xray = null;
                try
                {
                    File.WriteAllBytes(configPath, new UTF8Encoding(false).GetBytes(batchJson));
                    xray = Process.Start(new ProcessStartInfo(_xrayExePath, "run -c nitro_ping.json") { WorkingDirectory = _coreDir, CreateNoWindow = true, UseShellExecute = false });
                    // The inbounds open once xray has read its config; the first one stands for
                    // all of them.
                    int firstPort = -1;
                    foreach (int port in indexToPort.Values) { firstPort = port; break; }
                    for (int i = 0; i < 30 && MeasureLatency("127.0.0.1", firstPort, "") == 0; i++) Thread.Sleep(100);
                    Parallel.ForEach(indexToPort, entry => configs[entry.Key].Ping = MeasureThroughSocks(entry.Value));
                }
                catch
                {
                    indexToPort.Clear();
                }
                finally
                {
                    try { if (xray != null && !xray.HasExited) xray.Kill(); } catch { }
                    try { File.Delete(configPath); } catch { }
                }
            }

            Parallel.For(0, configs.Count, i =>
            {
                if (!indexToPort.ContainsKey(i)) configs[i].Ping = MeasureLatency(configs[i].Server, configs[i].Port, configs[i].Protocol);
            });
        }

        /// <summary>
        /// Times an HTTP request through a local SOCKS5 inbound, 0 on any failure. .NET
        /// Framework has no SOCKS proxy support, so the handshake is done on the socket.
        /// </summary>
        private static int MeasureThroughSocks(int socksPort)
        {
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    client.ReceiveTimeout = 5000;
                    client.SendTimeout = 5000;
                    Stopwatch sw = Stopwatch.StartNew();
                    client.Connect(IPAddress.Loopback, socksPort);
                    NetworkStream stream = client.GetStream();
                    Func<int, byte[]> read = count =>
                    {
                        byte[] buf = new byte[count];
                        for (int got = 0; got < count;)
                        {
                            int n = stream.Read(buf, got, count - got);
                            if (n <= 0) throw new IOException("SOCKS connection closed");
                            got += n;
                        }
                        return buf;
                    };

                    // Greeting with no authentication, then CONNECT to the probe by name.
                    stream.Write(new byte[] { 5, 1, 0 }, 0, 3);
                    if (read(2)[1] != 0) return 0;
                    byte[] host = Encoding.ASCII.GetBytes(PingProbeHost);
                    byte[] request = new byte[7 + host.Length];
                    request[0] = 5; request[1] = 1; request[3] = 3; request[4] = (byte)host.Length;
                    Buffer.BlockCopy(host, 0, request, 5, host.Length);
                    request[5 + host.Length] = 0;
                    request[6 + host.Length] = 80;
                    stream.Write(request, 0, request.Length);
                    byte[] head = read(4);
                    if (head[1] != 0) return 0;
                    // The bound address that follows depends on its type: IPv4, a name or IPv6.
                    read((head[3] == 1 ? 4 : (head[3] == 4 ? 16 : read(1)[0])) + 2);

                    byte[] get = Encoding.ASCII.GetBytes("GET " + PingProbePath + " HTTP/1.1\r\nHost: " + PingProbeHost + "\r\nConnection: close\r\n\r\n");
                    stream.Write(get, 0, get.Length);
                    if (Encoding.ASCII.GetString(read(5)) != "HTTP/") return 0;
                    return Math.Max(1, (int)sw.ElapsedMilliseconds);
                }
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Tests new configs in the background, then redraws and saves the list as the ping
        /// badge does. Nothing is measured while a connection is up, since that would time the
        /// tunnel rather than the servers.
        /// </summary>
        private void AutoPingConfigs(List<VpnConfig> configs)
        {
            if (_isConnected || configs == null || configs.Count == 0) return;
            ThreadPool.QueueUserWorkItem(delegate
            {
                try { MeasureConfigsAuthentic(configs); } catch { }
                try { Dispatcher.BeginInvoke((Action)(() => { RefreshConfigsList(); SaveConfigs(); })); } catch { }
            });
        }
    }
}
