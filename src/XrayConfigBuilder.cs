/*
 * Turns a VpnConfig and NitroSettings into the JSON text of an Xray configuration. Build takes one
 * of two routes: a RawUrl that is a JSON object with outbounds keeps those outbounds and gets new
 * inbounds, DNS, routing and policy, while any other config is wrapped around the single outbound
 * that BuildProxyOutbound makes from a share link or embedded JSON. BuildBatchPingConfig puts many
 * configs into one configuration, giving each kept entry its own loopback SOCKS port routed to its
 * own outbound. The settings-based build and the batch builder pass plain-IP VLESS outbounds
 * through ApplyPlainVlessIpFix, and each returned text goes through CleanXrayJson.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Text.RegularExpressions;

namespace GarraLio
{
    /// <summary>
    /// Holds no fields, so calls share no state; each call builds new dictionaries that
    /// JavaScriptSerializer turns into JSON. The one outside effect is in the WireGuard branch of
    /// BuildProxyOutbound, which calls AwgUdpProxy.EnsureActive and may use the port it returns.
    /// </summary>
    public static class XrayConfigBuilder
    {
        /// <summary>
        /// Returns the configuration text for one config. socksPort and httpPort default to 10808
        /// and 10809, and a zero or negative value passed in is replaced by the same defaults, so
        /// -1 gives 10808 for SOCKS. settings is read at once, so it must not be null; a null or
        /// empty RawUrl selects the settings-based build.
        /// </summary>
        public static string Build(VpnConfig cfg, NitroSettings settings, int socksPort = 10808, int httpPort = 10809)
        {
            // IPv6 handling turns on from the setting or from any colon in the server string:
            // "2001:db8::1" gives true, "example.com" gives false. The flag then picks UseIP over
            // UseIPv4 for freedom, DNS and sockopt, and adds IPv6 resolvers.
            bool ipv6Enabled = settings.EnableIpv6 || (!string.IsNullOrEmpty(cfg.Server) && cfg.Server.Contains(":"));
            bool isRawXray = !string.IsNullOrEmpty(cfg.RawUrl) && cfg.RawUrl.Trim().StartsWith("{");

            if (isRawXray)
            {
                try
                {
                    var json = new JavaScriptSerializer();
                    // Lifts the serializer's default length limit so large pasted configurations
                    // deserialize; the same instance serializes the result at the end of this
                    // branch.
                    json.MaxJsonLength = int.MaxValue;
                    // Nested JSON objects arrive as Dictionary<string, object> and arrays as
                    // enumerable collections, which is why the code below tests for IEnumerable
                    // rather than a particular list type.
                    var root = json.Deserialize<Dictionary<string, object>>(cfg.RawUrl);
                    
                    if (root != null)
                    {
                        bool hasOutbounds = root.ContainsKey("outbounds") || root.ContainsKey("outbound");
                        
                        // Without outbounds or outbound, control leaves the raw branch and the
                        // settings-based build below runs, where BuildProxyOutbound looks at the
                        // same JSON again.
                        if (hasOutbounds)
                        {
                            string listenHost = settings.AllowLan ? "0.0.0.0" : "127.0.0.1";

                            // One dictionary serves as sniffing for both inbounds. DestOverride
                            // false sends http and tls only; true adds quic and fakedns.
                            var sniffingOverride = new Dictionary<string, object>
                            {
                                { "enabled", settings.EnableSniffing },
                                { "destOverride", !settings.DestOverride
                                    ? new[] { "http", "tls" }
                                    : new[] { "http", "tls", "quic", "fakedns" } }
                            };

                            var rawInbounds = new List<object>();
                            rawInbounds.Add(new Dictionary<string, object>
                            {
                                { "tag", "socks-in" },
                                { "port", socksPort > 0 ? socksPort : 10808 },
                                { "listen", listenHost },
                                { "protocol", "socks" },
                                { "settings", new Dictionary<string, object> { { "auth", "noauth" }, { "udp", true } } },
                                { "sniffing", sniffingOverride }
                            });

                            rawInbounds.Add(new Dictionary<string, object>
                            {
                                { "tag", "http-in" },
                                { "port", httpPort > 0 ? httpPort : 10809 },
                                { "listen", listenHost },
                                { "protocol", "http" },
                                { "sniffing", sniffingOverride }
                            });

                            // Any inbounds in the pasted configuration are replaced, so the local
                            // ports are always the ones passed to Build, or their defaults.
                            root["inbounds"] = rawInbounds;

                            // Tag that the final catch-all rule sends traffic to; it becomes the
                            // tag of the first proxy-like pasted outbound, and stays "proxy" when
                            // the list has none.
                            string activeProxyTag = "proxy";
                            // These flags record whether the pasted list already has a
                            // direct-style and a block-style outbound, so the defaults below are
                            // appended only when missing; hasProxy limits the proxy choice to the
                            // first match.
                            bool hasDirectTag = false;
                            bool hasBlockTag = false;
                            bool hasProxy = false;
                            var rawOutbounds = new List<object>();

                            // A configuration with only the singular "outbound" has that object
                            // read as a one-item list; it ends up in "outbounds" below.
                            object pastedOutbounds = root.ContainsKey("outbounds") ? root["outbounds"] : null;
                            // The singular key is dropped only when it was used; if both keys
                            // exist, "outbounds" wins and "outbound" is left in place.
                            if (pastedOutbounds == null && root.ContainsKey("outbound")) { pastedOutbounds = new List<object> { root["outbound"] }; root.Remove("outbound"); }
                            if (pastedOutbounds is System.Collections.IEnumerable)
                            {
                                foreach (var item in (System.Collections.IEnumerable)pastedOutbounds)
                                {
                                    // Items that are not JSON objects are dropped from the rebuilt
                                    // list.
                                    if (item is Dictionary<string, object> rawOut)
                                    {
                                        // Protocol is lowercased so "VLESS" matches "vless", but
                                        // tags are compared exactly, so "Direct" is not taken as
                                        // direct.
                                        string protocol = rawOut.ContainsKey("protocol") && rawOut["protocol"] != null 
                                            ? rawOut["protocol"].ToString().ToLowerInvariant() : "";
                                        string tag = rawOut.ContainsKey("tag") && rawOut["tag"] != null 
                                            ? rawOut["tag"].ToString() : "";

                                        // WireGuard outbounds lose mux and streamSettings here, as
                                        // they also do in BuildBatchPingConfig.
                                        if (protocol == "wireguard")
                                        {
                                            rawOut.Remove("mux");
                                            rawOut.Remove("streamSettings");
                                        }

                                        // Branches are tested in order, so each outbound lands in
                                        // one class. Trace for [vless tagged "out", untagged
                                        // vmess, untagged freedom]: vless sets activeProxyTag
                                        // "out"; vmess finds hasProxy set, fails every branch and
                                        // is kept untouched; freedom gets tag "direct" and a
                                        // domainStrategy; and since no block-style outbound
                                        // appeared, a "block" blackhole is appended later.
                                        if (protocol == "freedom" || tag == "direct")
                                        {
                                            hasDirectTag = true;
                                            // A freedom outbound with some other tag keeps that
                                            // tag yet still sets hasDirectTag, so no extra
                                            // "direct" outbound is appended for it.
                                            if (string.IsNullOrEmpty(tag))
                                                rawOut["tag"] = "direct";
                                            // Reusing an existing settings object keeps its other
                                            // keys; only domainStrategy is overwritten, and it is
                                            // overwritten on every freedom outbound whatever its
                                            // tag.
                                            var freedomSettings = rawOut.ContainsKey("settings") && rawOut["settings"] is Dictionary<string, object>
                                                ? (Dictionary<string, object>)rawOut["settings"] 
                                                : new Dictionary<string, object>();
                                            freedomSettings["domainStrategy"] = ipv6Enabled ? "UseIP" : "UseIPv4";
                                            rawOut["settings"] = freedomSettings;
                                        }
                                        else if (protocol == "blackhole" || tag == "block" || tag == "blocked")
                                        {
                                            hasBlockTag = true;
                                            if (string.IsNullOrEmpty(tag))
                                                rawOut["tag"] = "block";
                                        }
                                        else if (!hasProxy && !string.IsNullOrEmpty(protocol) && protocol != "dns")
                                        {
                                            hasProxy = true;
                                            // An untagged proxy outbound is given "proxy" so the
                                            // catch-all rule has a tag to name; a tagged one keeps
                                            // its tag and the rule follows it.
                                            if (string.IsNullOrEmpty(tag))
                                            {
                                                rawOut["tag"] = "proxy";
                                                activeProxyTag = "proxy";
                                            }
                                            else
                                            {
                                                activeProxyTag = tag;
                                            }
                                        }
                                        // Every object item is kept in its original order, so the
                                        // first pasted outbound stays first.
                                        rawOutbounds.Add(rawOut);
                                    }
                                }
                            }

                            // Defaults go after the pasted ones and use the same IPv6-dependent
                            // strategy as the freedom handling above.
                            if (!hasDirectTag) rawOutbounds.Add(new Dictionary<string, object>
                            {
                                { "tag", "direct" },
                                { "protocol", "freedom" },
                                { "settings", new Dictionary<string, object> { { "domainStrategy", ipv6Enabled ? "UseIP" : "UseIPv4" } } }
                            });
                            if (!hasBlockTag) rawOutbounds.Add(new Dictionary<string, object>
                            {
                                { "tag", "block" },
                                { "protocol", "blackhole" }
                            });

                            if (rawOutbounds.Count > 0) root["outbounds"] = rawOutbounds;

                            // ─── DNS section ───
                            var dnsObj = new Dictionary<string, object>();
                            var servers = new List<string>();
                            if (!string.IsNullOrEmpty(settings.PrimaryDns))
                                servers.Add(settings.PrimaryDns);
                            if (!string.IsNullOrEmpty(settings.SecondaryDns))
                                servers.Add(settings.SecondaryDns);
                            if (ipv6Enabled)
                            {
                                servers.Add("2606:4700:4700::1111");
                                servers.Add("2001:4860:4860::8888");
                            }
                            servers.Add("1.1.1.1");
                            servers.Add("8.8.8.8");
                            servers.Add("localhost");
                            dnsObj["servers"] = servers.ToArray();
                            // queryStrategy follows the same flag as the freedom domainStrategy,
                            // UseIP with IPv6 and UseIPv4 without.
                            dnsObj["queryStrategy"] = ipv6Enabled ? "UseIP" : "UseIPv4";
                            root["dns"] = dnsObj;

                            // An empty DomainStrategy setting falls back to "AsIs"; any other
                            // string is passed through unchecked.
                            var rawRouting = new Dictionary<string, object>
                            {
                                { "domainStrategy", !string.IsNullOrEmpty(settings.DomainStrategy) ? settings.DomainStrategy : "AsIs" }
                            };
                            // Rules are appended narrowest first and the catch-all last; routing
                            // modes are compared case-sensitively, and an unknown mode adds
                            // nothing but the catch-all.
                            var rawRules = new List<object>();
                            // The BypassLan flag and the "bypass_lan" mode add the same
                            // private-address rule, and the flag adds it whatever the mode, so
                            // BypassLan with "block_ads" yields both rules.
                            if (settings.BypassLan || settings.RoutingMode == "bypass_lan")
                            {
                                rawRules.Add(new Dictionary<string, object>
                                {
                                    { "type", "field" },
                                    { "ip", new[] { "geoip:private" } },
                                    { "outboundTag", "direct" }
                                });
                            }
                            // block_ads sends geosite ad domains to the outbound tagged "block".
                            if (settings.RoutingMode == "block_ads")
                            {
                                rawRules.Add(new Dictionary<string, object>
                                {
                                    { "type", "field" },
                                    { "domain", new[] { "geosite:category-ads-all" } },
                                    { "outboundTag", "block" }
                                });
                            }
                            // The Iran mode sends .ir names and geoip:ir addresses direct in two
                            // rules, one matching by domain and one by IP.
                            if (settings.RoutingMode == "bypass_iran")
                            {
                                rawRules.Add(new Dictionary<string, object>
                                {
                                    { "type", "field" },
                                    { "domain", new[] { "domain:ir", "regexp:.*\\.ir$" } },
                                    { "outboundTag", "direct" }
                                });
                                rawRules.Add(new Dictionary<string, object>
                                {
                                    { "type", "field" },
                                    { "ip", new[] { "geoip:ir" } },
                                    { "outboundTag", "direct" }
                                });
                            }
                            // Catch-all for TCP and UDP pointed at the chosen proxy tag; placed
                            // last so the direct and block rules above come before it.
                            rawRules.Add(new Dictionary<string, object>
                            {
                                { "type", "field" },
                                { "network", "tcp,udp" },
                                { "outboundTag", activeProxyTag }
                            });
                            rawRouting["rules"] = rawRules;
                            root["routing"] = rawRouting;

                            // ─── Policy section ───
                            var levelDefaults = new Dictionary<string, object>
                            {
                                { "handshake", 4 },
                                { "connIdle", 45 },
                                { "uplinkOnly", 1 },
                                { "downlinkOnly", 2 },
                                { "bufferSize", 512 }
                            };
                            // Policy here is fixed and ignores SpeedMode; the values equal the
                            // "standard" set in the settings-based build, and levels 0 and 8 share
                            // one dictionary.
                            root["policy"] = new Dictionary<string, object>
                            {
                                { "levels", new Dictionary<string, object>
                                    {
                                        { "0", levelDefaults },
                                        { "8", levelDefaults }
                                    }
                                },
                                { "system", new Dictionary<string, object>
                                    {
                                        { "statsInboundUplink", true },
                                        { "statsInboundDownlink", true }
                                    }
                                }
                            };

                            // Serialized with the length-lifted serializer, then cleaned like
                            // every other result.
                            string outJson = json.Serialize(root);
                            return CleanXrayJson(outJson);
                        }
                    }
                }
                catch
                {
                    // Falls through to the build from the settings.
                }
            }

            // Settings-based build, reached when RawUrl is not a JSON object, has neither outbound
            // key, or made the raw branch throw.
            var config = new Dictionary<string, object>();

            // LogLevel goes in as given, with no fallback for an empty value.
            var log = new Dictionary<string, object>
            {
                { "loglevel", settings.LogLevel }
            };
            config.Add("log", log);

            // Inbounds
            var inbounds = new List<object>();
            // Same sniffing rules as the raw branch, again shared by both inbounds.
            var sniffing = new Dictionary<string, object>
            {
                { "enabled", settings.EnableSniffing },
                { "destOverride", !settings.DestOverride 
                    ? new[] { "http", "tls" }
                    : new[] { "http", "tls", "quic", "fakedns" } }
            };

            string listenInbound = settings.AllowLan ? "0.0.0.0" : "127.0.0.1";

            inbounds.Add(new Dictionary<string, object>
            {
                { "tag", "socks-in" },
                { "port", socksPort > 0 ? socksPort : 10808 },
                { "listen", listenInbound },
                { "protocol", "socks" },
                { "settings", new Dictionary<string, object>
                    {
                        { "auth", "noauth" },
                        { "udp", true }
                    }
                },
                { "sniffing", sniffing }
            });

            inbounds.Add(new Dictionary<string, object>
            {
                { "tag", "http-in" },
                { "port", httpPort > 0 ? httpPort : 10809 },
                { "listen", listenInbound },
                { "protocol", "http" },
                { "sniffing", sniffing }
            });

            config.Add("inbounds", inbounds);

            // Outbounds
            var outbounds = new List<object>();

            // Main proxy outbound
            object proxyOut = BuildProxyOutbound(cfg, settings);
            // The proxy outbound comes first in the list. The fragment outbound added below is
            // reached through the proxy's dialerProxy, not through a rule.
            outbounds.Add(proxyOut);

            // Direct outbound
            outbounds.Add(new Dictionary<string, object>
            {
                { "tag", "direct" },
                { "protocol", "freedom" },
                { "settings", new Dictionary<string, object>
                    {
                        { "domainStrategy", ipv6Enabled ? "UseIP" : "UseIPv4" }
                    }
                }
            });

            // Blocking outbound
            outbounds.Add(new Dictionary<string, object>
            {
                { "tag", "block" },
                { "protocol", "blackhole" }
            });

            // Anti-filtering (TLS fragmentation)
            if (settings.SpeedMode == "anti_censorship" || settings.EnableTlsFragment)
            {
                // Built under the same test as isAntiCens in BuildProxyOutbound, so a VLESS or
                // Trojan outbound that dials through "fragment" finds it here. Length and interval
                // are "min-max" strings passed through unchecked, defaulting to "100-200" and
                // "10-20".
                var fragmentOut = new Dictionary<string, object>
                {
                    { "tag", "fragment" },
                    { "protocol", "freedom" },
                    { "settings", new Dictionary<string, object>
                        {
                            { "fragment", new Dictionary<string, object>
                                {
                                    { "packets", "tlshello" },
                                    { "length", !string.IsNullOrEmpty(settings.FragmentLength) ? settings.FragmentLength : "100-200" },
                                    { "interval", !string.IsNullOrEmpty(settings.FragmentInterval) ? settings.FragmentInterval : "10-20" }
                                }
                            }
                        }
                    }
                };
                outbounds.Add(fragmentOut);
            }

            config.Add("outbounds", outbounds);

            // Policy
            var policy = new Dictionary<string, object>();
            var levels = new Dictionary<string, object>();
            var level0 = new Dictionary<string, object>();

            // Speed modes map to three fixed sets: "standard" gives connIdle 45, downlinkOnly 2,
            // bufferSize 512; "gaming" gives 60, 1, 2048; any other value, null included, gives
            // 90, 2, 4096. handshake 4 and uplinkOnly 1 are shared by all three.
            if (settings.SpeedMode == "standard")
            {
                level0["handshake"] = 4;
                level0["connIdle"] = 45;
                level0["uplinkOnly"] = 1;
                level0["downlinkOnly"] = 2;
                level0["bufferSize"] = 512;
            }
            else if (settings.SpeedMode == "gaming")
            {
                level0["handshake"] = 4;
                level0["connIdle"] = 60;
                level0["uplinkOnly"] = 1;
                level0["downlinkOnly"] = 1;
                level0["bufferSize"] = 2048;
            }
            else // turbo / anti_censorship
            {
                level0["handshake"] = 4;
                level0["connIdle"] = 90;
                level0["uplinkOnly"] = 1;
                level0["downlinkOnly"] = 2;
                level0["bufferSize"] = 4096;
            }

            // Levels 0 and 8 point to the same dictionary, so a change to one shows in both.
            levels["0"] = level0;
            levels["8"] = level0;
            policy["levels"] = levels;
            policy["system"] = new Dictionary<string, object>
            {
                { "statsInboundUplink", true },
                { "statsInboundDownlink", true }
            };

            config.Add("policy", policy);

            // DNS resolution
            var dns = new Dictionary<string, object>();
            // plainDnsHosts collects the address that ApplyPlainVlessIpFix moves out of the proxy
            // outbound. proxyOut is already in the outbounds list, so the in-place rewrite of its
            // address reaches the serialized output.
            var plainDnsHosts = new Dictionary<string, object>();
            ApplyPlainVlessIpFix(proxyOut as Dictionary<string, object>, plainDnsHosts, "nitro-ip.internal", ipv6Enabled);
            // A hosts section is written only when ApplyPlainVlessIpFix rewrote an address, as
            // with a plain VLESS link to a literal IP, where it maps "nitro-ip.internal" to that
            // IP.
            if (plainDnsHosts.Count > 0)
                dns["hosts"] = plainDnsHosts;
            var dnsServers = new List<string>();
            if (!string.IsNullOrEmpty(settings.PrimaryDns))
                dnsServers.Add(settings.PrimaryDns);
            if (!string.IsNullOrEmpty(settings.SecondaryDns))
                dnsServers.Add(settings.SecondaryDns);
            if (settings.DomainStrategy == "AsIs")
                dnsServers.Add("localhost");

            if (ipv6Enabled)
            {
                dnsServers.Add("2606:4700:4700::1111");
                dnsServers.Add("2001:4860:4860::8888");
            }
            dnsServers.Add("1.1.1.1");
            dnsServers.Add("8.8.8.8");
            if (settings.DomainStrategy != "AsIs")
                dnsServers.Add("localhost");

            dns["servers"] = dnsServers.ToArray();
            dns["queryStrategy"] = ipv6Enabled ? "UseIP" : "UseIPv4";
            config.Add("dns", dns);

            // Routing
            var routing = new Dictionary<string, object>
            {
                { "domainStrategy", !string.IsNullOrEmpty(settings.DomainStrategy) ? settings.DomainStrategy : "AsIs" }
            };
            var rules = new List<object>();
            if (settings.BypassLan || settings.RoutingMode == "bypass_lan")
            {
                rules.Add(new Dictionary<string, object>
                {
                    { "type", "field" },
                    { "ip", new[] { "geoip:private" } },
                    { "outboundTag", "direct" }
                });
            }
            // block_ads routes ad domains to the "block" blackhole added above.
            if (settings.RoutingMode == "block_ads")
            {
                rules.Add(new Dictionary<string, object>
                {
                    { "type", "field" },
                    { "domain", new[] { "geosite:category-ads-all" } },
                    { "outboundTag", "block" }
                });
            }
            if (settings.RoutingMode == "bypass_iran")
            {
                rules.Add(new Dictionary<string, object>
                {
                    { "type", "field" },
                    { "domain", new[] { "domain:ir", "regexp:.*\\.ir$" } },
                    { "outboundTag", "direct" }
                });
                rules.Add(new Dictionary<string, object>
                {
                    { "type", "field" },
                    { "ip", new[] { "geoip:ir" } },
                    { "outboundTag", "direct" }
                });
            }
            // The catch-all names "proxy", the tag BuildProxyOutbound sets on every outbound it
            // returns.
            rules.Add(new Dictionary<string, object>
            {
                { "type", "field" },
                { "network", "tcp,udp" },
                { "outboundTag", "proxy" }
            });
            routing["rules"] = rules;
            config.Add("routing", routing);

            var serializer = new JavaScriptSerializer();
            string plainJson = serializer.Serialize(config);
            return CleanXrayJson(plainJson);
        }

        /// <summary>
        /// Applies to a VLESS outbound whose stream security and first user's encryption are both
        /// "none" or missing, and whose first vnext entry with an address holds a non-loopback IP
        /// literal. That IP moves into dnsHosts under aliasHost, the vnext address becomes
        /// aliasHost, and sockopt.domainStrategy is set, all in place on the passed dictionaries.
        /// Any other case returns with nothing changed.
        /// </summary>
        private static void ApplyPlainVlessIpFix(
            Dictionary<string, object> outbound,
            Dictionary<string, object> dnsHosts,
            string aliasHost,
            bool enableIpv6)
        {
            if (outbound == null || dnsHosts == null)
                return;

            // Exceptions are swallowed, so a malformed outbound is left as it stood when the error
            // hit.
            try
            {
                string protocol = outbound.ContainsKey("protocol") && outbound["protocol"] != null
                    ? outbound["protocol"].ToString().ToLowerInvariant()
                    : "";
                if (protocol != "vless")
                    return;

                var streamSettings = outbound.ContainsKey("streamSettings") ? outbound["streamSettings"] as Dictionary<string, object> : null;
                // A missing streamSettings or security counts as "none", and so does an empty
                // string, since the test below lets it pass.
                string security = streamSettings != null && streamSettings.ContainsKey("security") && streamSettings["security"] != null
                    ? streamSettings["security"].ToString().ToLowerInvariant()
                    : "none";
                if (!string.IsNullOrEmpty(security) && security != "none")
                    return;

                var settingsObj = outbound.ContainsKey("settings") ? outbound["settings"] as Dictionary<string, object> : null;
                // vnext must be an enumerable list; without it there is no address to rewrite.
                if (settingsObj == null || !settingsObj.ContainsKey("vnext") || !(settingsObj["vnext"] is System.Collections.IEnumerable))
                    return;

                // Only the first entry with an address is looked at: every path past the address
                // check ends in break.
                foreach (object vObj in (System.Collections.IEnumerable)settingsObj["vnext"])
                {
                    var v = vObj as Dictionary<string, object>;
                    if (v == null || !v.ContainsKey("address") || v["address"] == null)
                        continue;

                    // Brackets and spaces are stripped so "[2001:db8::1]" parses as an IPv6
                    // address; the stripped form is what goes into dnsHosts.
                    string address = v["address"].ToString().Trim().Trim('[', ']');
                    string encryption = "none";
                    // Only the first user is read, since break runs after it whatever its shape; a
                    // user without encryption leaves the default "none".
                    if (v.ContainsKey("users") && v["users"] is System.Collections.IEnumerable)
                    {
                        foreach (object uObj in (System.Collections.IEnumerable)v["users"])
                        {
                            var user = uObj as Dictionary<string, object>;
                            if (user != null && user.ContainsKey("encryption") && user["encryption"] != null)
                            {
                                encryption = user["encryption"].ToString().ToLowerInvariant();
                            }
                            break;
                        }
                    }

                    if (encryption != "none")
                        break;

                    System.Net.IPAddress ip;
                    if (!System.Net.IPAddress.TryParse(address, out ip) || System.Net.IPAddress.IsLoopback(ip))
                        break;

                    dnsHosts[aliasHost] = address;
                    v["address"] = aliasHost;

                    if (streamSettings == null)
                    {
                        streamSettings = new Dictionary<string, object>();
                        outbound["streamSettings"] = streamSettings;
                    }
                    // An existing sockopt is reused so keys set earlier, such as tcpNoDelay or
                    // dialerProxy, survive; only domainStrategy is written.
                    var sockopt = streamSettings.ContainsKey("sockopt") && streamSettings["sockopt"] is Dictionary<string, object>
                        ? (Dictionary<string, object>)streamSettings["sockopt"]
                        : new Dictionary<string, object>();
                    sockopt["domainStrategy"] = enableIpv6 ? "UseIP" : "UseIPv4";
                    streamSettings["sockopt"] = sockopt;
                    break;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds one configuration that tests many configs at once. Entry i, if kept, gets SOCKS
        /// port startPort + i on loopback, inbound tag pin_i and outbound tag pout_i, joined by an
        /// inboundTag rule. Skipped entries leave gaps: for three configs from port 20000 with
        /// entry 1 OpenVPN, indexToPort is {0: 20000, 2: 20002}. Returns null when no entry yields
        /// an outbound.
        /// </summary>
        public static string BuildBatchPingConfig(List<VpnConfig> batch, NitroSettings settings, int startPort, out Dictionary<int, int> indexToPort)
        {
            // indexToPort is assigned first so it is set even when the method returns null, in
            // which case it is empty.
            indexToPort = new Dictionary<int, int>();
            var json = new JavaScriptSerializer();
            json.MaxJsonLength = int.MaxValue;
            var config = new Dictionary<string, object>();

            // Logging is kept to errors only.
            config.Add("log", new Dictionary<string, object> { { "loglevel", "error" } });

            var inbounds = new List<object>();
            var outbounds = new List<object>();
            var rules = new List<object>();

            // settings may be null here; IPv6 then starts off.
            var ipv6Enabled = settings != null && settings.EnableIpv6;
            var plainDnsHosts = new Dictionary<string, object>();

            for (int i = 0; i < batch.Count; i++)
            {
                var cfg = batch[i];
                if (cfg == null) continue;

                string protocol = (cfg.Protocol ?? "").ToLowerInvariant();
                // These protocols get no port and no mapping entry.
                if (protocol == "openvpn" || protocol == "dns" || protocol == "hysteria2" || protocol == "tuic")
                    continue;

                // One server with a colon turns IPv6 on for the rest of the batch and for the
                // shared DNS section; entries already handled keep what they were built with, so
                // entry 0 on IPv4 gets UseIPv4 in its address rewrite while a later IPv6 entry
                // gets UseIP.
                if (!string.IsNullOrEmpty(cfg.Server) && cfg.Server.Contains(":"))
                    ipv6Enabled = true;

                // An exception in one entry skips just that entry; the others are still built.
                try
                {
                    Dictionary<string, object> outboundJson = null;
                    string rawUrl = (cfg.RawUrl ?? "").Trim();

                    // A pasted JSON configuration contributes its first outbound whose protocol is
                    // set and is not freedom, blackhole or dns; only the plural outbounds key is
                    // read here, and the rest of that configuration is ignored.
                    if (rawUrl.StartsWith("{"))
                    {
                        var rootRaw = json.Deserialize<Dictionary<string, object>>(rawUrl);
                        if (rootRaw != null && rootRaw.ContainsKey("outbounds") && rootRaw["outbounds"] is System.Collections.IEnumerable)
                        {
                            foreach (var item in (System.Collections.IEnumerable)rootRaw["outbounds"])
                            {
                                if (item is Dictionary<string, object> dict)
                                {
                                    string proto = dict.ContainsKey("protocol") && dict["protocol"] != null ? dict["protocol"].ToString().ToLowerInvariant() : "";
                                    if (!string.IsNullOrEmpty(proto) && proto != "freedom" && proto != "blackhole" && proto != "dns")
                                    {
                                        outboundJson = dict;
                                        if (proto == "wireguard")
                                        {
                                            outboundJson.Remove("mux");
                                            outboundJson.Remove("streamSettings");
                                        }
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // Links and NPV text go through BuildProxyOutbound, which tags the result
                        // "proxy"; the tag is replaced below.
                        outboundJson = BuildProxyOutbound(cfg, settings) as Dictionary<string, object>;
                    }

                    if (outboundJson == null) continue;

                    // Freedom and blackhole results are dropped; that covers BuildProxyOutbound's
                    // fallback for unknown protocols, so such configs get no port.
                    string testProto = outboundJson.ContainsKey("protocol") && outboundJson["protocol"] != null ? outboundJson["protocol"].ToString().ToLowerInvariant() : "";
                    if (string.IsNullOrEmpty(testProto) || testProto == "freedom" || testProto == "blackhole")
                        continue;

                    // The port comes from the batch position, not from a count of kept entries, so
                    // port minus startPort always gives back the index.
                    int port = startPort + i;
                    string inboundTag = $"pin_{i}";
                    string outboundTag = $"pout_{i}";

                    // A unique tag per entry lets the rule below pick exactly this outbound.
                    outboundJson["tag"] = outboundTag;
                    ApplyPlainVlessIpFix(outboundJson, plainDnsHosts, $"nitro-ip-{i}.internal", ipv6Enabled);

                    // Test inbounds listen on loopback whatever AllowLan says, with UDP off.
                    inbounds.Add(new Dictionary<string, object>
                    {
                        { "tag", inboundTag },
                        { "port", port },
                        { "listen", "127.0.0.1" },
                        { "protocol", "socks" },
                        { "settings", new Dictionary<string, object> { { "auth", "noauth" }, { "udp", false } } }
                    });

                    outbounds.Add(outboundJson);

                    rules.Add(new Dictionary<string, object>
                    {
                        { "type", "field" },
                        { "inboundTag", new string[] { inboundTag } },
                        { "outboundTag", outboundTag }
                    });

                    // Recorded only after its inbound, outbound and rule are in place, so every
                    // mapped port has a route.
                    indexToPort[i] = port;
                }
                catch
                {
                }
            }

            // Checked before the shared direct and fragment outbounds are added, so those alone
            // never make a batch config.
            if (outbounds.Count == 0) return null;

            outbounds.Add(new Dictionary<string, object>
            {
                { "tag", "direct" },
                { "protocol", "freedom" }
            });
            // Entries built with TLS fragmentation dial through "fragment", as in Build.
            if (settings != null && (settings.SpeedMode == "anti_censorship" || settings.EnableTlsFragment))
            {
                outbounds.Add(new Dictionary<string, object>
                {
                    { "tag", "fragment" },
                    { "protocol", "freedom" },
                    { "settings", new Dictionary<string, object> { { "fragment", new Dictionary<string, object>
                        {
                            { "packets", "tlshello" },
                            { "length", !string.IsNullOrEmpty(settings.FragmentLength) ? settings.FragmentLength : "100-200" },
                            { "interval", !string.IsNullOrEmpty(settings.FragmentInterval) ? settings.FragmentInterval : "10-20" }
                        } } } }
                });
            }

            var dnsConfig = new Dictionary<string, object>();
            // Hosts are shared by all entries; each rewritten VLESS entry adds its own
            // nitro-ip-i.internal alias.
            if (plainDnsHosts.Count > 0)
                dnsConfig["hosts"] = plainDnsHosts;
            // DNS here ignores the user's servers: three fixed entries, plus one IPv6 resolver
            // placed after the IPv4 ones when IPv6 is on.
            dnsConfig["servers"] = ipv6Enabled
                ? new[] { "1.1.1.1", "8.8.8.8", "2606:4700:4700::1111", "localhost" }
                : new[] { "1.1.1.1", "8.8.8.8", "localhost" };
            dnsConfig["queryStrategy"] = ipv6Enabled ? "UseIP" : "UseIPv4";

            config.Add("inbounds", inbounds);
            config.Add("outbounds", outbounds);
            config.Add("dns", dnsConfig);
            // Routing uses "AsIs" regardless of settings and holds only the per-entry inboundTag
            // rules.
            config.Add("routing", new Dictionary<string, object>
            {
                { "domainStrategy", "AsIs" },
                { "rules", rules }
            });

            string testJson = json.Serialize(config);
            return CleanXrayJson(testJson);
        }

        /// <summary>
        /// Rewrites serialized JSON as plain text. The allowInsecure passes and the final comma
        /// pass work together: {"a":1,"allowInsecure":true,"b":2} loses the key and its following
        /// comma to give {"a":1,"b":2}; {"a":1,"allowInsecure":false} first becomes {"a":1,}, and
        /// the last pass turns that into {"a":1}.
        /// </summary>
        private static string CleanXrayJson(string json)
        {
            // Null and empty input are returned unchanged.
            if (string.IsNullOrEmpty(json)) return json;
            // geosite:ir, geosite:iran and geosite:category-ir, in any letter case, become domain:ir
            json = Regex.Replace(json, @"(?i)""geosite\s*:\s*(ir|iran|category-ir)""", "\"domain:ir\"");
            // The same rewrite for single-quoted values. In both patterns (?i) and \s* let
            // variants such as "GeoSite : Iran" match.
            json = Regex.Replace(json, @"(?i)'geosite\s*:\s*(ir|iran|category-ir)'", "'domain:ir'");
            
            // allowInsecure keys are removed
            json = Regex.Replace(json, @"(?i)""allowInsecure""\s*:\s*(true|false)\s*,?", "");
            json = Regex.Replace(json, @"(?i),?\s*""allowInsecure""\s*:\s*(true|false)", "");
            
            // Trailing commas before a closing bracket (] or }) are removed
            json = Regex.Replace(json, @",\s*([\]}])", "$1");
            
            return json;
        }

        /// <summary>
        /// Makes the single outbound for a config, tagged "proxy". Protocols are tried in a fixed
        /// order, each matched by cfg.Protocol (case-insensitive) or by the RawUrl scheme: embedded
        /// JSON, VLESS, Trojan, VMess, Shadowsocks, Hysteria2, WireGuard, OpenVPN, then a freedom
        /// fallback. For the link branches, server and port come from cfg and the link supplies
        /// credentials and transport options. settings must be non-null, as its fields are read
        /// first.
        /// </summary>
        private static object BuildProxyOutbound(VpnConfig cfg, NitroSettings settings)
        {
            var outbound = new Dictionary<string, object>();
            outbound["tag"] = "proxy";

            // isTurbo and isAntiCens are read by the VLESS and Trojan branches; VMess uses only
            // isTurbo.
            bool isTurbo = (settings.SpeedMode == "turbo");
            bool isAntiCens = (settings.SpeedMode == "anti_censorship" || settings.EnableTlsFragment);

            string rawUrl = (cfg.RawUrl ?? "").Trim();
            string protocol = (cfg.Protocol ?? "").Trim();

            // ─── CUSTOM JSON (Imported or Auto-Detected) ───
            if (rawUrl.StartsWith("{") || (protocol == "NPV" && !rawUrl.Contains("://")))
            {
                try
                {
                    var json = new JavaScriptSerializer();
                    Dictionary<string, object> innerXray = null;

                    if (rawUrl.StartsWith("{"))
                    {
                        innerXray = json.Deserialize<Dictionary<string, object>>(rawUrl);
                    }
                    else
                    {
                        // Non-JSON NPV text is parsed only when
                        // ConfigParser.TryDecodeBase64AndDecompress returns text starting with
                        // "{".
                        string decoded = ConfigParser.TryDecodeBase64AndDecompress(rawUrl);
                        if (decoded.Trim().StartsWith("{"))
                        {
                            innerXray = json.Deserialize<Dictionary<string, object>>(decoded.Trim());
                        }
                    }

                    if (innerXray != null)
                    {
                        // Unwraps the config inside an NPV wrapper
                        if (innerXray.ContainsKey("V2rayConfig"))
                        {
                            // V2rayConfig may hold a JSON object or a string, either JSON text or
                            // text passed through the same decoder. If that string fails to parse,
                            // innerXray keeps the wrapper, and the outbounds search below runs on
                            // the wrapper instead.
                            var innerPayload = innerXray["V2rayConfig"];
                            if (innerPayload is string payloadText)
                            {
                                string s = payloadText.Trim();
                                if (!s.StartsWith("{"))
                                {
                                    s = ConfigParser.TryDecodeBase64AndDecompress(s);
                                }
                                try { innerXray = json.Deserialize<Dictionary<string, object>>(s); } catch {}
                            }
                            else if (innerPayload is Dictionary<string, object> payloadDict)
                            {
                                innerXray = payloadDict;
                            }
                        }

                        if (innerXray.ContainsKey("outbounds") && innerXray["outbounds"] is System.Collections.IEnumerable)
                        {
                            foreach (object outObj in (System.Collections.IEnumerable)innerXray["outbounds"])
                            {
                                if (outObj is Dictionary<string, object> oDict)
                                {
                                    string p = oDict.ContainsKey("protocol") && oDict["protocol"] != null ? oDict["protocol"].ToString().ToLowerInvariant() : "";

                                    // The first outbound with a protocol other than freedom,
                                    // blackhole or dns is returned with its tag forced to "proxy";
                                    // it gets none of the mux, sockopt or dialerProxy handling
                                    // that the link branches add.
                                    if (p != "freedom" && p != "blackhole" && p != "dns" && !string.IsNullOrEmpty(p))
                                    {
                                        oDict["tag"] = "proxy";
                                        return oDict;
                                    }
                                }
                            }
                        }
                    }
                }
                catch { }
            }

            // ─── VLESS ───
            if (protocol.Equals("VLESS", StringComparison.OrdinalIgnoreCase) || rawUrl.StartsWith("vless://", StringComparison.OrdinalIgnoreCase))
            {
                outbound["protocol"] = "vless";
                var vlessSettings = new Dictionary<string, object>();
                var servers = new List<object>();
                var server = new Dictionary<string, object>();

                server["address"] = cfg.Server;
                server["port"] = cfg.Port;

                // Parse UUID
                string userId = Guid.NewGuid().ToString();
                string flow = "";
                string encryption = "none";

                // Stream settings targets
                string streamSecurity = "none";
                // Defaults used when the link omits a value: security none, network tcp,
                // fingerprint chrome, path "/"; the user id defaults to a new random GUID.
                string network = "tcp";
                string sni = "";
                string realityPk = "";
                string realitySid = "";
                string realitySpx = "";
                string path = "/";
                string host = "";
                string fp = "chrome";
                string alpn = "";
                string pcs = "";
                string vcn = "";
                string serviceName = "";
                string mode = "";
                string extra = "";
                string headerType = "";

                try
                {
                    string u = cfg.RawUrl ?? "";
                    // Text after "#" is dropped first so a "?" or "&" inside the name is not read
                    // as part of the query.
                    if (u.Contains("#")) u = u.Substring(0, u.IndexOf('#'));
                    
                    if (u.StartsWith("vless://", StringComparison.OrdinalIgnoreCase))
                    {
                        string body = u.Substring("vless://".Length);
                        int atIdx = body.IndexOf('@');
                        if (atIdx >= 0)
                        {
                            userId = Uri.UnescapeDataString(body.Substring(0, atIdx));
                            body = body.Substring(atIdx + 1);
                        }
                        int qIdx = body.IndexOf('?');
                        if (qIdx >= 0)
                        {
                            string q = body.Substring(qIdx + 1);
                            var pars = q.Split('&');
                            foreach (var p in pars)
                            {
                                int eqIdx = p.IndexOf('=');
                                // Pairs without "=" or with an empty key are skipped. Keys are
                                // lowercased and several aliases map to one field; values are
                                // URL-decoded and trimmed, only security and network values are
                                // lowercased, and a repeated key keeps its last value.
                                // "?security=reality&pbk=K&sid=ab&type=tcp&flow=xtls-rprx-vision"
                                // sets streamSecurity "reality", realityPk "K", realitySid "ab",
                                // network "tcp" and the flow.
                                if (eqIdx > 0)
                                {
                                    string key = p.Substring(0, eqIdx).ToLowerInvariant().Trim();
                                    string val = Uri.UnescapeDataString(p.Substring(eqIdx + 1)).Trim();
                                    if (key == "flow") flow = val;
                                    else if (key == "encryption" && !string.IsNullOrEmpty(val)) encryption = val;
                                    else if (key == "security" || key == "tls") streamSecurity = val.ToLowerInvariant();
                                    else if (key == "type" || key == "net" || key == "network") network = val.ToLowerInvariant();
                                    else if (key == "sni" || key == "peer" || key == "servername") sni = val;
                                    else if (key == "pbk" || key == "publickey" || key == "pk") realityPk = val;
                                    else if (key == "sid" || key == "shortid") realitySid = val;
                                    else if (key == "spx" || key == "spiderx") realitySpx = val;
                                    else if (key == "path") path = val;
                                    else if (key == "host") host = val;
                                    else if (key == "fp" || key == "fingerprint") fp = val;
                                    else if (key == "alpn") alpn = val;
                                    else if (key == "pcs" || key == "pinnedpeercertsha256") pcs = val;
                                    else if (key == "vcn" || key == "verifypeercertbyname") vcn = val;
                                    else if (key == "servicename") serviceName = val;
                                    else if (key == "mode") mode = val;
                                    else if (key == "extra") extra = val;
                                    else if (key == "headertype") headerType = val;
                                }
                            }
                        }
                    }
                }
                catch { }

                // Boolean-style security values are normalized: "1" or "true" gives tls, "0" or
                // "false" gives none. An empty value such as "security=" stays empty and gets
                // neither tls nor reality settings.
                if (streamSecurity == "1" || streamSecurity == "true") streamSecurity = "tls";
                if (streamSecurity == "0" || streamSecurity == "false") streamSecurity = "none";
                // An empty network becomes tcp and "http" is renamed "h2", which selects the
                // httpSettings branch below.
                if (string.IsNullOrEmpty(network)) network = "tcp";
                if (network == "http") network = "h2";
                
                // Reality without a public key is downgraded: to tls when sni or host is set, else
                // to none. So "security=reality&sni=a.example" with no pbk builds a TLS stream
                // with serverName "a.example". After this, a reality stream always has a publicKey
                // below.
                if (streamSecurity == "reality" && string.IsNullOrEmpty(realityPk))
                {
                    streamSecurity = (!string.IsNullOrEmpty(sni) || !string.IsNullOrEmpty(host)) ? "tls" : "none";
                }

                // VLESS XTLS/TCP flow is only compatible with raw/TCP (or Reality over raw/TCP).
                if (flow != "" && (network != "tcp" && network != "raw" || (streamSecurity != "tls" && streamSecurity != "reality")))
                {
                    // Examples: flow with type=ws&security=tls is cleared, as is flow with tcp and
                    // security none; tcp with tls or reality keeps it. A cleared flow also lets
                    // mux be enabled below.
                    flow = "";
                }

                var user = new Dictionary<string, object>();
                user["id"] = userId;
                user["encryption"] = !string.IsNullOrEmpty(encryption) ? encryption : "none";
                if (flow != "")
                {
                    user["flow"] = flow;
                }

                var users = new List<object>();
                users.Add(user);
                server["users"] = users;
                servers.Add(server);
                vlessSettings["vnext"] = servers;
                outbound["settings"] = vlessSettings;

                var streamSettings = new Dictionary<string, object>();
                streamSettings["network"] = network;
                streamSettings["security"] = streamSecurity;

                if (streamSecurity == "tls")
                {
                    var tlsSettings = new Dictionary<string, object>();
                    // An empty fp, as from "fp=", falls back to chrome. serverName takes sni, then
                    // host, then cfg.Server, the same order the reality branch uses below.
                    tlsSettings["fingerprint"] = !string.IsNullOrEmpty(fp) ? fp : "chrome";
                    if (!string.IsNullOrEmpty(sni)) tlsSettings["serverName"] = sni;
                    else if (!string.IsNullOrEmpty(host)) tlsSettings["serverName"] = host;
                    else tlsSettings["serverName"] = cfg.Server;

                    // alpn is a comma list turned into an array with empty items dropped:
                    // "h2,,http/1.1" gives ["h2", "http/1.1"].
                    if (!string.IsNullOrEmpty(alpn)) tlsSettings["alpn"] = alpn.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    if (!string.IsNullOrEmpty(pcs)) tlsSettings["pinnedPeerCertSha256"] = pcs;
                    if (!string.IsNullOrEmpty(vcn)) tlsSettings["verifyPeerCertByName"] = vcn;
                    streamSettings["tlsSettings"] = tlsSettings;
                }
                else if (streamSecurity == "reality")
                {
                    var realitySettings = new Dictionary<string, object>();
                    // show is always false and spiderX is always written, as "" when the link
                    // gives none; shortId is omitted when absent.
                    realitySettings["show"] = false;
                    realitySettings["fingerprint"] = !string.IsNullOrEmpty(fp) ? fp : "chrome";
                    realitySettings["serverName"] = !string.IsNullOrEmpty(sni) ? sni : (!string.IsNullOrEmpty(host) ? host : cfg.Server);
                    if (!string.IsNullOrEmpty(realityPk)) realitySettings["publicKey"] = realityPk;
                    if (!string.IsNullOrEmpty(realitySid)) realitySettings["shortId"] = realitySid;
                    if (!string.IsNullOrEmpty(alpn)) realitySettings["alpn"] = alpn.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    realitySettings["spiderX"] = !string.IsNullOrEmpty(realitySpx) ? realitySpx : "";
                    streamSettings["realitySettings"] = realitySettings;
                }

                // The WebSocket host falls back to sni; with neither, no host key is written.
                if (network == "ws")
                {
                    var wsSettings = new Dictionary<string, object>();
                    wsSettings["path"] = !string.IsNullOrEmpty(path) ? path : "/";
                    string wsHost = !string.IsNullOrEmpty(host) ? host : sni;
                    if (!string.IsNullOrEmpty(wsHost))
                    {
                        wsSettings["host"] = wsHost;
                    }
                    streamSettings["wsSettings"] = wsSettings;
                }
                else if (network == "xhttp" || network == "splithttp")
                {
                    var xSettings = new Dictionary<string, object>();
                    xSettings["path"] = !string.IsNullOrEmpty(path) ? path : "/";
                    if (!string.IsNullOrEmpty(host)) xSettings["host"] = host;
                    // mode "auto" is omitted like an empty mode. extra must be JSON; invalid text
                    // is dropped silently. The settings key follows the network name, giving
                    // xhttpSettings or splithttpSettings.
                    if (!string.IsNullOrEmpty(mode) && mode != "auto") xSettings["mode"] = mode;
                    if (!string.IsNullOrEmpty(extra))
                    {
                        try
                        {
                            xSettings["extra"] = new JavaScriptSerializer().DeserializeObject(extra);
                        }
                        catch {}
                    }
                    streamSettings[network + "Settings"] = xSettings;
                }
                else if (network == "httpupgrade")
                {
                    var huSettings = new Dictionary<string, object>();
                    huSettings["path"] = !string.IsNullOrEmpty(path) ? path : "/";
                    if (!string.IsNullOrEmpty(host)) huSettings["host"] = host;
                    streamSettings["httpupgradeSettings"] = huSettings;
                }
                else if (network == "h2")
                {
                    var h2Settings = new Dictionary<string, object>();
                    h2Settings["path"] = !string.IsNullOrEmpty(path) ? path : "/";
                    // The h2 host may list several names separated by commas, written as an array.
                    if (!string.IsNullOrEmpty(host)) h2Settings["host"] = host.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    streamSettings["httpSettings"] = h2Settings;
                }
                else if (network == "grpc")
                {
                    var grpcSettings = new Dictionary<string, object>();
                    // serviceName comes from the serviceName key, else from the path without
                    // leading slashes unless the path is just "/", else "grpc": "path=/svc" gives
                    // "svc". multiMode is on only for mode "multi".
                    grpcSettings["serviceName"] = !string.IsNullOrEmpty(serviceName) ? serviceName : (!string.IsNullOrEmpty(path) && path != "/" ? path.TrimStart('/') : "grpc");
                    grpcSettings["multiMode"] = (mode == "multi");
                    streamSettings["grpcSettings"] = grpcSettings;
                }
                else if (network == "tcp")
                {
                    // Raw TCP gets an HTTP header object when headerType is http, or when a host
                    // is given and security is not reality; the Host header falls back to
                    // cfg.Server. "type=tcp&host=h.example&security=tls" therefore adds a header
                    // with Host "h.example".
                    if (headerType == "http" || (!string.IsNullOrEmpty(host) && streamSecurity != "reality"))
                    {
                        var tcpSettings = new Dictionary<string, object>();
                        var tcpHeader = new Dictionary<string, object>();
                        tcpHeader["type"] = "http";
                        var tcpReq = new Dictionary<string, object>();
                        tcpReq["headers"] = new Dictionary<string, object> { { "Host", new[] { !string.IsNullOrEmpty(host) ? host : cfg.Server } } };
                        tcpHeader["request"] = tcpReq;
                        tcpSettings["header"] = tcpHeader;
                        streamSettings["tcpSettings"] = tcpSettings;
                    }
                }

                // tcpNoDelay is always set; the flags below add fast open and the fragment dialer
                // to this same sockopt.
                var sockopt = new Dictionary<string, object>();
                sockopt["tcpNoDelay"] = true;

                bool isReality = (streamSecurity == "reality");
                bool isStreamHttp = (network == "ws" || network == "httpupgrade" || network == "xhttp" || network == "splithttp");

                // Mux is added only when EnableMux is set, no flow remains, security is not
                // reality, and the network is not ws, httpupgrade, xhttp or splithttp. Concurrency
                // is capped at 8 and replaced by 8 when not positive: 16 gives 8, 3 gives 3, 0
                // gives 8.
                if (settings.EnableMux && string.IsNullOrEmpty(flow) && !isReality && !isStreamHttp)
                {
                    var mux = new Dictionary<string, object>();
                    mux["enabled"] = true;
                    mux["concurrency"] = settings.MuxConcurrency > 0 ? Math.Min(settings.MuxConcurrency, 8) : 8;
                    mux["xudpConcurrency"] = 4;
                    mux["xudpProxyUDP443"] = "reject";
                    outbound["mux"] = mux;
                }

                // Fast open follows turbo mode or the explicit setting.
                if (isTurbo || settings.EnableTcpFastOpen) sockopt["tcpFastOpen"] = true;
                // Xray fragments only in a freedom outbound, so the proxy dials through the one
                // tagged "fragment" that the full and batch configs add.
                if (isAntiCens) sockopt["dialerProxy"] = "fragment";
                streamSettings["sockopt"] = sockopt;

                outbound["streamSettings"] = streamSettings;
                return outbound;
            }
            // ─── TROJAN ───
            if (protocol.Equals("Trojan", StringComparison.OrdinalIgnoreCase) || rawUrl.StartsWith("trojan://", StringComparison.OrdinalIgnoreCase))
            {
                outbound["protocol"] = "trojan";
                var trojanSettings = new Dictionary<string, object>();
                var servers = new List<object>();
                var server = new Dictionary<string, object>();

                server["address"] = cfg.Server;
                server["port"] = cfg.Port;

                string password = "";
                string sni = "";
                string host = "";
                string network = "tcp";
                string path = "/";
                string streamSecurity = "tls";
                string fp = "chrome";
                string alpn = "";
                string flow = "";
                string pcs = "";
                string vcn = "";
                string serviceName = "";
                string mode = "";
                string extra = "";

                try
                {
                    string u = cfg.RawUrl ?? "";
                    if (u.Contains("#")) u = u.Substring(0, u.IndexOf('#'));
                    string body = u.Substring("trojan://".Length);
                    int atIdx = body.IndexOf('@');
                    if (atIdx >= 0)
                    {
                        password = Uri.UnescapeDataString(body.Substring(0, atIdx));
                        body = body.Substring(atIdx + 1);
                    }
                    int qIdx = body.IndexOf('?');
                    if (qIdx >= 0)
                    {
                        string q = body.Substring(qIdx + 1);
                        var pars = q.Split('&');
                        foreach (var p in pars)
                        {
                            int eqIdx = p.IndexOf('=');
                            if (eqIdx > 0)
                            {
                                // Same key handling as VLESS with a smaller alias set; there is no
                                // reality, encryption or headerType key, and only network and
                                // security values are lowercased.
                                string key = p.Substring(0, eqIdx).ToLowerInvariant().Trim();
                                string val = Uri.UnescapeDataString(p.Substring(eqIdx + 1)).Trim();
                                if (key == "sni" || key == "peer" || key == "servername") sni = val;
                                else if (key == "host") host = val;
                                else if (key == "type" || key == "net") network = val.ToLowerInvariant();
                                else if (key == "path") path = val;
                                else if (key == "security") streamSecurity = val.ToLowerInvariant();
                                else if (key == "fp" || key == "fingerprint") fp = val;
                                else if (key == "alpn") alpn = val;
                                else if (key == "flow") flow = val;
                                else if (key == "pcs" || key == "pinnedpeercertsha256") pcs = val;
                                else if (key == "vcn" || key == "verifypeercertbyname") vcn = val;
                                else if (key == "servicename") serviceName = val;
                                else if (key == "mode") mode = val;
                                else if (key == "extra") extra = val;
                            }
                        }
                    }
                }
                catch { }

                if (network == "http") network = "h2";

                // With no "@" in the link the password stays empty.
                server["password"] = password;
                
                // XTLS/TCP flow is not valid on ws/httpupgrade/grpc/h2. Keep it only for raw TCP-like streams.
                if (!string.IsNullOrEmpty(flow))
                {
                    // Unlike VLESS, the flow test here looks only at the network, not at security.
                    if (network == "tcp" || network == "raw")
                    {
                        server["flow"] = flow;
                    }
                }

                servers.Add(server);
                trojanSettings["servers"] = servers;
                outbound["settings"] = trojanSettings;

                var streamSettings = new Dictionary<string, object>();
                streamSettings["network"] = network;
                streamSettings["security"] = streamSecurity;

                // Only tls gets a settings object; any other security value is written as given
                // without one.
                if (streamSecurity == "tls")
                {
                    var tlsSettings = new Dictionary<string, object>();
                    tlsSettings["fingerprint"] = !string.IsNullOrEmpty(fp) ? fp : "chrome";
                    if (!string.IsNullOrEmpty(sni)) tlsSettings["serverName"] = sni;
                    else if (!string.IsNullOrEmpty(host)) tlsSettings["serverName"] = host;
                    else tlsSettings["serverName"] = cfg.Server;

                    if (!string.IsNullOrEmpty(alpn)) tlsSettings["alpn"] = alpn.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    if (!string.IsNullOrEmpty(pcs)) tlsSettings["pinnedPeerCertSha256"] = pcs;
                    if (!string.IsNullOrEmpty(vcn)) tlsSettings["verifyPeerCertByName"] = vcn;
                    streamSettings["tlsSettings"] = tlsSettings;
                }

                if (network == "ws")
                {
                    var wsSettings = new Dictionary<string, object>();
                    wsSettings["path"] = !string.IsNullOrEmpty(path) ? path : "/";
                    string wsHost = !string.IsNullOrEmpty(host) ? host : sni;
                    if (!string.IsNullOrEmpty(wsHost)) wsSettings["host"] = wsHost;
                    streamSettings["wsSettings"] = wsSettings;
                }
                else if (network == "xhttp" || network == "splithttp")
                {
                    var xSettings = new Dictionary<string, object>();
                    xSettings["path"] = !string.IsNullOrEmpty(path) ? path : "/";
                    if (!string.IsNullOrEmpty(host)) xSettings["host"] = host;
                    if (!string.IsNullOrEmpty(mode) && mode != "auto") xSettings["mode"] = mode;
                    if (!string.IsNullOrEmpty(extra))
                    {
                        try
                        {
                            xSettings["extra"] = new JavaScriptSerializer().DeserializeObject(extra);
                        }
                        catch {}
                    }
                    streamSettings[network + "Settings"] = xSettings;
                }
                else if (network == "httpupgrade")
                {
                    var huSettings = new Dictionary<string, object>();
                    huSettings["path"] = !string.IsNullOrEmpty(path) ? path : "/";
                    if (!string.IsNullOrEmpty(host)) huSettings["host"] = host;
                    streamSettings["httpupgradeSettings"] = huSettings;
                }
                else if (network == "h2")
                {
                    var h2Settings = new Dictionary<string, object>();
                    h2Settings["path"] = !string.IsNullOrEmpty(path) ? path : "/";
                    if (!string.IsNullOrEmpty(host)) h2Settings["host"] = host.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    streamSettings["httpSettings"] = h2Settings;
                }
                else if (network == "grpc")
                {
                    var grpcSettings = new Dictionary<string, object>();
                    grpcSettings["serviceName"] = !string.IsNullOrEmpty(serviceName) ? serviceName : (!string.IsNullOrEmpty(path) && path != "/" ? path.TrimStart('/') : "grpc");
                    grpcSettings["multiMode"] = (mode == "multi");
                    streamSettings["grpcSettings"] = grpcSettings;
                }

                var sockopt = new Dictionary<string, object>();
                sockopt["tcpNoDelay"] = true;
                // Turbo mode turns on fast open and writes mux explicitly disabled; EnableMux and
                // EnableTcpFastOpen are not read for Trojan.
                if (isTurbo)
                {
                    sockopt["tcpFastOpen"] = true;
                    var trojMux = new Dictionary<string, object>();
                    trojMux["enabled"] = false;
                    outbound["mux"] = trojMux;
                }
                // Xray fragments only in a freedom outbound, so the proxy dials through the one
                // tagged "fragment" that the full and batch configs add.
                if (isAntiCens) sockopt["dialerProxy"] = "fragment";
                streamSettings["sockopt"] = sockopt;

                outbound["streamSettings"] = streamSettings;
                return outbound;
            }
            // ─── VMESS ───
            if (protocol.Equals("VMess", StringComparison.OrdinalIgnoreCase) || rawUrl.StartsWith("vmess://", StringComparison.OrdinalIgnoreCase))
            {
                outbound["protocol"] = "vmess";
                var vmessSettings = new Dictionary<string, object>();
                var servers = new List<object>();
                var server = new Dictionary<string, object>();

                server["address"] = cfg.Server;
                server["port"] = cfg.Port;

                string userId = Guid.NewGuid().ToString();
                int alterId = 0;
                string vmessSecurity = "auto";
                string network = "tcp";
                string streamSecurity = "none";
                string host = "";
                string path = "/";
                string sni = "";
                string fp = "chrome";
                string alpn = "";
                string pcs = "";
                string vcn = "";

                try
                {
                    // Anything after "#" or "?" is cut before decoding. A null RawUrl throws here,
                    // and the catch leaves every default in place, including a random user id.
                    string b64 = cfg.RawUrl.Substring("vmess://".Length).Trim();
                    int fsIdx = b64.IndexOf('#');
                    if (fsIdx >= 0) b64 = b64.Substring(0, fsIdx);
                    int qsIdx = b64.IndexOf('?');
                    if (qsIdx >= 0) b64 = b64.Substring(0, qsIdx);

                    string jsonStr = ConfigParser.TryDecodeBase64(b64);
                    var js = new JavaScriptSerializer();
                    var obj = js.Deserialize<Dictionary<string, object>>(jsonStr);
                    if (obj != null)
                    {
                        if (obj.ContainsKey("id") && obj["id"] != null) userId = obj["id"].ToString();
                        // int.TryParse writes 0 on failure, so an aid like "x" yields alterId 0.
                        if (obj.ContainsKey("aid") && obj["aid"] != null) int.TryParse(obj["aid"].ToString(), out alterId);
                        if (obj.ContainsKey("scy") && obj["scy"] != null && !string.IsNullOrEmpty(obj["scy"].ToString())) vmessSecurity = obj["scy"].ToString();
                        if (obj.ContainsKey("net") && obj["net"] != null && !string.IsNullOrEmpty(obj["net"].ToString())) network = obj["net"].ToString().ToLowerInvariant();
                        // The tls field is lowercased; only "tls" adds tlsSettings, and any other
                        // value is written to security as is.
                        if (obj.ContainsKey("tls") && obj["tls"] != null && !string.IsNullOrEmpty(obj["tls"].ToString())) streamSecurity = obj["tls"].ToString().ToLowerInvariant();
                        if (obj.ContainsKey("host") && obj["host"] != null) host = obj["host"].ToString();
                        if (obj.ContainsKey("path") && obj["path"] != null && !string.IsNullOrEmpty(obj["path"].ToString())) path = obj["path"].ToString();
                        if (obj.ContainsKey("sni") && obj["sni"] != null) sni = obj["sni"].ToString();
                        if (obj.ContainsKey("fp") && obj["fp"] != null && !string.IsNullOrEmpty(obj["fp"].ToString())) fp = obj["fp"].ToString();
                        if (obj.ContainsKey("alpn") && obj["alpn"] != null) alpn = obj["alpn"].ToString();
                        if (obj.ContainsKey("pcs") && obj["pcs"] != null) pcs = obj["pcs"].ToString();
                        if (obj.ContainsKey("vcn") && obj["vcn"] != null) vcn = obj["vcn"].ToString();
                    }
                }
                catch { }

                if (network == "http") network = "h2";

                var user = new Dictionary<string, object>();
                user["id"] = userId;
                user["alterId"] = alterId;
                user["security"] = vmessSecurity;
                var users = new List<object>();
                users.Add(user);
                server["users"] = users;
                servers.Add(server);
                vmessSettings["vnext"] = servers;
                outbound["settings"] = vmessSettings;

                var streamSettings = new Dictionary<string, object>();
                streamSettings["network"] = network;
                streamSettings["security"] = streamSecurity;

                if (streamSecurity == "tls")
                {
                    var tlsSettings = new Dictionary<string, object>();
                    tlsSettings["fingerprint"] = !string.IsNullOrEmpty(fp) ? fp : "chrome";
                    if (!string.IsNullOrEmpty(sni)) tlsSettings["serverName"] = sni;
                    else if (!string.IsNullOrEmpty(host)) tlsSettings["serverName"] = host;
                    else tlsSettings["serverName"] = cfg.Server;

                    if (!string.IsNullOrEmpty(alpn)) tlsSettings["alpn"] = alpn.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    if (!string.IsNullOrEmpty(pcs)) tlsSettings["pinnedPeerCertSha256"] = pcs;
                    if (!string.IsNullOrEmpty(vcn)) tlsSettings["verifyPeerCertByName"] = vcn;
                    streamSettings["tlsSettings"] = tlsSettings;
                }

                // VMess puts the WebSocket host in a headers object under Host, where VLESS and
                // Trojan write a host field; host still falls back to sni.
                if (network == "ws")
                {
                    var wsSettings = new Dictionary<string, object>();
                    wsSettings["path"] = !string.IsNullOrEmpty(path) ? path : "/";
                    if (!string.IsNullOrEmpty(host) || !string.IsNullOrEmpty(sni))
                    {
                        var headers = new Dictionary<string, object>();
                        headers["Host"] = !string.IsNullOrEmpty(host) ? host : sni;
                        wsSettings["headers"] = headers;
                    }
                    streamSettings["wsSettings"] = wsSettings;
                }
                else if (network == "xhttp" || network == "splithttp")
                {
                    // VMess xhttp carries only path and host; mode and extra are not read from
                    // VMess links.
                    var xSettings = new Dictionary<string, object>();
                    xSettings["path"] = !string.IsNullOrEmpty(path) ? path : "/";
                    if (!string.IsNullOrEmpty(host)) xSettings["host"] = host;
                    streamSettings[network + "Settings"] = xSettings;
                }
                else if (network == "httpupgrade")
                {
                    var huSettings = new Dictionary<string, object>();
                    huSettings["path"] = !string.IsNullOrEmpty(path) ? path : "/";
                    if (!string.IsNullOrEmpty(host)) huSettings["host"] = host;
                    streamSettings["httpupgradeSettings"] = huSettings;
                }
                else if (network == "h2")
                {
                    var h2Settings = new Dictionary<string, object>();
                    h2Settings["path"] = !string.IsNullOrEmpty(path) ? path : "/";
                    if (!string.IsNullOrEmpty(host)) h2Settings["host"] = host.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    streamSettings["httpSettings"] = h2Settings;
                }
                else if (network == "grpc")
                {
                    var grpcSettings = new Dictionary<string, object>();
                    // serviceName comes only from the path here, and multiMode is always on.
                    grpcSettings["serviceName"] = !string.IsNullOrEmpty(path) && path != "/" ? path.TrimStart('/') : "grpc";
                    grpcSettings["multiMode"] = true;
                    streamSettings["grpcSettings"] = grpcSettings;
                }

                // VMess gets mux only in turbo mode, with concurrency fixed at 8. No sockopt is
                // written, so fast open and the fragment dialer never apply to VMess.
                if (isTurbo)
                {
                    var vMux = new Dictionary<string, object>();
                    vMux["enabled"] = true;
                    vMux["concurrency"] = 8;
                    vMux["xudpConcurrency"] = 4;
                    vMux["xudpProxyUDP443"] = "reject";
                    outbound["mux"] = vMux;
                }

                outbound["streamSettings"] = streamSettings;
                return outbound;
            }
            // ─── SHADOWSOCKS ───
            if (protocol.Equals("Shadowsocks", StringComparison.OrdinalIgnoreCase) || rawUrl.StartsWith("ss://", StringComparison.OrdinalIgnoreCase))
            {
                // Shadowsocks: only method and password are read, and no streamSettings are
                // written. When parsing yields nothing, the method default and the password
                // default stay.
                outbound["protocol"] = "shadowsocks";
                var shadowsocksSettings = new Dictionary<string, object>();
                var servers = new List<object>();
                var server = new Dictionary<string, object>();
                
                server["address"] = cfg.Server;
                server["port"] = cfg.Port;

                string method = "aes-256-gcm";
                string password = "password";

                try
                {
                    string u = cfg.RawUrl ?? "";
                    if (u.Contains("#")) u = u.Substring(0, u.IndexOf('#'));
                    string body = u.Substring("ss://".Length).Trim();
                    int qIdx = body.IndexOf('?');
                    if (qIdx >= 0)
                    {
                        body = body.Substring(0, qIdx);
                    }
                    
                    // Two link forms are read. With "@", the part before it is either
                    // "method:password" in clear, recognised by its colon, or encoded text passed
                    // to ConfigParser.TryDecodeBase64. Without "@", the whole body is decoded and
                    // must contain "method:password@host:port".
                    if (body.Contains("@"))
                    {
                        string userInfo = Uri.UnescapeDataString(body.Substring(0, body.IndexOf('@')));
                        string decodedUser = userInfo.Contains(":") ? userInfo : ConfigParser.TryDecodeBase64(userInfo);
                        if (string.IsNullOrEmpty(decodedUser)) decodedUser = userInfo;

                        // The split is at the first colon, so the password may contain colons:
                        // "aes-128-gcm:a:b" gives method "aes-128-gcm" and password "a:b". Text
                        // with no colon, or one at the very start, leaves both defaults.
                        int mIdx = decodedUser.IndexOf(':');
                        if (mIdx > 0)
                        {
                            method = decodedUser.Substring(0, mIdx);
                            password = decodedUser.Substring(mIdx + 1);
                        }
                    }
                    else
                    {
                        string decodedBody = ConfigParser.TryDecodeBase64(body);
                        // In this form the userinfo is not URL-decoded.
                        if (decodedBody.Contains("@"))
                        {
                            string userInfo = decodedBody.Substring(0, decodedBody.IndexOf('@'));
                            int mIdx = userInfo.IndexOf(':');
                            if (mIdx > 0)
                            {
                                method = userInfo.Substring(0, mIdx);
                                password = userInfo.Substring(mIdx + 1);
                            }
                        }
                    }
                }
                catch { }

                server["method"] = method;
                server["password"] = password;
                servers.Add(server);
                shadowsocksSettings["servers"] = servers;
                outbound["settings"] = shadowsocksSettings;
                return outbound;
            }

            // ─── HYSTERIA2 ───
            if (protocol.Equals("Hysteria2", StringComparison.OrdinalIgnoreCase) || rawUrl.StartsWith("hysteria2://", StringComparison.OrdinalIgnoreCase) || rawUrl.StartsWith("hy2://", StringComparison.OrdinalIgnoreCase))
            {
                // Hysteria2: only the password and sni are read, sni defaulting to cfg.Server, and
                // security is always tls. BuildBatchPingConfig skips this protocol before calling
                // here.
                outbound["protocol"] = "hysteria2";
                var hysteria2Settings = new Dictionary<string, object>();
                var servers = new List<object>();
                var server = new Dictionary<string, object>();
                
                server["address"] = cfg.Server;
                server["port"] = cfg.Port;

                string password = "";
                string sni = cfg.Server;

                try
                {
                    string u = cfg.RawUrl ?? "";
                    if (u.Contains("#")) u = u.Substring(0, u.IndexOf('#'));
                    string schemePrefix = u.StartsWith("hysteria2://", StringComparison.OrdinalIgnoreCase) ? "hysteria2://" : "hy2://";
                    string body = u.Substring(schemePrefix.Length);
                    int atIdx = body.IndexOf('@');
                    if (atIdx >= 0)
                    {
                        password = Uri.UnescapeDataString(body.Substring(0, atIdx));
                        body = body.Substring(atIdx + 1);
                    }
                    int qIdx = body.IndexOf('?');
                    if (qIdx >= 0)
                    {
                        string q = body.Substring(qIdx + 1);
                        var pars = q.Split('&');
                        foreach (var p in pars)
                        {
                            int eqIdx = p.IndexOf('=');
                            if (eqIdx > 0)
                            {
                                string key = p.Substring(0, eqIdx).ToLowerInvariant().Trim();
                                if (key == "sni") sni = Uri.UnescapeDataString(p.Substring(eqIdx + 1)).Trim();
                            }
                        }
                    }
                }
                catch { }

                server["password"] = password;
                servers.Add(server);
                hysteria2Settings["servers"] = servers;
                outbound["settings"] = hysteria2Settings;

                var streamSettings = new Dictionary<string, object>();
                streamSettings["network"] = "hysteria2";
                streamSettings["security"] = "tls";
                var tlsSettings = new Dictionary<string, object>();
                tlsSettings["serverName"] = sni;
                streamSettings["tlsSettings"] = tlsSettings;
                outbound["streamSettings"] = streamSettings;
                return outbound;
            }
            // ─── WIREGUARD ───
            if (protocol.Equals("WireGuard", StringComparison.OrdinalIgnoreCase) || 
                rawUrl.StartsWith("wireguard://", StringComparison.OrdinalIgnoreCase) || 
                rawUrl.StartsWith("wg://", StringComparison.OrdinalIgnoreCase))
            {
                outbound["protocol"] = "wireguard";
                var wireguardSettings = new Dictionary<string, object>();
                
                string secretKey = "";
                string peerPublicKey = "";
                string presharedKey = "";
                string address = "10.0.0.2/32";
                string allowedIPsStr = null;
                int mtu = 1420;
                int keepAlive = 25;

                List<int> reservedNums = null;
                int? jc = null;
                int? jmin = null;
                int? jmax = null;
                int? s1 = null;
                int? s2 = null;
                int? s3 = null;
                int? s4 = null;
                string h1 = null;
                string h2 = null;
                string h3 = null;
                string h4 = null;
                var iValues = new List<string>();

                try
                {
                    string u = cfg.RawUrl ?? "";
                    // Text containing "[Interface]" goes through ConfigParser.ParseWireguardConf,
                    // and its RawUrl, when set, is then parsed like a link below.
                    if (u.IndexOf("[Interface]", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        var parsedConf = ConfigParser.ParseWireguardConf(u, null);
                        if (parsedConf != null && !string.IsNullOrEmpty(parsedConf.RawUrl))
                        {
                            u = parsedConf.RawUrl;
                        }
                    }

                    if (u.Contains("#")) u = u.Substring(0, u.IndexOf('#'));
                    string schemePrefix = u.StartsWith("wireguard://", StringComparison.OrdinalIgnoreCase) ? "wireguard://" : "wg://";
                    // Text that starts with neither scheme is not parsed, leaving every default
                    // and an empty secret key.
                    if (u.StartsWith(schemePrefix, StringComparison.OrdinalIgnoreCase))
                    {
                        string body = u.Substring(schemePrefix.Length);
                        int atIdx = body.IndexOf('@');
                        if (atIdx >= 0)
                        {
                            secretKey = Uri.UnescapeDataString(body.Substring(0, atIdx));
                            body = body.Substring(atIdx + 1);
                        }
                        int qIdx = body.IndexOf('?');
                        if (qIdx >= 0)
                        {
                            string q = body.Substring(qIdx + 1);
                            var pars = q.Split('&');
                            foreach (var p in pars)
                            {
                                int eqIdx = p.IndexOf('=');
                                if (eqIdx > 0)
                                {
                                    string key = p.Substring(0, eqIdx).ToLowerInvariant().Trim();
                                    string val = Uri.UnescapeDataString(p.Substring(eqIdx + 1)).Trim();
                                    if (key == "publickey" || key == "pubkey") peerPublicKey = val;
                                    else if (key == "presharedkey" || key == "psk") presharedKey = val;
                                    else if (key == "address" || key == "ip") address = val;
                                    else if (key == "allowedips" || key == "allowed-ips") allowedIPsStr = val;
                                    else if (key == "mtu") int.TryParse(val, out mtu);
                                    else if (key == "keepalive" || key == "persistentkeepalive") int.TryParse(val, out keepAlive);
                                    else if (key == "jc") { int tmp; if (int.TryParse(val, out tmp)) jc = tmp; }
                                    else if (key == "jmin") { int tmp; if (int.TryParse(val, out tmp)) jmin = tmp; }
                                    else if (key == "jmax") { int tmp; if (int.TryParse(val, out tmp)) jmax = tmp; }
                                    else if (key == "s1") { int tmp; if (int.TryParse(val, out tmp)) s1 = tmp; }
                                    else if (key == "s2") { int tmp; if (int.TryParse(val, out tmp)) s2 = tmp; }
                                    else if (key == "s3") { int tmp; if (int.TryParse(val, out tmp)) s3 = tmp; }
                                    else if (key == "s4") { int tmp; if (int.TryParse(val, out tmp)) s4 = tmp; }
                                    else if (key == "h1") h1 = val;
                                    else if (key == "h2") h2 = val;
                                    else if (key == "h3") h3 = val;
                                    else if (key == "h4") h4 = val;
                                    else if (key == "i1" || key == "i2" || key == "i3" || key == "i4" || key == "i5") { if (!string.IsNullOrEmpty(val)) iValues.Add(val); }
                                    else if (key == "reserved")
                                    {
                                        // reserved accepts brackets, commas or spaces: "[1, 2, 3]"
                                        // gives [1, 2, 3]; pieces that are not integers are
                                        // dropped, and an empty result writes no reserved key.
                                        string clean = val.Replace("[", "").Replace("]", "").Trim();
                                        var parts = clean.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                                        reservedNums = new List<int>();
                                        foreach (var pn in parts)
                                        {
                                            int num;
                                            if (int.TryParse(pn.Trim(), out num))
                                            {
                                                reservedNums.Add(num);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch { }

                wireguardSettings["secretKey"] = secretKey;

                // Split addresses by comma or space
                var wgAddrs = new List<string>();
                var splitAddrs = (address ?? "10.0.0.2/32").Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var addr in splitAddrs)
                {
                    var cleanAddr = addr.Trim();
                    if (!cleanAddr.Contains("/"))
                    {
                        cleanAddr += cleanAddr.Contains(":") ? "/128" : "/32";
                    }
                    wgAddrs.Add(cleanAddr);
                }
                if (wgAddrs.Count == 0) wgAddrs.Add("10.0.0.2/32");
                wireguardSettings["address"] = wgAddrs.ToArray();

                var peers = new List<object>();
                var peer = new Dictionary<string, object>();
                peer["publicKey"] = peerPublicKey;
                if (!string.IsNullOrEmpty(presharedKey))
                {
                    peer["preSharedKey"] = presharedKey;
                }
                var endpointHost = cfg.Server;
                // IPv6 servers are bracketed for the endpoint and a non-positive port becomes
                // 51820: "2001:db8::1" with port 0 gives "[2001:db8::1]:51820".
                if (cfg.Server.Contains(":") && !cfg.Server.StartsWith("[")) endpointHost = "[" + cfg.Server + "]";
                var endpointPort = cfg.Port > 0 ? cfg.Port : 51820;
                var activeEndpoint = $"{endpointHost}:{endpointPort}";
                // shouldProxyAwg is true when any of jc or s1 to s4 is positive, any i value
                // exists, or an h value differs from its own number; && binds tighter than ||, so
                // each h test stands alone. jc=4 alone gives true; h1=1 alone gives false; jmin
                // and jmax never decide it.
                bool shouldProxyAwg =
                    (jc ?? 0) > 0 ||
                    (s1 ?? 0) > 0 ||
                    (s2 ?? 0) > 0 ||
                    (s3 ?? 0) > 0 ||
                    (s4 ?? 0) > 0 ||
                    iValues.Count > 0 ||
                    !string.IsNullOrEmpty(h1) && h1 != "1" ||
                    !string.IsNullOrEmpty(h2) && h2 != "2" ||
                    !string.IsNullOrEmpty(h3) && h3 != "3" ||
                    !string.IsNullOrEmpty(h4) && h4 != "4";
                // The call needs both a server and a peer public key; it receives the real server
                // and port, with absent numbers passed as 0 and absent h values as "1" to "4".
                if (shouldProxyAwg && !string.IsNullOrEmpty(cfg.Server) && !string.IsNullOrEmpty(peerPublicKey))
                {
                    int localProxyPort = AwgUdpProxy.EnsureActive(
                        cfg.Server,
                        endpointPort,
                        peerPublicKey,
                        jc ?? 0,
                        jmin ?? 0,
                        jmax ?? 0,
                        s1 ?? 0,
                        s2 ?? 0,
                        s3 ?? 0,
                        s4 ?? 0,
                        h1 ?? "1",
                        h2 ?? "2",
                        h3 ?? "3",
                        h4 ?? "4",
                        iValues);
                    // A positive port from AwgUdpProxy.EnsureActive replaces the endpoint with
                    // that loopback port; otherwise the real endpoint stays.
                    if (localProxyPort > 0)
                    {
                        activeEndpoint = $"127.0.0.1:{localProxyPort}";
                        // With s4 set, mtu shrinks by s4 but not below 1200, and only when above
                        // 1280: 1420 with s4 40 gives 1380, 1300 with s4 200 gives 1200, and 1280
                        // is left alone.
                        if ((s4 ?? 0) > 0 && mtu > 1280)
                        {
                            mtu = Math.Max(1200, mtu - (s4 ?? 0));
                        }
                    }
                }
                peer["endpoint"] = activeEndpoint;
                // A non-positive keepalive becomes 25.
                peer["keepAlive"] = keepAlive > 0 ? keepAlive : 25;
                var allowedIPs = new List<string>();
                if (!string.IsNullOrEmpty(allowedIPsStr))
                {
                    var splitAllowed = allowedIPsStr.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var pIp in splitAllowed)
                    {
                        var cleanIp = pIp.Trim();
                        if (!string.IsNullOrEmpty(cleanIp))
                        {
                            allowedIPs.Add(cleanIp);
                        }
                    }
                }
                // Without allowed IPs every IPv4 and IPv6 destination is routed into the tunnel.
                if (allowedIPs.Count == 0)
                {
                    allowedIPs.Add("0.0.0.0/0");
                    allowedIPs.Add("::/0");
                }
                peer["allowedIPs"] = allowedIPs.ToArray();
                peers.Add(peer);
                wireguardSettings["peers"] = peers;
                if (reservedNums != null && reservedNums.Count > 0)
                {
                    wireguardSettings["reserved"] = reservedNums.ToArray();
                }

                // A non-positive mtu, as from a failed parse, becomes 1280.
                wireguardSettings["mtu"] = mtu > 0 ? mtu : 1280;

                outbound["settings"] = wireguardSettings;
                return outbound;
            }
            // ─── OPENVPN ───
            if (protocol.Equals("OpenVPN", StringComparison.OrdinalIgnoreCase))
            {
                // OpenVPN becomes a freedom outbound whose redirect sends every connection to
                // cfg.Server:cfg.Port; BuildBatchPingConfig skips this protocol before calling
                // here.
                outbound["protocol"] = "freedom";
                var tunnel = new Dictionary<string, object>();
                tunnel["redirect"] = cfg.Server + ":" + cfg.Port;
                outbound["settings"] = tunnel;
                return outbound;
            }

            // ─── FALLBACK ───
            outbound["protocol"] = "freedom";
            // Unknown protocols get a plain freedom outbound tagged "proxy", so Build's catch-all
            // rule sends that traffic out directly and BuildBatchPingConfig drops the entry.
            return outbound;
        }
    }
}
