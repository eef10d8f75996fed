/*
 * Turns a parsed VPN entry and user settings into one JSON configuration string for a proxy core.
 * Build assembles nested dictionaries and lists for log, inbounds, outbounds and DNS, then
 * serializes the whole tree in one call. The protocol decides how the proxy outbound is filled.
 * For hysteria2 and tuic, credentials are re-read from the raw share URL, and any other protocol
 * yields a plain direct outbound tagged proxy. One IPv6 flag, computed once, shapes both the
 * direct outbound and the DNS section.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;

namespace GarraLio
{
    public static class SingboxConfigBuilder
    {
        /// <summary>
        /// Ports at or below zero fall back to the defaults, so passing 0 for socksPort still
        /// listens on 10808.
        /// </summary>
        public static string Build(VpnConfig cfg, NitroSettings settings, int socksPort = 10808, int httpPort = 10809)
        {
            var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

            var root = new Dictionary<string, object>();
            
            // Log config
            root["log"] = new Dictionary<string, object> {
                { "level", "warn" }
            };

            // Inbounds
            var inbounds = new List<object>();
            // With AllowLan set, both inbounds bind to every interface; otherwise they accept only
            // loopback connections.
            string listenAddr = settings.AllowLan ? "0.0.0.0" : "127.0.0.1";
            
            inbounds.Add(new Dictionary<string, object> {
                { "type", "mixed" },
                { "tag", "mixed-in" },
                { "listen", listenAddr },
                { "listen_port", socksPort > 0 ? socksPort : 10808 }
            });
            
            // HTTP inbound
            inbounds.Add(new Dictionary<string, object> {
                { "type", "http" },
                { "tag", "http-in" },
                { "listen", listenAddr },
                { "listen_port", httpPort > 0 ? httpPort : 10809 }
            });
            
            root["inbounds"] = inbounds;

            // Outbounds
            var outbounds = new List<object>();
            var outbound = new Dictionary<string, object>();
            
            // Matching is case-insensitive, so a Protocol of "Hysteria2" takes the hysteria2
            // branch.
            string protocol = cfg.Protocol.ToLowerInvariant();
            
            if (protocol == "hysteria2")
            {
                outbound["type"] = "hysteria2";
                outbound["tag"] = "proxy";
                outbound["server"] = cfg.Server;
                outbound["server_port"] = cfg.Port;
                
                // These defaults hold if parsing fails or finds nothing: an empty password, with
                // the server address as the TLS server name.
                string pass = "";
                string sni = cfg.Server;
                try {
                    string url = cfg.RawUrl;
                    // The fragment after '#' is dropped first so it cannot end up in the password
                    // or in query values.
                    if (url.Contains("#")) url = url.Substring(0, url.IndexOf('#'));
                    
                    string prefix = url.StartsWith("hysteria2://", StringComparison.OrdinalIgnoreCase) ? "hysteria2://" : "hy2://";
                    
                    if (url.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    {
                        string authPart = url.Substring(prefix.Length);
                        int atIdx = authPart.IndexOf('@');
                        if (atIdx >= 0)
                        {
                            // Everything before the first '@' becomes the percent-decoded
                            // password; without '@' the password stays empty.
                            pass = Uri.UnescapeDataString(authPart.Substring(0, atIdx));
                            authPart = authPart.Substring(atIdx + 1);
                        }
                        
                        int qIdx = authPart.IndexOf('?');
                        if (qIdx >= 0)
                        {
                            string query = authPart.Substring(qIdx + 1);
                            foreach (var q in query.Split('&'))
                            {
                                int eq = q.IndexOf('=');
                                // eq > 0 skips pairs with no '=' or an empty key. Only sni is
                                // read, and if it repeats the last one wins, e.g. ?sni=a&sni=b
                                // gives b.
                                if (eq > 0)
                                {
                                    string k = q.Substring(0, eq).ToLowerInvariant().Trim();
                                    if (k == "sni") sni = Uri.UnescapeDataString(q.Substring(eq + 1)).Trim();
                                }
                            }
                        }
                    }
                } catch { }
                
                outbound["password"] = pass;
                outbound["tls"] = new Dictionary<string, object> {
                    { "enabled", true },
                    { "server_name", sni },
                    { "insecure", false }
                };
            }
            else if (protocol == "tuic")
            {
                outbound["type"] = "tuic";
                outbound["tag"] = "proxy";
                outbound["server"] = cfg.Server;
                outbound["server_port"] = cfg.Port;
                
                string uuid = "";
                string pass = "";
                try {
                    string url = cfg.RawUrl;
                    if (url.Contains("#")) url = url.Substring(0, url.IndexOf('#'));
                    string authPart = url.Substring("tuic://".Length);
                    int atIdx = authPart.IndexOf('@');
                    if (atIdx >= 0)
                    {
                        string userInfo = authPart.Substring(0, atIdx);
                        // The text before '@' is split at its first ':' as uuid:password, e.g.
                        // "abc:x:yz" gives uuid "abc" and password "x:yz"; a missing ':' leaves the
                        // password empty. Both halves are percent-decoded.
                        string[] parts = userInfo.Split(new[] { ':' }, 2);
                        uuid = Uri.UnescapeDataString(parts[0]);
                        if (parts.Length > 1) pass = Uri.UnescapeDataString(parts[1]);
                    }
                } catch { }
                
                // Both values stay empty when the URL has no '@' or parsing throws.
                outbound["uuid"] = uuid;
                outbound["password"] = pass;
                // Unlike the hysteria2 branch, the TLS server name here is always the server
                // address.
                outbound["tls"] = new Dictionary<string, object> {
                    { "enabled", true },
                    { "server_name", cfg.Server },
                    { "insecure", false }
                };
            }
            else
            {
                outbound["type"] = "direct";
                outbound["tag"] = "proxy";
            }
            
            // Global IPv6 resolution strategy
            bool allowIpv6 = settings.EnableIpv6 || (!string.IsNullOrEmpty(cfg.Server) && cfg.Server.Contains(":"));
            
            // allowIpv6 is also true when the server text contains ':', as an IPv6 literal does,
            // even with EnableIpv6 off. The proxy outbound goes first, followed by a direct
            // outbound tagged direct.
            outbounds.Add(outbound);
            outbounds.Add(new Dictionary<string, object> { 
                { "type", "direct" }, 
                { "tag", "direct" },
                { "domain_strategy", allowIpv6 ? "prefer_ipv4" : "ipv4_only" }
            });
            root["outbounds"] = outbounds;
            
            // DNS Configuration
            var dns = new Dictionary<string, object> {
                { "strategy", allowIpv6 ? "prefer_ipv4" : "ipv4_only" },
                { "servers", new List<object> {
                    new Dictionary<string, object> { { "tag", "cf" }, { "address", "1.1.1.1" } },
                    allowIpv6 ? new Dictionary<string, object> { { "tag", "cf6" }, { "address", "2606:4700:4700::1111" } } : null
                }.Where(x => x != null).ToList() }
            };
            // The Where filter drops the null entry, so servers holds one entry with IPv6 off and
            // two with it on; the DNS strategy matches the direct outbound's.
            root["dns"] = dns;

            return serializer.Serialize(root);
        }
    }
}
