/*
 * Starts a tunnel when the connect control is clicked. It checks that a configuration and an
 * engine executable exist, picks free local SOCKS and HTTP ports, and then either rewrites an
 * OpenVPN profile into a file in the core directory or builds a JSON config for one of two proxy
 * cores. The chosen engine runs as a hidden child process whose stdout and stderr feed a bounded
 * shared log, and a short wait runs off the UI thread. The session is then marked connected, or
 * torn down with the log tail shown. The _isConnecting flag is checked after each await, so
 * clearing it during a wait makes the method return without connecting.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using Drawing = System.Drawing;
using Forms = System.Windows.Forms;
using Media = System.Windows.Media;

namespace GarraLio
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// This is an async void event handler, so every failure has to be caught by the try block
        /// below. UI fields are touched only outside the Task.Run bodies; the background code
        /// touches only locals, coreLog and the connection flags.
        /// </summary>
        private async void Connect_Click(object sender, RoutedEventArgs e)
        {
            if (_activeConfig == null)
            {
                MessageBox.Show("Please select a VPN configuration first in the Configs tab!", "GarraLio");
                // Tab 1 is opened to match the message, which points at the configs tab.
                SwitchTab(1);
                return;
            }

            if (!File.Exists(_xrayExePath) && !File.Exists(_singboxExePath))
            {
                MessageBox.Show("VPN core engine was not found in core directory!", "GarraLio Error");
                return;
            }

            try
            {
                // The flag is set before any await because the wait loop, the latency probe and
                // the checks after each await all read it to detect an abort.
                _isConnecting = true;
                _lblHomeStatus.Text = "Status: Connecting…";
                _lblHomeStatus.Foreground = new SolidColorBrush(Color.FromRgb(245, 158, 11));
                _lblHomeSub.Text = "Connecting… (Tap to abort)";
                _ringPower.Stroke = new SolidColorBrush(Color.FromRgb(245, 158, 11));

                // A configured port of zero or less falls back to 10808 for SOCKS and 10809 for
                // HTTP, and the value is then passed to GetAvailablePort as a starting point.
                int initialSocksPort = _settings.SocksPort > 0 ? _settings.SocksPort : 10808;
                _activeSocksPort = GetAvailablePort(initialSocksPort);

                int initialHttpPort = _settings.HttpPort > 0 ? _settings.HttpPort : 10809;
                _activeHttpPort = GetAvailablePort(initialHttpPort);
                // If both settings are 10808, both lookups can return the same port; the HTTP port
                // is then looked up again from 10809 so the two inbounds do not collide.
                if (_activeHttpPort == _activeSocksPort)
                {
                    _activeHttpPort = GetAvailablePort(_activeSocksPort + 1);
                }

                // Protocol names are compared case-sensitively. Only Hysteria2 and TUIC ask for
                // the sing-box core.
                bool needsSingbox = _activeConfig.Protocol == "Hysteria2" || _activeConfig.Protocol == "TUIC";
                bool isOpenVpn = _activeConfig.Protocol == "OpenVPN";
                ProcessStartInfo startInfo = new ProcessStartInfo();
                // This is called before either branch, so it runs for every protocol, including
                // OpenVPN.
                AwgUdpProxy.StopActive();

                if (isOpenVpn)
                {
                    if (!File.Exists(_openvpnExePath))
                    {
                        // As on the other failure paths in this method, Disconnect runs before the
                        // message box is shown.
                        Disconnect();
                        MessageBox.Show("OpenVPN engine was not found in core directory or system path!", "GarraLio Error");
                        return;
                    }

                    string ovpnTempConfig = Path.Combine(_coreDir, "active_openvpn.ovpn");
                    // For OpenVPN, RawUrl carries the whole profile text; null is treated as an
                    // empty profile.
                    string rawOvpn = _activeConfig.RawUrl ?? "";

                    // Extract inline <auth-user-pass> ... </auth-user-pass> credentials into separate auth file
                    string ovpnAuthUser = "";
                    string ovpnAuthPass = "";
                    // Each inline credentials block is cut out of the profile. Its first non-empty
                    // line is the user and its second is the password, and an optional
                    // user=/username= or pass=/password= prefix is stripped. For example, the
                    // block "username=u1" / "password=p1" yields u1 and p1. A later non-empty
                    // block overwrites an earlier one.
                    rawOvpn = Regex.Replace(rawOvpn, @"<auth-user-pass>\s*([\s\S]*?)\s*</auth-user-pass>", delegate(Match m) {
                        string inner = m.Groups[1].Value.Trim();
                        if (inner.Length > 0) {
                            string[] lines = inner.Split(new char[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                            if (lines.Length >= 1) {
                                string uid = lines[0].Trim();
                                int eq = uid.IndexOf('=');
                                // The check is a prefix test, so any line starting with "user" and
                                // holding '=' loses everything up to and including the first '='.
                                if (eq >= 0 && (uid.StartsWith("username", StringComparison.OrdinalIgnoreCase) || uid.StartsWith("user", StringComparison.OrdinalIgnoreCase))) {
                                    uid = uid.Substring(eq + 1).Trim();
                                }
                                if (lines.Length >= 2) {
                                    string upw = lines[1].Trim();
                                    int peq = upw.IndexOf('=');
                                    if (peq >= 0 && (upw.StartsWith("password", StringComparison.OrdinalIgnoreCase) || upw.StartsWith("pass", StringComparison.OrdinalIgnoreCase))) {
                                        upw = upw.Substring(peq + 1).Trim();
                                    }
                                    ovpnAuthPass = upw;
                                }
                                ovpnAuthUser = uid;
                            }
                        }
                        // Returning an empty string removes the whole block, tags included, from
                        // rawOvpn.
                        return "";
                    }, RegexOptions.IgnoreCase);

                    string ovpnAuthFile = Path.Combine(_coreDir, "ovpn_auth.txt");
                    // Credentials count as present only when a user name was found; a block
                    // holding just an empty password is ignored.
                    bool hasOvpnAuth = !string.IsNullOrEmpty(ovpnAuthUser);
                    if (hasOvpnAuth)
                    {
                        // The file is UTF-8 without a BOM, with the user on the first line and the
                        // password on the second. An empty password still produces an empty second
                        // line.
                        File.WriteAllText(ovpnAuthFile, ovpnAuthUser + "\n" + ovpnAuthPass + "\n", new UTF8Encoding(false));
                    }

                    // Pre-test connectivity of OpenVPN remote endpoints
                    List<string> remoteLines = new List<string>();
                    List<string> outputLines = new List<string>();
                    bool hasDevDirective = false;
                    bool hasDevTapExplicit = false;
                    bool isTcpOvpn = false;

                    // StringSplitOptions.None keeps blank lines so the rewritten profile keeps its
                    // layout.
                    foreach (string line in rawOvpn.Split(new char[] { '\r', '\n' }, StringSplitOptions.None))
                    {
                        string trimmed = line.Trim();
                        string lower = trimmed.ToLowerInvariant();

                        // Any "proto tcp" variant counts as TCP; this only changes the default
                        // port used by the latency probe.
                        if (lower.StartsWith("proto tcp")) {
                            isTcpOvpn = true;
                        }

                        if (lower.StartsWith("dev tap")) {
                            hasDevTapExplicit = true;
                        }

                        // Skip directives that load plugins or run external programs
                        string[] words = lower.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                        // The keyword is the first word, or the third word after "setenv opt".
                        // Leading dashes are trimmed, so "--up x" and "setenv opt up x" both
                        // resolve to "up" and the line is dropped.
                        int kwIdx = (words.Length > 2 && words[0] == "setenv" && words[1] == "opt") ? 2 : 0;
                        string keyword = words.Length > kwIdx ? words[kwIdx].TrimStart('-') : "";
                        if (Array.IndexOf(new string[] {
                                "plugin", "up", "down", "route-up", "route-pre-down", "ipchange",
                                "client-connect", "client-disconnect", "learn-address", "tls-verify",
                                "auth-user-pass-verify", "tls-crypt-v2-verify", "script-security" }, keyword) >= 0) {
                            continue;
                        }

                        // Skip directives that are not passed through to the engine
                        if (lower.StartsWith("windows-driver ") || lower == "windows-driver" ||
                            lower.StartsWith("server-poll-timeout ") || lower == "server-poll-timeout" ||
                            lower.StartsWith("connect-timeout ") || lower == "connect-timeout" ||
                            lower.StartsWith("connect-retry") || lower == "connect-retry" ||
                            lower.StartsWith("resolv-retry") || lower == "resolv-retry" ||
                            lower.StartsWith("block-outside-dns ") || lower == "block-outside-dns" ||
                            lower.StartsWith("setenv opt block-outside-dns") || lower.StartsWith("fast-io ") || lower == "fast-io" ||
                            lower.StartsWith("nice ") || lower == "nice" ||
                            lower == "block-ipv6" || lower.StartsWith("block-ipv6 ") ||
                            lower.StartsWith("up ") || lower.StartsWith("down ") || lower.StartsWith("route-up") ||
                            lower.StartsWith("ipchange") || lower.StartsWith("client-connect") ||
                            lower.StartsWith("client-disconnect") || lower.StartsWith("script-security")) {
                            continue;
                        }

                        // Handle auth-user-pass credentials robustly
                        if (lower == "auth-user-pass" || lower.StartsWith("auth-user-pass ")) {
                            if (hasOvpnAuth) {
                                outputLines.Add("auth-user-pass ovpn_auth.txt");
                            }
                            continue;
                        }

                        // Only lines starting with "dev " count, so a profile with no such line
                        // gets "dev tun" added below.
                        if (lower.StartsWith("dev ")) hasDevDirective = true;

                        // Remote lines are collected apart from the rest so they can be reordered
                        // and reinserted as one block.
                        if (lower.StartsWith("remote "))
                        {
                            remoteLines.Add(trimmed);
                        }
                        else
                        {
                            outputLines.Add(line);
                        }
                    }

                    // Probing happens only when there is more than one remote, because a single
                    // remote has nothing to be ranked against.
                    if (remoteLines.Count > 1)
                    {
                        int bestIdx = -1;
                        int bestMs = int.MaxValue;
                        object lockObj = new object();
                        // At most the first six remotes are probed, in parallel on a pool thread
                        // so the UI stays responsive.
                        int testLimit = Math.Min(6, remoteLines.Count); // Test first 6 remotes
                        await Task.Run(delegate() {
                            Parallel.For(0, testLimit, delegate(int idx) {
                                string[] tokens = remoteLines[idx].Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                                if (tokens.Length < 2) return;
                                string host = tokens[1].Trim(new char[] { '[', ']' });
                                // The port defaults to 443 for TCP profiles and 1194 otherwise; a
                                // third token on the remote line overrides it.
                                int port = isTcpOvpn ? 443 : 1194;
                                if (tokens.Length > 2) int.TryParse(tokens[2], out port);

                                int ms = MeasureLatency(host, port, "OpenVPN");
                                // Only positive latencies count. The lock keeps bestMs and bestIdx
                                // updated as one pair. For example, if remotes 0, 1 and 2 measure
                                // 120 ms, 45 ms and fail, bestIdx ends as 1.
                                if (ms > 0) {
                                    lock(lockObj) { if (ms < bestMs) { bestMs = ms; bestIdx = idx; } }
                                }
                            });
                        });
                        // The user may have aborted during the probe, so nothing is written or
                        // started in that case.
                        if (!_isConnecting) return;
                        // A best index of 0 is already first, and -1 means no probe succeeded; in
                        // both cases the original order is kept.
                        if (bestIdx > 0)
                        {
                            string foundRemote = remoteLines[bestIdx];
                            remoteLines.RemoveAt(bestIdx);
                            remoteLines.Insert(0, foundRemote);
                        }
                    }

                    int insertIdx = 0;
                    // Remotes go after the leading comment lines. The scan stops at the first line
                    // that does not start with '#', including a blank line.
                    while (insertIdx < outputLines.Count && outputLines[insertIdx].TrimStart().StartsWith("#"))
                    {
                        insertIdx++;
                    }
                    outputLines.InsertRange(insertIdx, remoteLines);

                    if (!hasDevDirective)
                    {
                        // The fallback device is inserted at index 0, ahead of any header
                        // comments.
                        outputLines.Insert(0, "dev tun");
                    }

                    // Inject auth-user-pass directive pointing to ovpn_auth.txt if credentials were extracted and none is present
                    if (hasOvpnAuth)
                    {
                        if (!outputLines.Exists(delegate(string x) { return x.Trim().StartsWith("auth-user-pass", StringComparison.OrdinalIgnoreCase); }))
                        {
                            outputLines.Add("auth-user-pass ovpn_auth.txt");
                        }
                    }
                    // The profile is written with CRLF line endings and no BOM, to the name the
                    // command line refers to relatively.
                    File.WriteAllText(ovpnTempConfig, string.Join("\r\n", outputLines.ToArray()), new UTF8Encoding(false));

                    startInfo.FileName = _openvpnExePath;
                    // The wintun driver is requested only when the profile does not ask for a tap
                    // device and wintun.dll is present in the core directory.
                    string wintunArg = (!hasDevTapExplicit && File.Exists(Path.Combine(_coreDir, "wintun.dll"))) ? " --windows-driver wintun" : "";
                    startInfo.Arguments = "--config active_openvpn.ovpn --verb 3 --auth-nocache --resolv-retry 15 --data-ciphers AES-256-GCM:AES-128-GCM:CHACHA20-POLY1305:AES-256-CBC:AES-128-CBC --providers legacy default" + wintunArg;
                }
                else
                {
                    // Hysteria2 and TUIC use sing-box when it exists; everything else prefers xray
                    // and falls back to sing-box.
                    string selectedCore = (needsSingbox && File.Exists(_singboxExePath)) ? _singboxExePath : (File.Exists(_xrayExePath) ? _xrayExePath : _singboxExePath);
                    string configJson;
                    if (needsSingbox && File.Exists(_singboxExePath))
                    {
                        configJson = SingboxConfigBuilder.Build(_activeConfig, _settings, _activeSocksPort, _activeHttpPort);
                    }
                    else
                    {
                        configJson = XrayConfigBuilder.Build(_activeConfig, _settings, _activeSocksPort, _activeHttpPort);
                    }
                    string configPath = Path.Combine(_coreDir, "nitro_active.json");
                    // The file is written as UTF-8 bytes without a BOM, and the relative path in
                    // the arguments resolves against the working directory set below.
                    File.WriteAllBytes(configPath, new UTF8Encoding(false).GetBytes(configJson));

                    startInfo.FileName = selectedCore;
                    startInfo.Arguments = "run -c nitro_active.json";
                }

                // Both relative config names depend on this working directory. Redirecting output
                // requires UseShellExecute to be false.
                startInfo.WorkingDirectory = _coreDir;
                startInfo.CreateNoWindow = true;
                startInfo.UseShellExecute = false;
                startInfo.RedirectStandardOutput = true;
                startInfo.RedirectStandardError = true;

                // The handlers append to coreLog from pool threads, so every access locks it. The
                // 8192 check runs before each append, so the log can pass that size by at most one
                // line.
                StringBuilder coreLog = new StringBuilder();
                bool ovpnReady = false;

                _coreProcess = new Process();
                _coreProcess.StartInfo = startInfo;
                // Exited is raised only when this is enabled; the handler attached after startup
                // relies on it.
                _coreProcess.EnableRaisingEvents = true;
                _coreProcess.OutputDataReceived += delegate(object s, DataReceivedEventArgs ev)
                {
                    if (ev.Data == null) return;
                    lock (coreLog)
                    {
                        if (coreLog.Length < 8192) coreLog.AppendLine(ev.Data);
                        // Readiness is watched only on stdout and only for OpenVPN. Any of these
                        // markers ends the startup wait early. ROUTE_GATEWAY is not one of them:
                        // OpenVPN logs it at startup, before the tunnel is up.
                        if (isOpenVpn && !ovpnReady)
                        {
                            // The comparison is case-insensitive because the line is upper-cased
                            // first.
                            string up = ev.Data.ToUpperInvariant();
                            if (up.Contains("INITIALIZATION SEQUENCE COMPLETED") ||
                                (up.Contains("TUN/TAP DEVICE") && up.Contains("OPENED")) ||
                                up.Contains("ADD_ROUTE"))
                            {
                                ovpnReady = true;
                            }
                        }
                    }
                };
                _coreProcess.ErrorDataReceived += delegate(object s, DataReceivedEventArgs ev)
                {
                    // Stderr is only logged and never used to detect readiness.
                    if (ev.Data != null) { lock (coreLog) { if (coreLog.Length < 8192) coreLog.AppendLine(ev.Data); } }
                };
                await Task.Run(delegate() {
                    // If Start throws, the exception comes back through the await and is handled
                    // by the catch at the end.
                    _coreProcess.Start();
                    _coreProcess.BeginOutputReadLine();
                    _coreProcess.BeginErrorReadLine();

                    // Wait loop runs off the UI thread
                    int waitSeconds = isOpenVpn ? 8 : 3;
                    if (isOpenVpn) {
                        lock (coreLog) { if (coreLog.Length < 8192) coreLog.AppendLine("[GarraLio] Waiting for OpenVPN driver, adapter, and tunnel initialization..."); }
                    }
                    for (int i = 0; i < waitSeconds; i++)
                    {
                        if (!_isConnecting) break;
                        Thread.Sleep(1000);
                        if (_coreProcess != null && _coreProcess.HasExited) break;
                        if (isOpenVpn && ovpnReady) break;
                    }
                });

                // An abort during the wait leaves the connected state unset.
                if (!_isConnecting) return;

                // Success only means the process is still running after the wait; for OpenVPN,
                // readiness markers shorten the wait but are not required.
                if (_coreProcess != null && !_coreProcess.HasExited)
                {
                    // The handler compares against this captured process, so an older process that
                    // exits after a reconnect does not tear down the newer session. Exited fires
                    // off the UI thread, which is why the work is sent through the Dispatcher.
                    Process watchedProc = _coreProcess;
                    watchedProc.Exited += delegate(object s, EventArgs ev) {
                        Dispatcher.BeginInvoke(new Action(delegate() {
                            if (_coreProcess == watchedProc && (_isConnected || _isConnecting))
                            {
                                Disconnect();
                            }
                        }));
                    };

                    _isConnected = true;
                    _isConnecting = false;
                    _connectTime = DateTime.Now;
                    // The counters are zeroed and then a fresh baseline is read into the
                    // last-bytes fields, so later totals start from this moment.
                    _lastBytesIn = 0;
                    _lastBytesOut = 0;
                    _sessionBytesIn = 0;
                    _sessionBytesOut = 0;
                    GetTunnelNetworkBytes(out _lastBytesIn, out _lastBytesOut);
                    _uptimeTimer.Start();

                    _lblHomeStatus.Text = "Connected";
                    _ringPower.Fill = new SolidColorBrush(Color.FromRgb(220, 252, 231));
                    _lblHomeStatus.Foreground = new SolidColorBrush(Color.FromRgb(34, 197, 94));
                    _lblHomeSub.Text = isOpenVpn ? "OpenVPN Native Tunnel Active" : "Encrypted Tunnel Active";
                    _lblPowerText.Text = "DISCONNECT";
                    _ringPower.Stroke = new SolidColorBrush(Color.FromRgb(34, 197, 94));
                    _badgeProtected.Visibility = Visibility.Visible;
                    
                    if (_lblCoreInboundPorts != null)
                        _lblCoreInboundPorts.Text = isOpenVpn ? "OpenVPN TUN / DCO Active" : $"SOCKS5: {_activeSocksPort} | HTTP: {_activeHttpPort}";

                    if (_lblSidebarStatus != null) _lblSidebarStatus.Text = "Connected";
                    if (_dotSidebar != null) _dotSidebar.Fill = new SolidColorBrush(Color.FromRgb(34, 197, 94));
                    if (_lblSidebarServer != null) _lblSidebarServer.Text = _activeConfig.Name;
                    if (_lblSidebarProxy != null) _lblSidebarProxy.Text = isOpenVpn ? "System TUN: ON" : (_settings.SystemProxy ? "System Proxy: ON" : "System Proxy: OFF");

                    // The system proxy is set only for the proxy cores, pointing at the local HTTP
                    // inbound; OpenVPN uses its own tunnel device instead.
                    if (!isOpenVpn && _settings.SystemProxy)
                    {
                        SetWindowsSystemProxy(true, $"127.0.0.1:{_activeHttpPort}");
                    }
                    
                    // The DNS timer starts only when the AutoDnsSwitch setting is on.
                    if (_settings.AutoDnsSwitch) _dnsAutoSwitchTimer.Start();
                }
                else
                {
                    string log = "";
                    // The log is copied under the lock before Disconnect runs. Output handlers may
                    // still fire during shutdown.
                    lock (coreLog) { log = coreLog.ToString().Trim(); }
                    Disconnect();

                    string userMsg = isOpenVpn
                        ? "OpenVPN failed to start. Make sure GarraLio is run as Administrator and OpenVPN TAP/DCO driver is installed."
                        : "Failed to start tunnel. Check configuration or port availability.";
                    if (!string.IsNullOrEmpty(log))
                    {
                        string[] lines = log.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                        int start = Math.Max(0, lines.Length - 5);
                        string lastLines = string.Join("\n", lines, start, lines.Length - start);
                        userMsg += "\n\nCore diagnostic:\n" + lastLines;
                    }
                    MessageBox.Show(userMsg, "GarraLio Error");
                }
            }
            catch (Exception ex)
            {
                // Any exception, such as a failed file write or process start, resets the state
                // through Disconnect before the message is shown.
                Disconnect();
                MessageBox.Show("Connection error: " + ex.Message, "GarraLio Error");
            }
        }
    }
}
