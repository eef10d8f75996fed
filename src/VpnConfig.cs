using System;
using System.Text;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace GarraLio
{
    /// <summary>
    /// Model for one proxy server entry; GenerateV2RayJson turns it into a complete client
    /// configuration with one proxy outbound plus direct and block outbounds.
    /// </summary>
    public class VpnConfig
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Protocol { get; set; }
        public string Server { get; set; }
        public int Port { get; set; }
        public string RawUrl { get; set; }
        public int Ping { get; set; }
        public bool IsActive { get; set; }
        public string SubscriptionId { get; set; }
        public string Category { get; set; }

        public string Message { get; set; }
        public bool IsLocked { get; set; }
        public long ExpiresAt { get; set; }
        public bool MobileOnly { get; set; }
        public string TargetDeviceId { get; set; }
        public bool IsSelected { get; set; }
        public bool IsPinned { get; set; }

        public VpnConfig()
        {
            // "N" format yields 32 hex digits with no hyphens, so every new entry gets a distinct
            // Id unless one is assigned later.
            Id = Guid.NewGuid().ToString("N");
            // -1 marks a server whose ping has not been measured yet; a real result is zero or
            // more.
            Ping = -1;
            Port = 443;
            Category = "V2Ray";
            Message = "";
            IsLocked = false;
            ExpiresAt = 0;
            MobileOnly = false;
            TargetDeviceId = "";
            IsSelected = false;
            IsPinned = false;
        }

        /// <summary>
        /// Never throws: any failure is caught and returned as a small JSON object holding only an
        /// "error" message.
        /// </summary>
        public string GenerateV2RayJson()
        {
            try
            {
                string rawUrl = RawUrl ?? "";
                string proto = (Protocol ?? "").ToLowerInvariant();
                // Falls back to "host:port" when Name is null or empty, for example
                // "example.org:443".
                string remarks = !string.IsNullOrEmpty(Name) ? Name : Server + ":" + Port;

                string parsedProtocol = "vless";
                var settings = new Dictionary<string, object>();
                var streamSettings = new Dictionary<string, object>();

                if (proto == "vless" || rawUrl.StartsWith("vless://", StringComparison.OrdinalIgnoreCase))
                {
                    parsedProtocol = "vless";
                    // Drops the "#remark" fragment so it cannot leak into the last query value.
                    string clean = rawUrl.Split('#')[0];
                    string uuid = "";
                    // Host and port come from the Server and Port properties, not from the link,
                    // so they must be filled in before this call.
                    string serverHost = Server;
                    int serverPort = Port;
                    var queryParams = new Dictionary<string, string>();

                    int atIdx = clean.IndexOf('@');
                    int schemeIdx = clean.IndexOf("://");
                    // The user id is the text between "://" and the first "@". If there is no "@",
                    // or it comes before the scheme, uuid stays empty.
                    if (schemeIdx != -1 && atIdx > schemeIdx)
                    {
                        uuid = clean.Substring(schemeIdx + 3, atIdx - (schemeIdx + 3));
                    }

                    int qIdx = clean.IndexOf('?');
                    if (qIdx != -1)
                    {
                        string queryStr = clean.Substring(qIdx + 1);
                        foreach (var pair in queryStr.Split('&'))
                        {
                            var pieces = pair.Split('=');
                            // Pairs without exactly one "=" are skipped. A value that itself holds
                            // a raw "=" is dropped, not truncated.
                            if (pieces.Length == 2)
                            {
                                // A repeated key keeps its last value.
                                queryParams[pieces[0]] = Uri.UnescapeDataString(pieces[1]);
                            }
                        }
                    }

                    // An all-zero id keeps the JSON well formed when the link has no id part.
                    string uuidSafe = !string.IsNullOrEmpty(uuid) ? uuid : "00000000-0000-0000-0000-000000000000";
                    string flow = queryParams.ContainsKey("flow") ? queryParams["flow"] : "";
                    string netType = queryParams.ContainsKey("type") ? queryParams["type"] : "tcp";
                    // With no security parameter the link is plain, unencrypted transport.
                    string security = queryParams.ContainsKey("security") ? queryParams["security"] : "none";
                    string pbk = queryParams.ContainsKey("pbk") ? queryParams["pbk"] : "";
                    string sid = queryParams.ContainsKey("sid") ? queryParams["sid"] : "";
                    // SNI falls back to the host parameter, then to the server address.
                    string sni = queryParams.ContainsKey("sni") ? queryParams["sni"] : (queryParams.ContainsKey("host") ? queryParams["host"] : serverHost);
                    string fp = queryParams.ContainsKey("fp") ? queryParams["fp"] : "chrome";

                    var userObj = new Dictionary<string, object> {
                        { "id", uuidSafe },
                        { "level", 8 },
                        { "encryption", "none" }
                    };
                    if (!string.IsNullOrEmpty(flow)) userObj["flow"] = flow;

                    settings["vnext"] = new List<object> {
                        new Dictionary<string, object> {
                            { "address", serverHost },
                            { "port", serverPort },
                            { "users", new List<object> { userObj } }
                        }
                    };

                    streamSettings["network"] = netType;
                    streamSettings["security"] = security;

                    // A header type of "none" is set only for tcp; other transports get just the
                    // network name and no transport-specific settings.
                    if (netType == "tcp")
                    {
                        streamSettings["tcpSettings"] = new Dictionary<string, object> {
                            { "header", new Dictionary<string, object> { { "type", "none" } } }
                        };
                    }

                    // Any security value other than reality or tls gets no security settings
                    // block.
                    if (security == "reality")
                    {
                        var realitySettings = new Dictionary<string, object> {
                            { "serverName", sni },
                            { "fingerprint", fp },
                            { "show", false },
                            { "publicKey", pbk },
                            { "shortId", sid },
                            { "spiderX", "" }
                        };
                        streamSettings["realitySettings"] = realitySettings;
                    }
                    else if (security == "tls")
                    {
                        streamSettings["tlsSettings"] = new Dictionary<string, object> {
                            { "serverName", sni },
                            { "fingerprint", fp },
                            { "allowInsecure", false }
                        };
                    }
                }
                else if (proto == "vmess" || rawUrl.StartsWith("vmess://", StringComparison.OrdinalIgnoreCase))
                {
                    parsedProtocol = "vmess";
                    string serverHost = Server;
                    int serverPort = Port;
                    string uuid = "00000000-0000-0000-0000-000000000000";
                    int aid = 0;
                    string netType = "tcp";
                    string security = "none";
                    string sni = "";

                    try
                    {
                        // URL-safe Base64 is read too, as ConfigParser reads it on import.
                        string b64 = rawUrl.Substring("vmess://".Length).Trim().Replace('-', '+').Replace('_', '/');
                        int mod4 = b64.Length % 4;
                        // Restores stripped Base64 padding. A length of 10 has 10 % 4 = 2, so "=="
                        // is added to reach 12.
                        if (mod4 > 0) b64 += new string('=', 4 - mod4);
                        var bytes = Convert.FromBase64String(b64);
                        string jsonStr = Encoding.UTF8.GetString(bytes);
                        var ser = new JavaScriptSerializer();
                        var dict = ser.Deserialize<Dictionary<string, object>>(jsonStr);

                        if (dict.ContainsKey("add")) serverHost = dict["add"].ToString();
                        // If the value does not parse as an integer, TryParse sets serverPort to
                        // 0, not back to Port.
                        if (dict.ContainsKey("port")) int.TryParse(dict["port"].ToString(), out serverPort);
                        if (dict.ContainsKey("id")) uuid = dict["id"].ToString();
                        if (dict.ContainsKey("aid")) int.TryParse(dict["aid"].ToString(), out aid);
                        if (dict.ContainsKey("net")) netType = dict["net"].ToString();
                        // Any non-empty "tls" value turns TLS on; an empty string turns it off.
                        if (dict.ContainsKey("tls")) security = !string.IsNullOrEmpty(dict["tls"].ToString()) ? "tls" : "none";
                        if (dict.ContainsKey("sni")) sni = dict["sni"].ToString();
                    }
                    // A link that can't be read is reported through the error JSON below, not
                    // written out with the placeholder id.
                    catch (Exception ex) { throw new FormatException("Invalid vmess link: " + ex.Message, ex); }

                    settings["vnext"] = new List<object> {
                        new Dictionary<string, object> {
                            { "address", serverHost },
                            { "port", serverPort },
                            { "users", new List<object> {
                                new Dictionary<string, object> {
                                    { "id", uuid },
                                    { "alterId", aid },
                                    { "security", "auto" }
                                }
                            } }
                        }
                    };

                    streamSettings["network"] = netType;
                    streamSettings["security"] = security;

                    if (security == "tls")
                    {
                        streamSettings["tlsSettings"] = new Dictionary<string, object> {
                            { "serverName", sni },
                            { "allowInsecure", false }
                        };
                    }
                }
                else if (proto == "trojan" || rawUrl.StartsWith("trojan://", StringComparison.OrdinalIgnoreCase))
                {
                    parsedProtocol = "trojan";
                    // The trojan password is taken from the same part of the link as the vless id.
                    // Address and port still come from Server and Port.
                    string clean = rawUrl.Split('#')[0];
                    string password = "";

                    int atIdx = clean.IndexOf('@');
                    int schemeIdx = clean.IndexOf("://");
                    if (schemeIdx != -1 && atIdx > schemeIdx)
                    {
                        password = Uri.UnescapeDataString(clean.Substring(schemeIdx + 3, atIdx - (schemeIdx + 3)));
                    }

                    settings["servers"] = new List<object> {
                        new Dictionary<string, object> {
                            { "address", Server },
                            { "port", Port },
                            { "password", password }
                        }
                    };

                    streamSettings["network"] = "tcp";
                    streamSettings["security"] = "tls";
                    // The server address is always used as the SNI, and TLS is always on for
                    // trojan.
                    streamSettings["tlsSettings"] = new Dictionary<string, object> {
                        { "serverName", Server },
                        { "allowInsecure", false }
                    };
                }
                else
                {
                    parsedProtocol = "vless";
                    settings["vnext"] = new List<object> {
                        new Dictionary<string, object> {
                            { "address", Server },
                            { "port", Port },
                            { "users", new List<object> {
                                new Dictionary<string, object> {
                                    { "id", "00000000-0000-0000-0000-000000000000" },
                                    { "level", 8 },
                                    { "encryption", "none" }
                                }
                            } }
                        }
                    };
                    streamSettings["network"] = "tcp";
                    streamSettings["security"] = "none";
                }

                var rootConfig = new Dictionary<string, object>
                {
                    { "remarks", remarks },
                    { "log", new Dictionary<string, object> { { "loglevel", "warning" } } },
                    {
                        "inbounds", new List<object> {
                            new Dictionary<string, object> {
                                { "tag", "socks" },
                                { "port", 10808 },
                                { "protocol", "socks" },
                                { "settings", new Dictionary<string, object> { { "auth", "noauth" }, { "udp", true }, { "userLevel", 8 } } },
                                { "sniffing", new Dictionary<string, object> { { "enabled", true }, { "destOverride", new List<string>{"http", "tls", "quic"} }, { "routeOnly", false } } }
                            }
                        }
                    },
                    {
                        "outbounds", new List<object> {
                            new Dictionary<string, object> {
                                { "tag", "proxy" },
                                { "protocol", parsedProtocol },
                                { "settings", settings },
                                { "streamSettings", streamSettings },
                                { "mux", new Dictionary<string, object> { { "enabled", false }, { "concurrency", -1 }, { "xudpConcurrency", 8 }, { "xudpProxyUDP443", "" } } }
                            },
                            new Dictionary<string, object> {
                                { "tag", "direct" },
                                { "protocol", "freedom" },
                                { "settings", new Dictionary<string, object> { { "domainStrategy", "UseIP" } } },
                                { "mux", new Dictionary<string, object> { { "enabled", false }, { "concurrency", 8 }, { "xudpConcurrency", 8 }, { "xudpProxyUDP443", "" } } }
                            },
                            new Dictionary<string, object> {
                                { "tag", "block" },
                                { "protocol", "blackhole" },
                                { "settings", new Dictionary<string, object> { { "response", new Dictionary<string, object> { { "type", "http" } } } } },
                                { "mux", new Dictionary<string, object> { { "enabled", false }, { "concurrency", 8 }, { "xudpConcurrency", 8 }, { "xudpProxyUDP443", "" } } }
                            }
                        }
                    },
                    {
                        "dns", new Dictionary<string, object> {
                            { "servers", new List<string> { "1.1.1.1" } },
                            { "hosts", new Dictionary<string, object> {
                                { "domain:googleapis.cn", "googleapis.com" },
                                { "dns.alidns.com", new List<string> { "223.5.5.5", "223.6.6.6", "2400:3200::1", "2400:3200:baba::1" } },
                                { "one.one.one.one", new List<string> { "1.1.1.1", "1.0.0.1", "2606:4700:4700::1111", "2606:4700:4700::1001" } },
                                { "dot.pub", new List<string> { "1.12.12.12", "120.53.53.53" } },
                                { "dns.google", new List<string> { "8.8.8.8", "8.8.4.4", "2001:4860:4860::8888", "2001:4860:4860::8844" } },
                                { "dns.quad9.net", new List<string> { "9.9.9.9", "149.112.112.112", "2620:fe::fe", "2620:fe::9" } },
                                { "common.dot.dns.yandex.net", new List<string> { "77.88.8.8", "77.88.8.1", "2a02:6b8::feed:0ff", "2a02:6b8:0:1::feed:0ff" } }
                            } },
                            { "queryStrategy", "UseIPv4" }
                        }
                    },
                    {
                        "routing", new Dictionary<string, object> {
                            { "domainStrategy", "AsIs" },
                            { "rules", new List<object> {
                                new Dictionary<string, object> { { "type", "field" }, { "ip", new List<string> { "1.1.1.1" } }, { "outboundTag", "proxy" }, { "port", "53" } },
                                new Dictionary<string, object> { { "type", "field" }, { "ip", new List<string> { "223.5.5.5" } }, { "outboundTag", "direct" }, { "port", "53" } },
                            } }
                        }
                    }
                };

                var serializer = new JavaScriptSerializer();
                // The default length limit would throw on large output; raising it keeps the
                // serializer from rejecting the config.
                serializer.MaxJsonLength = int.MaxValue;
                string raw = serializer.Serialize(rootConfig);
                return FormatJsonIndented(raw);
            }
            catch (Exception ex)
            {
                // Double quotes in the message become single quotes so the returned text stays
                // valid JSON. Backslashes and newlines are not escaped.
                return "{\n  \"error\": \"" + ex.Message.Replace("\"", "'") + "\"\n}";
            }
        }

        /// <summary>
        /// Re-indents compact JSON with two spaces per level and a space after each colon.
        /// Punctuation inside strings is left as is; whitespace already in the input is not
        /// removed.
        /// </summary>
        public static string FormatJsonIndented(string json)
        {
            // Null and empty input both return an empty string.
            if (string.IsNullOrEmpty(json)) return "";
            StringBuilder sb = new StringBuilder();
            int depth = 0;
            bool inQuotes = false;
            for (int i = 0; i < json.Length; i++)
            {
                char c = json[i];
                switch (c)
                {
                    case '"':
                        sb.Append(c);
                        bool escaped = false;
                        // A quote closes or opens a string only when it is preceded by an even
                        // number of backslashes. For example \" is escaped, and \\" is not.
                        int index = i;
                        while (index > 0 && json[--index] == '\\') escaped = !escaped;
                        if (!escaped) inQuotes = !inQuotes;
                        break;
                    case ',':
                        sb.Append(c);
                        if (!inQuotes)
                        {
                            sb.AppendLine();
                            sb.Append(new string(' ', depth));
                        }
                        break;
                    case '[':
                    case '{':
                        sb.Append(c);
                        if (!inQuotes)
                        {
                            sb.AppendLine();
                            depth += 2;
                            sb.Append(new string(' ', depth));
                        }
                        break;
                    case ']':
                    case '}':
                        // Empty containers still get a line break, so {} becomes "{", an indented
                        // blank line, and "}".
                        if (!inQuotes)
                        {
                            sb.AppendLine();
                            // Clamped at zero so unbalanced closing brackets cannot produce a
                            // negative indent.
                            depth = Math.Max(0, depth - 2);
                            sb.Append(new string(' ', depth));
                        }
                        sb.Append(c);
                        break;
                    case ':':
                        sb.Append(c);
                        if (!inQuotes) sb.Append(" ");
                        break;
                    default:
                        sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }
    }

    /// <summary>
    /// Subscription source and its usage figures. The labels and percentage are stored text and
    /// values, not computed here.
    /// </summary>
    public class SubscriptionItem
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Url { get; set; }
        public int ConfigCount { get; set; }
        public string LastUpdated { get; set; }

        public long TotalBytes { get; set; }
        public long UsedBytes { get; set; }
        public long UploadBytes { get; set; }
        public long DownloadBytes { get; set; }
        public long ExpireTimestamp { get; set; }
        public string TrafficLabel { get; set; }
        public string ExpiryLabel { get; set; }
        public double UsagePercent { get; set; }

        public SubscriptionItem()
        {
            Id = Guid.NewGuid().ToString("N");
            // Local time with minute precision, stored as text.
            LastUpdated = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
            TrafficLabel = "Active • Unlimited";
            ExpiryLabel = "No Expiry / Lifetime";
            UsagePercent = 0;
        }
    }

    public class DnsServerItem
    {
        public string Name { get; set; }
        public string Ip { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// -1 means not measured, the same convention as VpnConfig.Ping.
        /// </summary>
        public int Ping { get; set; }

        public DnsServerItem(string name, string ip, string desc)
        {
            Name = name;
            Ip = ip;
            Description = desc;
            Ping = -1;
        }
    }
}
