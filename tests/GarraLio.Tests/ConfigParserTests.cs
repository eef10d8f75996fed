using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace GarraLio.Tests
{
    public class ConfigParserTests
    {
        [Theory]
        [InlineData("vless://id@v.example.com:443?security=reality&pbk=k#Tokyo%20VLESS", "VLESS", "V2Ray", "v.example.com", 443, "Tokyo VLESS")]
        [InlineData("vmess://eyJ2IjogIjIiLCAicHMiOiAiVk0gTm9kZSIsICJhZGQiOiAidm0uZXhhbXBsZS5uZXQiLCAicG9ydCI6ICIyMDUzIiwgImlkIjogImFhYWFhYWFhLWJiYmItY2NjYy1kZGRkLWVlZWVlZWVlZWVlZSIsICJuZXQiOiAid3MiLCAidGxzIjogInRscyJ9", "VMess", "V2Ray", "vm.example.net", 2053, "VM Node")]
        [InlineData("trojan://pass@t.example.org:8443?sni=x#T", "Trojan", "V2Ray", "t.example.org", 8443, "T")]
        [InlineData("ss://Y2hhY2hhMjAtaWV0Zi1wb2x5MTMwNTpzZWNyZXQ@s.example.com:8388#SS", "Shadowsocks", "Shadowsocks", "s.example.com", 8388, "SS")]
        [InlineData("ss://aes-128-gcm:pw@[2001:db8::5]:8389", "Shadowsocks", "Shadowsocks", "2001:db8::5", 8389, "2001:db8::5:8389")]
        [InlineData("ss://YWVzLTI1Ni1nY206cHcveEAxMC4xLjIuMzo4Mzg4#Old", "Shadowsocks", "Shadowsocks", "10.1.2.3", 8388, "Old")]
        [InlineData("hy2://pw@h.example.com:4443?sni=h#H", "Hysteria2", "Hysteria2", "h.example.com", 4443, "H")]
        [InlineData("hysteria2://pw@h2.example.com:443/?insecure=0", "Hysteria2", "Hysteria2", "h2.example.com", 443, "h2.example.com:443")]
        [InlineData("tuic://uuid:pw@u.example.com:10443#U", "TUIC", "Hysteria2", "u.example.com", 10443, "U")]
        [InlineData("wg://key%2B@w.example.com:51820?publickey=pk#W", "WireGuard", "WireGuard", "w.example.com", 51820, "W")]
        [InlineData("{\"remarks\":\"Pasted\",\"outbounds\":[{\"protocol\":\"freedom\"},{\"protocol\":\"trojan\",\"settings\":{\"servers\":[{\"address\":\"j.example.com\",\"port\":993}]}}]}", "Trojan", "V2Ray", "j.example.com", 993, "Pasted")]
        public void ParseSingleReadsEachScheme(string link, string protocol, string category, string server, int port, string name)
        {
            VpnConfig cfg = ConfigParser.ParseSingle(link);
            Assert.Equal(protocol, cfg.Protocol);
            Assert.Equal(category, cfg.Category);
            Assert.Equal(server, cfg.Server);
            Assert.Equal(port, cfg.Port);
            Assert.Equal(name, cfg.Name);
            Assert.Equal(link, cfg.RawUrl);
        }

        [Theory]
        [InlineData("")]
        [InlineData("http://example.com")]
        [InlineData("vless://id@host:notaport")]
        [InlineData("vmess://not-base64-json")]
        [InlineData("{\"outbounds\":[{\"protocol\":\"freedom\"}]}")]
        public void ParseSingleRejectsWhatItCannotRead(string text)
        {
            Assert.Null(ConfigParser.ParseSingle(text));
        }

        [Fact]
        public void Base64SubscriptionYieldsItsLinksAndSkipsBadLines()
        {
            string body = "dmxlc3M6Ly9pZDFAYS5leGFtcGxlLmNvbTo0NDM/c2VjdXJpdHk9dGxzI0EKdHJvamFuOi8vcHdAYi5leGFtcGxlLmNvbTo0NDMjQgpub3QgYSBsaW5rCnNzOi8vWVdWekxUSTFOaTFuWTIwNmNIY0BjLmV4YW1wbGUuY29tOjgzODgjQw==";
            List<VpnConfig> configs = ConfigParser.ParseAll(body, "sub-1", "Feed");
            Assert.Equal(new[] { "A", "B", "C" }, configs.Select(c => c.Name).ToArray());
            Assert.Equal(new[] { "VLESS", "Trojan", "Shadowsocks" }, configs.Select(c => c.Protocol).ToArray());
            Assert.All(configs, c => Assert.Equal("sub-1", c.SubscriptionId));
        }

        [Fact]
        public void PlainListTakesNitroLinesAndPassesOverLockedOnes()
        {
            List<VpnConfig> one = new List<VpnConfig> { ConfigParser.ParseSingle("trojan://pw@n.example.com:443#In Nitro") };
            string open = NitroFormat.Export(one, new NitroExportOptions());
            string locked = NitroFormat.Export(one, new NitroExportOptions { Password = "x" });
            List<VpnConfig> configs = ConfigParser.ParseAll("vless://id@a.example.com:443#A\n" + open + "\n" + locked + "\n", "s", null);
            Assert.Equal(new[] { "A", "In Nitro" }, configs.Select(c => c.Name).ToArray());
            Assert.Equal("Nitro", configs[1].Category);
            Assert.All(configs, c => Assert.Equal("s", c.SubscriptionId));
        }

        [Theory]
        [InlineData("ss://Y2hhY2hhMjAtaWV0Zi1wb2x5MTMwNTpzZWNyZXQ@s.example.com:8388#SIP002", "chacha20-ietf-poly1305", "secret")]
        [InlineData("ss://2022-blake3-aes-128-gcm:c2VjcmV0@s.example.com:8388#Plain", "2022-blake3-aes-128-gcm", "c2VjcmV0")]
        [InlineData("ss://YWVzLTI1Ni1nY206cHcveEAxMC4xLjIuMzo4Mzg4#Old", "aes-256-gcm", "pw/x")]
        public void ShadowsocksFormsGiveTheirMethodAndPassword(string link, string method, string password)
        {
            Dictionary<string, object> proxy = Json.Obj(Json.Arr(Json.Parse(XrayConfigBuilder.Build(ConfigParser.ParseSingle(link), new NitroSettings()))["outbounds"])[0]);
            Dictionary<string, object> server = Json.Obj(Json.Arr(Json.Obj(proxy, "settings")["servers"])[0]);
            Assert.Equal(method, server["method"]);
            Assert.Equal(password, server["password"]);
        }

        [Fact]
        public void OpenVpnProfileBecomesOneConfigNamedAfterTheFile()
        {
            string profile = "# from https://vpn.example.com/get\nclient\ndev tun\nproto udp\nremote vpn.example.com 1195\nremote backup.example.com\n<ca>\nxyz\n</ca>\n";
            VpnConfig cfg = ConfigParser.ParseAll(profile, null, "office").Single();
            Assert.Equal("OpenVPN", cfg.Protocol);
            Assert.Equal("vpn.example.com", cfg.Server);
            Assert.Equal(1195, cfg.Port);
            Assert.Equal("office", cfg.Name);
            Assert.Equal(profile.Trim(), cfg.RawUrl);
            Assert.Equal(1194, ConfigParser.ParseOpenVpn("remote 10.0.0.1\n", null).Port);
        }

        [Fact]
        public void AmneziaWireGuardProfileReachesTheXrayOutbound()
        {
            string conf = "[Interface]\nPrivateKey = cHJpdmF0ZWtleS8rPQ==\nAddress = 10.8.0.2/32, fd00::2/128\nMTU = 1380\nJc = 0\nS1 = 0\nH1 = 1\n"
                        + "[Peer]\nPublicKey = cHVibGlja2V5\nPresharedKey = cHNr\nAllowedIPs = 0.0.0.0/0\nEndpoint = [2001:db8::9]:51999\nPersistentKeepalive = 15\nReserved = 1,2,3\n";
            VpnConfig cfg = ConfigParser.ParseWireguardConf(conf, "home");
            Assert.Equal("2001:db8::9", cfg.Server);
            Assert.Equal(51999, cfg.Port);
            Assert.Equal("home", cfg.Name);
            Assert.StartsWith("wireguard://cHJpdmF0ZWtleS8rPQ%3D%3D@[2001:db8::9]:51999?", cfg.RawUrl);

            Dictionary<string, object> proxy = Json.Obj(Json.Arr(Json.Parse(XrayConfigBuilder.Build(cfg, new NitroSettings()))["outbounds"])[0]);
            Dictionary<string, object> wg = Json.Obj(proxy, "settings");
            Assert.Equal("wireguard", proxy["protocol"]);
            Assert.Equal("cHJpdmF0ZWtleS8rPQ==", wg["secretKey"]);
            Assert.Equal(new object[] { "10.8.0.2/32", "fd00::2/128" }, Json.Arr(wg["address"]).ToArray());
            Assert.Equal(new object[] { 1, 2, 3 }, Json.Arr(wg["reserved"]).ToArray());
            Assert.Equal(1380, wg["mtu"]);
            Dictionary<string, object> peer = Json.Obj(Json.Arr(wg["peers"])[0]);
            Assert.Equal("cHVibGlja2V5", peer["publicKey"]);
            Assert.Equal("cHNr", peer["preSharedKey"]);
            Assert.Equal(15, peer["keepAlive"]);
            Assert.Equal("[2001:db8::9]:51999", peer["endpoint"]);
            Assert.Null(ConfigParser.ParseWireguardConf("[Interface]\nAddress = 10.0.0.2/32\n[Peer]\nEndpoint = a.example.com:1\n", null));
        }

        [Fact]
        public void HysteriaAndTuicLinksReachTheSingboxOutbound()
        {
            VpnConfig hy = ConfigParser.ParseSingle("hy2://s3cret@h.example.com:4443?sni=front.example.com#H");
            Dictionary<string, object> hyOut = Json.Obj(Json.Arr(Json.Parse(SingboxConfigBuilder.Build(hy, new NitroSettings(), 1080, 1081))["outbounds"])[0]);
            Assert.Equal("hysteria2", hyOut["type"]);
            Assert.Equal("s3cret", hyOut["password"]);
            Assert.Equal("front.example.com", Json.Obj(hyOut, "tls")["server_name"]);

            VpnConfig tuic = ConfigParser.ParseSingle("tuic://uuid-1:pw-2@u.example.com:10443#U");
            Dictionary<string, object> tuicOut = Json.Obj(Json.Arr(Json.Parse(SingboxConfigBuilder.Build(tuic, new NitroSettings()))["outbounds"])[0]);
            Assert.Equal("tuic", tuicOut["type"]);
            Assert.Equal("uuid-1", tuicOut["uuid"]);
            Assert.Equal("pw-2", tuicOut["password"]);
            Assert.Equal("u.example.com", Json.Obj(tuicOut, "tls")["server_name"]);
            Assert.Equal(10443, tuicOut["server_port"]);
        }

        [Fact]
        public void EnsureFlagKeepsAddsOrFallsBackToTheGlobe()
        {
            Assert.Equal("🇩🇪 Berlin", ConfigParser.EnsureFlag("🇩🇪 Berlin", "x.example.fr"));
            Assert.Equal("🇫🇷 Paris", ConfigParser.EnsureFlag("Paris", "node.example.fr"));
            Assert.Equal("🌐 Somewhere", ConfigParser.EnsureFlag("Somewhere", "203.0.113.7"));
        }

        [Fact]
        public void Base64DecodingAcceptsUrlSafeAndInflatesZlib()
        {
            Assert.Equal("??>", ConfigParser.TryDecodeBase64("Pz8-"));
            Assert.Equal("", ConfigParser.TryDecodeBase64("not base64!"));
            // "eJzLSM3JyVcozy/KSQEAGgsEXQ==" is zlib data for "hello world".
            Assert.Equal("hello world", ConfigParser.TryDecodeBase64AndDecompress("eJzLSM3JyVcozy/KSQEAGgsEXQ=="));
        }
    }
}
