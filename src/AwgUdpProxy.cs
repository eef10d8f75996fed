using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Security.Cryptography;

namespace GarraLio
{
    public class AwgUdpProxy
    {
        private readonly string _remoteHost;
        private readonly int _remotePort;
        /// <summary>
        /// HandleOutbound sends _jc random filler datagrams before each handshake initiation, with
        /// lengths between _jmin and _jmax. _s1 to _s4 are the numbers of random bytes prepended to
        /// message types 1 to 4.
        /// </summary>
        private readonly int _jc, _jmin, _jmax, _s1, _s2, _s3, _s4;
        /// <summary>
        /// These are inclusive ranges of replacement type values for the four message kinds, and
        /// min == max gives a fixed value. HandleInbound also recognizes server packets by their
        /// type word falling inside these ranges.
        /// </summary>
        private readonly long _h1Min, _h1Max, _h2Min, _h2Max, _h3Min, _h3Max, _h4Min, _h4Max;
        /// <summary>
        /// Each string is a template that BuildCpsPacket expands. The results are sent in list
        /// order ahead of every handshake initiation.
        /// </summary>
        private readonly List<string> _iSigs;
        /// <summary>
        /// This is the key for the initiation's mac1 field. The field is recomputed whenever the
        /// type is rewritten, because mac1 covers the type bytes.
        /// </summary>
        private readonly byte[] _mac1Key;
        private readonly RNGCryptoServiceProvider _rng = new RNGCryptoServiceProvider();

        private UdpClient _udp;
        private IPAddress _remoteIp;
        private IPEndPoint _clientEp;
        private volatile bool _running;
        private Thread _rxThread;
        /// <summary>
        /// It is incremented atomically for each "c" tag, so the first value written is 1.
        /// </summary>
        private long _counter;

        /// <summary>
        /// The value stays 0 until Start binds the socket.
        /// </summary>
        public int LocalPort { get; private set; }

        public AwgUdpProxy(string remoteHost, int remotePort, string serverPubBase64,
            int jc, int jmin, int jmax, int s1, int s2, int s3, int s4,
            string h1Range, string h2Range, string h3Range, string h4Range,
            List<string> iSigs)
        {
            _remoteHost = remoteHost;
            _remotePort = remotePort;
            _jc = jc; _jmin = jmin; _jmax = jmax;
            _s1 = s1; _s2 = s2; _s3 = s3; _s4 = s4;
            ParseRange(h1Range, 1, out _h1Min, out _h1Max);
            ParseRange(h2Range, 2, out _h2Min, out _h2Max);
            ParseRange(h3Range, 3, out _h3Min, out _h3Max);
            ParseRange(h4Range, 4, out _h4Min, out _h4Max);
            _iSigs = iSigs ?? new List<string>();

            byte[] serverPub = new byte[32];
            try {
                // This accepts URL-safe base64 by mapping '-' and '_' back and restoring the
                // padding. For example, a 43-character key gets one '=' appended.
                string cleanPub = (serverPubBase64 ?? "").Trim().Replace('-', '+').Replace('_', '/');
                while (cleanPub.Length % 4 != 0) cleanPub += '=';
                serverPub = Convert.FromBase64String(cleanPub);
            } catch { }

            // The mac1 key is the 32-byte Blake2s hash of the label followed by the server's
            // public key.
            byte[] macKeyLabel = Encoding.ASCII.GetBytes("mac1----");
            byte[] macKeyMsg = new byte[macKeyLabel.Length + serverPub.Length];
            Buffer.BlockCopy(macKeyLabel, 0, macKeyMsg, 0, macKeyLabel.Length);
            Buffer.BlockCopy(serverPub, 0, macKeyMsg, macKeyLabel.Length, serverPub.Length);
            _mac1Key = Blake2s.Hash(macKeyMsg, null, 32);
        }

        /// <summary>
        /// This lock guards the single process-wide instance that EnsureActive and StopActive
        /// manage.
        /// </summary>
        private static readonly object _activeLock = new object();
        private static AwgUdpProxy _activeInstance;

        public static void StopActive()
        {
            lock (_activeLock)
            {
                if (_activeInstance != null)
                {
                    try { _activeInstance.Stop(); } catch { }
                    _activeInstance = null;
                }
            }
        }

        /// <summary>
        /// Returns the new LocalPort, or 0 if construction, resolution or binding throws. In the
        /// failure case no instance is left active, because the previous one was already stopped.
        /// </summary>
        public static int EnsureActive(string remoteHost, int remotePort, string serverPubBase64,
            int jc, int jmin, int jmax, int s1, int s2, int s3, int s4,
            string h1Range, string h2Range, string h3Range, string h4Range,
            List<string> iSigs)
        {
            StopActive();
            try
            {
                AwgUdpProxy proxy = new AwgUdpProxy(remoteHost, remotePort, serverPubBase64,
                    jc, jmin, jmax, s1, s2, s3, s4, h1Range, h2Range, h3Range, h4Range, iSigs);
                proxy.Start();
                // The instance is recorded only after Start has succeeded.
                lock (_activeLock) { _activeInstance = proxy; }
                return proxy.LocalPort;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Examples: "5-10" and "10-5" both give 5..10, "7" gives 7..7, and an empty string gives
        /// fallback..fallback. If the right side fails to parse, the range collapses to the left
        /// value. A failed left parse leaves it 0. Beyond the second dash, pieces are ignored. The
        /// callers pass the message's own type number as the fallback.
        /// </summary>
        private static void ParseRange(string raw, long fallback, out long minV, out long maxV)
        {
            string text = (raw ?? "").Trim();
            if (text.Contains("-"))
            {
                string[] parts = text.Split('-');
                long a = fallback, b = fallback;
                long.TryParse(parts[0].Trim(), out a);
                if (!long.TryParse(parts[1].Trim(), out b)) b = a;
                minV = Math.Min(a, b);
                maxV = Math.Max(a, b);
            }
            else
            {
                long v = fallback;
                if (!long.TryParse(text, out v)) v = fallback;
                minV = v;
                maxV = v;
            }
        }

        private uint NextU32()
        {
            byte[] b = new byte[4];
            _rng.GetBytes(b);
            return BitConverter.ToUInt32(b, 0);
        }

        private uint PickType(long minV, long maxV)
        {
            // If min >= max, min is returned without drawing a random number.
            if (minV >= maxV) return (uint)minV;
            // The span is inclusive. For example, 100..103 gives span 4, so min + r % 4 lands in
            // 100..103.
            ulong span = (ulong)(maxV - minV + 1);
            return (uint)(minV + (long)(NextU32() % span));
        }

        private byte[] RandBytes(int len)
        {
            byte[] b = new byte[len];
            if (len > 0) _rng.GetBytes(b);
            return b;
        }

        /// <summary>
        /// Expands tags such as &lt;b 0x..&gt;, &lt;r N&gt;, &lt;rc N&gt;, &lt;rd N&gt;, &lt;t&gt;
        /// and &lt;c&gt; into bytes, in their order. Text between tags is dropped and unknown tags
        /// add nothing. A template with no tags at all is sent as its UTF-8 text.
        /// </summary>
        private byte[] BuildCpsPacket(string spec)
        {
            using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
            {
                var matches = System.Text.RegularExpressions.Regex.Matches(spec ?? "", "<([a-zA-Z]+)(?:\\s+([^>]*))?>");
                if (matches.Count == 0) return Encoding.UTF8.GetBytes(spec ?? "");
                
                foreach (System.Text.RegularExpressions.Match m in matches)
                {
                    string tag = m.Groups[1].Value.ToLowerInvariant();
                    string val = m.Groups[2].Value.Trim();
                    if (tag == "b")
                    {
                        // An optional 0x prefix is stripped, non-hex characters are removed, and
                        // odd lengths get a leading zero. For example, "0xABC" writes 0x0A 0xBC.
                        string hex = val.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? val.Substring(2) : val;
                        hex = System.Text.RegularExpressions.Regex.Replace(hex, "[^0-9a-fA-F]", "");
                        if (hex.Length % 2 == 1) hex = "0" + hex;
                        for (int i = 0; i + 1 < hex.Length; i += 2)
                            ms.WriteByte(Convert.ToByte(hex.Substring(i, 2), 16));
                    }
                    else if (tag == "r")
                    {
                        // Lengths are clamped to 0..1400, and a missing or non-numeric length
                        // yields no bytes.
                        int len = 0; int.TryParse(val, out len); len = Math.Max(0, Math.Min(1400, len));
                        byte[] rb = RandBytes(len);
                        ms.Write(rb, 0, rb.Length);
                    }
                    else if (tag == "rc")
                    {
                        int len = 0; int.TryParse(val, out len); len = Math.Max(0, Math.Min(1400, len));
                        const string ch = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
                        // Writes random ASCII letters and digits.
                        for (int i = 0; i < len; i++) ms.WriteByte((byte)ch[(int)(NextU32() % (uint)ch.Length)]);
                    }
                    else if (tag == "rd")
                    {
                        int len = 0; int.TryParse(val, out len); len = Math.Max(0, Math.Min(1400, len));
                        // Writes random ASCII digits '0' to '9'.
                        for (int i = 0; i < len; i++) ms.WriteByte((byte)(48 + (NextU32() % 10)));
                    }
                    else if (tag == "t")
                    {
                        long ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                        // Writes the current Unix time in seconds as 8 bytes, most significant
                        // byte first.
                        for (int i = 7; i >= 0; i--) ms.WriteByte((byte)((ts >> (i * 8)) & 0xFF));
                    }
                    else if (tag == "c")
                    {
                        long c = Interlocked.Increment(ref _counter);
                        for (int i = 7; i >= 0; i--) ms.WriteByte((byte)((c >> (i * 8)) & 0xFF));
                    }
                }
                return ms.ToArray();
            }
        }

        /// <summary>
        /// The type field is little-endian, so bytes 01 00 00 00 read as 1.
        /// </summary>
        private static uint ReadU32LE(byte[] b, int off) { return (uint)(b[off] | (b[off + 1] << 8) | (b[off + 2] << 16) | (b[off + 3] << 24)); }
        private static void WriteU32LE(byte[] b, int off, uint val) { b[off] = (byte)(val & 0xFF); b[off + 1] = (byte)((val >> 8) & 0xFF); b[off + 2] = (byte)((val >> 16) & 0xFF); b[off + 3] = (byte)((val >> 24) & 0xFF); }

        /// <summary>
        /// Must run before any traffic flows, and throws if the host cannot be resolved. Among the
        /// resolved addresses, the first IPv4 one is preferred.
        /// </summary>
        public void Start()
        {
            string clean = (_remoteHost ?? "").Trim('[', ']', ' ');
            IPAddress ip;
            if (!IPAddress.TryParse(clean, out ip))
            {
                IPAddress[] addrs = Dns.GetHostAddresses(clean);
                foreach (IPAddress addr in addrs) {
                    if (addr.AddressFamily == AddressFamily.InterNetwork) { ip = addr; break; }
                }
                if (ip == null && addrs.Length > 0) ip = addrs[0];
            }
            if (ip == null) throw new Exception("Failed to resolve WireGuard host: " + clean);
            _remoteIp = ip;
            // The socket is bound to every local address of the server's family, since one bound
            // to loopback cannot reach a remote server. An IPv6 socket also takes IPv4, because
            // the core sends from 127.0.0.1. Port 0 lets the OS choose the port, and LocalPort
            // reports it back.
            bool v6 = ip.AddressFamily == AddressFamily.InterNetworkV6;
            _udp = new UdpClient(ip.AddressFamily);
            if (v6) _udp.Client.DualMode = true;
            _udp.Client.Bind(new IPEndPoint(v6 ? IPAddress.IPv6Any : IPAddress.Any, 0));
            LocalPort = ((IPEndPoint)_udp.Client.LocalEndPoint).Port;
            _running = true;
            _rxThread = new Thread(RxLoop); _rxThread.IsBackground = true; _rxThread.Start();
        }

        private void RxLoop()
        {
            IPEndPoint serverEp = new IPEndPoint(_remoteIp, _remotePort);
            while (_running)
            {
                try
                {
                    IPEndPoint recvEp = new IPEndPoint(IPAddress.Any, 0);
                    // Receive blocks until data arrives. Stop closes the socket, which makes this
                    // call throw, and the catch then exits because _running is false.
                    byte[] data = _udp.Receive(ref recvEp);
                    // A datagram shorter than 4 bytes has no type field and is dropped.
                    if (data == null || data.Length < 4) continue;

                    // On an IPv6 socket the client's 127.0.0.1 arrives as ::ffff:127.0.0.1.
                    if ((recvEp.Address.IsIPv4MappedToIPv6 ? recvEp.Address.MapToIPv4() : recvEp.Address).Equals(IPAddress.Loopback))
                    {
                        // Every loopback datagram updates the reply address, so replies follow the
                        // client's latest source port.
                        _clientEp = recvEp;
                        HandleOutbound(data, serverEp);
                    }
                    else if (_clientEp != null)
                    {
                        HandleInbound(data);
                    }
                }
                catch { if (!_running) break; }
            }
        }

        /// <summary>
        /// Only these sizes are rewritten: 148 bytes for an initiation, 92 for a response, 64 for a
        /// cookie reply and at least 32 for transport data. Anything else is forwarded unchanged.
        /// </summary>
        private void HandleOutbound(byte[] data, IPEndPoint remoteEp)
        {
            uint type = ReadU32LE(data, 0);
            byte[] modified = (byte[])data.Clone();
            int prepend = 0;

            if (type == 1 && modified.Length == 148)
            {
                // The signature packets are sent first, then the filler packets, then the
                // initiation itself.
                foreach (string sig in _iSigs)
                {
                    byte[] sigPkt = BuildCpsPacket(sig);
                    if (sigPkt.Length > 0) _udp.Send(sigPkt, sigPkt.Length, remoteEp);
                }
                if (_jc > 0)
                {
                    // Lengths are clamped to 0..1280, and max is raised to min if it is lower. For
                    // example, jmin 40 and jmax 70 give lengths 40..70. A zero length sends
                    // nothing.
                    int jminL = Math.Max(0, Math.Min(1280, _jmin));
                    int jmaxL = Math.Max(jminL, Math.Min(1280, _jmax));
                    for (int i = 0; i < _jc; i++)
                    {
                        int l = jminL == jmaxL ? jminL : jminL + (int)(NextU32() % (uint)(jmaxL - jminL + 1));
                        if (l > 0) { byte[] nj = RandBytes(l); _udp.Send(nj, nj.Length, remoteEp); }
                    }
                }
                uint nt = PickType(_h1Min, _h1Max);
                // mac1 covers bytes 0..115 of the initiation, including the type. After a rewrite
                // it is recomputed into bytes 116..131, while bytes 132..147 keep their value. If
                // the picked type is 1, the packet is left as it was.
                if (nt != 1)
                {
                    WriteU32LE(modified, 0, nt);
                    byte[] c = new byte[116]; Buffer.BlockCopy(modified, 0, c, 0, 116);
                    byte[] m = Blake2s.Hash(c, _mac1Key, 16);
                    Buffer.BlockCopy(m, 0, modified, 116, 16);
                }
                prepend = _s1;
            }
            else if (type == 2 && modified.Length == 92)
            {
                uint nt = PickType(_h2Min, _h2Max); if (nt != 2) WriteU32LE(modified, 0, nt);
                prepend = _s2;
            }
            else if (type == 3 && modified.Length == 64)
            {
                uint nt = PickType(_h3Min, _h3Max); if (nt != 3) WriteU32LE(modified, 0, nt);
                prepend = _s3;
            }
            else if (type == 4 && modified.Length >= 32)
            {
                uint nt = PickType(_h4Min, _h4Max); if (nt != 4) WriteU32LE(modified, 0, nt);
                prepend = _s4;
            }

            // For example, _s1 = 15 sends 15 random bytes followed by the 148-byte initiation, 163
            // bytes in total.
            if (prepend > 0)
            {
                byte[] outP = new byte[prepend + modified.Length];
                byte[] pd = RandBytes(prepend);
                Buffer.BlockCopy(pd, 0, outP, 0, prepend);
                Buffer.BlockCopy(modified, 0, outP, prepend, modified.Length);
                _udp.Send(outP, outP.Length, remoteEp);
            }
            else _udp.Send(modified, modified.Length, remoteEp);
        }

        /// <summary>
        /// Strips the random prefix from server traffic and restores the standard type. The checks
        /// run in the order 1, 2, 3, 4, and the first match wins. For example, with _s2 = 0, a
        /// 92-byte datagram whose first word lies in the type-2 range becomes a response with type
        /// 2.
        /// </summary>
        private void HandleInbound(byte[] data)
        {
            byte[] outP = null;
            if (data.Length == _s1 + 148) { uint t = ReadU32LE(data, _s1); if (t >= _h1Min && t <= _h1Max) { outP = new byte[148]; Buffer.BlockCopy(data, _s1, outP, 0, 148); WriteU32LE(outP, 0, 1); } }
            if (outP == null && data.Length == _s2 + 92) { uint t = ReadU32LE(data, _s2); if (t >= _h2Min && t <= _h2Max) { outP = new byte[92]; Buffer.BlockCopy(data, _s2, outP, 0, 92); WriteU32LE(outP, 0, 2); } }
            if (outP == null && data.Length == _s3 + 64) { uint t = ReadU32LE(data, _s3); if (t >= _h3Min && t <= _h3Max) { outP = new byte[64]; Buffer.BlockCopy(data, _s3, outP, 0, 64); WriteU32LE(outP, 0, 3); } }
            // Transport data is matched by a minimum length, so everything after the _s4 prefix is
            // kept.
            if (outP == null && data.Length >= _s4 + 32) { uint t = ReadU32LE(data, _s4); if (t >= _h4Min && t <= _h4Max) { outP = new byte[data.Length - _s4]; Buffer.BlockCopy(data, _s4, outP, 0, outP.Length); WriteU32LE(outP, 0, 4); } }
            if (outP == null)
            {
                // Packets that already carry a standard type and size are passed through
                // unchanged. Anything else is dropped.
                if ((data.Length == 148 && ReadU32LE(data, 0) == 1) || (data.Length == 92 && ReadU32LE(data, 0) == 2) || (data.Length == 64 && ReadU32LE(data, 0) == 3) || (data.Length >= 32 && ReadU32LE(data, 0) == 4)) outP = data;
            }
            if (outP != null && _clientEp != null) _udp.Send(outP, outP.Length, _clientEp);
        }

        /// <summary>
        /// _running is cleared before the socket is closed, so the receive thread exits instead of
        /// looping. The static active instance is cleared only by StopActive.
        /// </summary>
        public void Stop() { _running = false; try { if (_udp != null) _udp.Close(); } catch { } _udp = null; }
    }
}
