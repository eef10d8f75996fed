using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace GarraLio
{
    /// <summary>
    /// Turns share links, subscriptions, pasted core configs and OpenVPN or WireGuard profiles
    /// into VpnConfig entries. Protocol takes the exact names the builders and the list filters
    /// compare, and RawUrl keeps what the builders read back later.
    /// </summary>
    public static class ConfigParser
    {
        /// <summary>
        /// One share link or one pasted core config, or null when the text is neither or is
        /// malformed. Name and Server are never null, since the list reads them unchecked.
        /// </summary>
        public static VpnConfig ParseSingle(string uri)
        {
            if (string.IsNullOrWhiteSpace(uri)) return null;
            string link = uri.Trim();
            try
            {
                if (link.StartsWith("{")) return ParseCoreJson(link);

                int schemeEnd = link.IndexOf("://", StringComparison.Ordinal);
                if (schemeEnd <= 0) return null;
                string scheme = link.Substring(0, schemeEnd).ToLowerInvariant();
                string body = link.Substring(schemeEnd + 3);
                string fragment = "";
                int hashIdx = body.IndexOf('#');
                if (hashIdx >= 0)
                {
                    fragment = Uri.UnescapeDataString(body.Substring(hashIdx + 1)).Trim();
                    body = body.Substring(0, hashIdx);
                }

                string protocol;
                if (scheme == "vless") protocol = "VLESS";
                else if (scheme == "trojan") protocol = "Trojan";
                else if (scheme == "hysteria2" || scheme == "hy2") protocol = "Hysteria2";
                else if (scheme == "tuic") protocol = "TUIC";
                else if (scheme == "wireguard" || scheme == "wg") protocol = "WireGuard";
                else if (scheme == "ss") protocol = "Shadowsocks";
                else if (scheme == "vmess") protocol = "VMess";
                else return null;

                string host;
                int port;
                if (protocol == "VMess")
                {
                    // The body is base64 JSON; a '?' after it carries nothing the entry needs.
                    int qIdx = body.IndexOf('?');
                    string json = TryDecodeBase64(qIdx >= 0 ? body.Substring(0, qIdx) : body);
                    Dictionary<string, object> obj = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
                    host = obj.ContainsKey("add") && obj["add"] != null ? obj["add"].ToString().Trim('[', ']', ' ') : "";
                    if (!obj.ContainsKey("port") || !int.TryParse(Convert.ToString(obj["port"]), out port)) return null;
                    if (obj.ContainsKey("ps") && obj["ps"] != null) fragment = obj["ps"].ToString().Trim();
                }
                else
                {
                    // The older Shadowsocks form is one base64 block, which may itself hold a '/'.
                    int from = body.LastIndexOf('@') + 1;
                    int cut = from > 0 || protocol != "Shadowsocks" ? body.IndexOfAny(new[] { '?', '/' }, from) : body.IndexOf('?');
                    string authority = cut >= 0 ? body.Substring(0, cut) : body;
                    // It carries "method:password@host:port" inside.
                    if (protocol == "Shadowsocks" && !authority.Contains("@")) authority = TryDecodeBase64(authority);
                    string hostPort = authority.Substring(authority.LastIndexOf('@') + 1);
                    if (!SplitHostPort(hostPort, protocol == "WireGuard" ? 51820 : 443, out host, out port)) return null;
                }
                if (string.IsNullOrEmpty(host) || port <= 0 || port > 65535) return null;

                return new VpnConfig
                {
                    Protocol = protocol,
                    Category = CategoryOf(protocol),
                    Server = host,
                    Port = port,
                    RawUrl = link,
                    Name = !string.IsNullOrEmpty(fragment) ? fragment : host + ":" + port
                };
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Never null. A subscription sent as one base64 block is decoded first. Lines that can't
        /// be read are passed over, and every config gets subId.
        /// </summary>
        public static List<VpnConfig> ParseAll(string content, string subId, string name)
        {
            List<VpnConfig> results = new List<VpnConfig>();
            if (string.IsNullOrWhiteSpace(content)) return results;
            string text = content.Trim();

            if (!text.Contains("://") && !text.StartsWith("{"))
            {
                // A decoded block counts only when it holds links, so a plain profile that
                // happens to be valid base64 is not mistaken for a subscription.
                string decoded = TryDecodeBase64(text);
                if (decoded.Contains("://")) text = decoded.Trim();
            }

            if (text.IndexOf("[Interface]", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                VpnConfig wg = ParseWireguardConf(text, name);
                if (wg != null) results.Add(wg);
            }
            else if (Regex.IsMatch(text, @"^\s*remote\s+\S+", RegexOptions.Multiline | RegexOptions.IgnoreCase))
            {
                VpnConfig ovpn = ParseOpenVpn(text, name);
                if (ovpn != null) results.Add(ovpn);
            }
            else if (text.StartsWith("{"))
            {
                VpnConfig json = ParseSingle(text);
                if (json != null) results.Add(json);
            }
            else
            {
                foreach (string raw in text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string line = raw.Trim();
                    if (line.StartsWith(NitroFormat.SchemePrefix, StringComparison.OrdinalIgnoreCase))
                    {
                        // A bundle that needs a password or is bound to another device throws;
                        // it is passed over like any other unreadable line.
                        try { results.AddRange(NitroFormat.Import(line, null, null)); } catch { }
                        continue;
                    }
                    VpnConfig cfg = ParseSingle(line);
                    if (cfg != null) results.Add(cfg);
                }
            }

            foreach (VpnConfig cfg in results) cfg.SubscriptionId = subId;
            return results;
        }

        /// <summary>
        /// The server and port come from the first "remote host [port]" line; the whole profile
        /// stays in RawUrl, which the connect path rewrites for the OpenVPN engine.
        /// </summary>
        public static VpnConfig ParseOpenVpn(string text, string name)
        {
            if (string.IsNullOrEmpty(text)) return null;
            Match m = Regex.Match(text, @"^\s*remote\s+(\S+)(?:[ \t]+(\d+))?", RegexOptions.Multiline | RegexOptions.IgnoreCase);
            if (!m.Success) return null;
            string host = m.Groups[1].Value.Trim('[', ']');
            return new VpnConfig
            {
                Protocol = "OpenVPN",
                Category = "OpenVPN",
                Server = host,
                Port = m.Groups[2].Success ? int.Parse(m.Groups[2].Value) : 1194,
                RawUrl = text,
                Name = !string.IsNullOrEmpty(name) ? name : host
            };
        }

        /// <summary>
        /// Reads a wg-quick profile. RawUrl becomes a wireguard:// link in the form the Xray
        /// builder's WireGuard branch reads: the private key before '@', then the peer and the
        /// AmneziaWG values as query parameters.
        /// </summary>
        public static VpnConfig ParseWireguardConf(string text, string name)
        {
            if (string.IsNullOrEmpty(text)) return null;
            Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string raw in text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("#") || line.StartsWith("[") || eq <= 0) continue;
                string key = line.Substring(0, eq).Trim();
                // The first value wins, so a second peer does not replace the first one's keys.
                if (!values.ContainsKey(key)) values[key] = line.Substring(eq + 1).Trim();
            }

            string privateKey, endpoint, host;
            int port;
            if (!values.TryGetValue("PrivateKey", out privateKey) || !values.TryGetValue("Endpoint", out endpoint)) return null;
            if (string.IsNullOrEmpty(privateKey) || !SplitHostPort(endpoint, 51820, out host, out port) || string.IsNullOrEmpty(host)) return null;

            string[][] map =
            {
                new[] { "publickey", "PublicKey" }, new[] { "presharedkey", "PresharedKey" }, new[] { "address", "Address" },
                new[] { "allowedips", "AllowedIPs" }, new[] { "mtu", "MTU" }, new[] { "keepalive", "PersistentKeepalive" },
                new[] { "reserved", "Reserved" }, new[] { "jc", "Jc" }, new[] { "jmin", "Jmin" }, new[] { "jmax", "Jmax" },
                new[] { "s1", "S1" }, new[] { "s2", "S2" }, new[] { "s3", "S3" }, new[] { "s4", "S4" },
                new[] { "h1", "H1" }, new[] { "h2", "H2" }, new[] { "h3", "H3" }, new[] { "h4", "H4" },
                new[] { "i1", "I1" }, new[] { "i2", "I2" }, new[] { "i3", "I3" }, new[] { "i4", "I4" }, new[] { "i5", "I5" }
            };
            List<string> query = new List<string>();
            foreach (string[] pair in map)
            {
                string v;
                if (values.TryGetValue(pair[1], out v) && !string.IsNullOrEmpty(v)) query.Add(pair[0] + "=" + Uri.EscapeDataString(v));
            }

            string displayName = !string.IsNullOrEmpty(name) ? name : host;
            string urlHost = host.Contains(":") ? "[" + host + "]" : host;
            return new VpnConfig
            {
                Protocol = "WireGuard",
                Category = "WireGuard",
                Server = host,
                Port = port,
                Name = displayName,
                RawUrl = "wireguard://" + Uri.EscapeDataString(privateKey) + "@" + urlHost + ":" + port + "?" + string.Join("&", query) + "#" + Uri.EscapeDataString(displayName)
            };
        }

        /// <summary>
        /// Standard or URL-safe base64, padding optional and white space ignored. Returns "" when
        /// the text isn't base64 or doesn't decode to UTF-8 text.
        /// </summary>
        public static string TryDecodeBase64(string s)
        {
            byte[] bytes = DecodeBase64Bytes(s);
            try { return bytes != null ? new UTF8Encoding(false, true).GetString(bytes) : ""; }
            catch { return ""; }
        }

        /// <summary>
        /// As TryDecodeBase64, with zlib or gzip data inflated first.
        /// </summary>
        public static string TryDecodeBase64AndDecompress(string s)
        {
            byte[] bytes = DecodeBase64Bytes(s);
            if (bytes == null) return "";
            try
            {
                bool gzip = bytes.Length > 2 && bytes[0] == 0x1F && bytes[1] == 0x8B;
                // A zlib header is 0x78 followed by a byte that makes the pair a multiple of 31.
                bool zlib = bytes.Length > 2 && bytes[0] == 0x78 && ((bytes[0] << 8) | bytes[1]) % 31 == 0;
                if (gzip || zlib)
                {
                    using (MemoryStream input = new MemoryStream(bytes, zlib ? 2 : 0, bytes.Length - (zlib ? 2 : 0)))
                    using (Stream inflater = gzip ? (Stream)new GZipStream(input, CompressionMode.Decompress) : new DeflateStream(input, CompressionMode.Decompress))
                    using (MemoryStream output = new MemoryStream())
                    {
                        inflater.CopyTo(output);
                        bytes = output.ToArray();
                    }
                }
                return new UTF8Encoding(false, true).GetString(bytes);
            }
            catch { return ""; }
        }

        /// <summary>
        /// Prefixes the name with the flag of the server's two-letter country domain, or with the
        /// dashboard's globe when there is none. A name that already starts with a flag is kept.
        /// </summary>
        public static string EnsureFlag(string name, string server)
        {
            string n = name ?? "";
            // A flag is a pair of regional indicator symbols, U+1F1E6 to U+1F1FF.
            if (n.Length >= 4 && char.IsSurrogatePair(n, 0) && char.ConvertToUtf32(n, 0) >= 0x1F1E6 && char.ConvertToUtf32(n, 0) <= 0x1F1FF) return n;

            string host = (server ?? "").Trim().TrimEnd('.');
            string tld = host.Substring(host.LastIndexOf('.') + 1).ToLowerInvariant();
            if (host.Contains(".") && Regex.IsMatch(tld, "^[a-z]{2}$"))
            {
                if (tld == "uk") tld = "gb";
                return char.ConvertFromUtf32(0x1F1E6 + tld[0] - 'a') + char.ConvertFromUtf32(0x1F1E6 + tld[1] - 'a') + " " + n;
            }
            return "🌐 " + n;
        }

        private static byte[] DecodeBase64Bytes(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            string clean = Regex.Replace(s, @"\s", "").Replace('-', '+').Replace('_', '/').TrimEnd('=');
            if (clean.Length == 0 || clean.Length % 4 == 1 || !Regex.IsMatch(clean, "^[A-Za-z0-9+/]+$")) return null;
            try { return Convert.FromBase64String(clean + new string('=', (4 - clean.Length % 4) % 4)); }
            catch { return null; }
        }

        /// <summary>
        /// Splits "host:port" or "[v6]:port"; the host comes back without brackets. A bare IPv6
        /// address has no port and gets the default.
        /// </summary>
        private static bool SplitHostPort(string hostPort, int defaultPort, out string host, out int port)
        {
            string hp = (hostPort ?? "").Trim();
            port = defaultPort;
            string portText = "";
            if (hp.StartsWith("["))
            {
                int close = hp.IndexOf(']');
                if (close < 0) { host = ""; return false; }
                host = hp.Substring(1, close - 1);
                if (hp.Length > close + 1 && hp[close + 1] == ':') portText = hp.Substring(close + 2);
            }
            else if (hp.IndexOf(':') >= 0 && hp.IndexOf(':') == hp.LastIndexOf(':'))
            {
                host = hp.Substring(0, hp.IndexOf(':'));
                portText = hp.Substring(hp.IndexOf(':') + 1);
            }
            else host = hp;
            return portText.Length == 0 || int.TryParse(portText, out port);
        }

        private static string CategoryOf(string protocol)
        {
            if (protocol == "Shadowsocks" || protocol == "Hysteria2" || protocol == "WireGuard") return protocol;
            return protocol == "TUIC" ? "Hysteria2" : "V2Ray";
        }

        /// <summary>
        /// A pasted core config: its first outbound that isn't freedom, blackhole or dns gives the
        /// protocol, server and port.
        /// </summary>
        private static VpnConfig ParseCoreJson(string json)
        {
            Dictionary<string, object> root = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Deserialize<Dictionary<string, object>>(json);
            if (root == null || !(root.ContainsKey("outbounds") && root["outbounds"] is IEnumerable outbounds)) return null;
            string[][] names = { new[] { "vless", "VLESS" }, new[] { "vmess", "VMess" }, new[] { "trojan", "Trojan" }, new[] { "shadowsocks", "Shadowsocks" }, new[] { "hysteria2", "Hysteria2" }, new[] { "wireguard", "WireGuard" } };
            foreach (object o in outbounds)
            {
                Dictionary<string, object> ob = o as Dictionary<string, object>;
                string p = ob != null && ob.ContainsKey("protocol") && ob["protocol"] != null ? ob["protocol"].ToString().ToLowerInvariant() : "";
                if (p == "" || p == "freedom" || p == "blackhole" || p == "dns") continue;

                string protocol = p;
                foreach (string[] pair in names) if (pair[0] == p) protocol = pair[1];
                string host = "";
                int port = 443;
                Dictionary<string, object> settings = ob.ContainsKey("settings") ? ob["settings"] as Dictionary<string, object> : null;
                if (settings != null)
                {
                    // vless and vmess list servers under vnext, the others under servers; a
                    // WireGuard peer has an endpoint instead.
                    string listKey = settings.ContainsKey("vnext") ? "vnext" : (settings.ContainsKey("servers") ? "servers" : "peers");
                    IEnumerable list = settings.ContainsKey(listKey) ? settings[listKey] as IEnumerable : null;
                    if (list != null)
                    {
                        foreach (object s in list)
                        {
                            Dictionary<string, object> server = s as Dictionary<string, object>;
                            if (server == null) break;
                            if (server.ContainsKey("endpoint")) SplitHostPort(Convert.ToString(server["endpoint"]), 51820, out host, out port);
                            if (server.ContainsKey("address")) host = Convert.ToString(server["address"]).Trim('[', ']');
                            if (server.ContainsKey("port")) int.TryParse(Convert.ToString(server["port"]), out port);
                            break;
                        }
                    }
                }
                string remarks = root.ContainsKey("remarks") && root["remarks"] != null ? root["remarks"].ToString() : "";
                return new VpnConfig
                {
                    Protocol = protocol,
                    Category = CategoryOf(protocol),
                    Server = host ?? "",
                    Port = port,
                    RawUrl = json,
                    Name = !string.IsNullOrEmpty(remarks) ? remarks : host + ":" + port
                };
            }
            return null;
        }
    }
}
