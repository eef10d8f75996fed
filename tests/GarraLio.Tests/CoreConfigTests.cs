using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace GarraLio.Tests
{
    public class CoreConfigTests
    {
        [Fact]
        public void VlessTlsWebSocketLinkBecomesXrayConfigWithLocalInbounds()
        {
            VpnConfig cfg = ConfigParser.ParseSingle("vless://11111111-2222-3333-4444-555555555555@example.com:8443?type=ws&security=tls&sni=cdn.example.com&path=%2Fws#Home");
            Dictionary<string, object> root = Json.Parse(XrayConfigBuilder.Build(cfg, new NitroSettings(), 20808, 20809));

            Dictionary<string, object> proxy = Json.Obj(Json.Arr(root["outbounds"])[0]);
            Assert.Equal("vless", proxy["protocol"]);
            Dictionary<string, object> server = Json.Obj(Json.Arr(Json.Obj(proxy, "settings")["vnext"])[0]);
            Assert.Equal("example.com", server["address"]);
            Assert.Equal(8443, server["port"]);
            Assert.Equal("11111111-2222-3333-4444-555555555555", Json.Obj(Json.Arr(server["users"])[0])["id"]);
            Assert.Equal("cdn.example.com", Json.Obj(proxy, "streamSettings", "tlsSettings")["serverName"]);
            Assert.Equal("/ws", Json.Obj(proxy, "streamSettings", "wsSettings")["path"]);
            // TLS fragmentation is on by default, and only a freedom outbound can split the hello.
            string dialer = (string)Json.Obj(proxy, "streamSettings", "sockopt")["dialerProxy"];
            Dictionary<string, object> fragment = Json.Arr(root["outbounds"]).Select(o => Json.Obj(o)).Single(o => (string)o["tag"] == dialer);
            Assert.Equal("freedom", fragment["protocol"]);
            Assert.True(Json.Obj(fragment, "settings").ContainsKey("fragment"));

            List<object> inbounds = Json.Arr(root["inbounds"]);
            Assert.Equal(2, inbounds.Count);
            Assert.Equal("socks", Json.Obj(inbounds[0])["protocol"]);
            Assert.Equal(20808, Json.Obj(inbounds[0])["port"]);
            Assert.Equal("http", Json.Obj(inbounds[1])["protocol"]);
            Assert.Equal(20809, Json.Obj(inbounds[1])["port"]);
            Assert.Equal("127.0.0.1", Json.Obj(inbounds[0])["listen"]);
        }

        [Fact]
        public void VlessLinkWithoutSecurityCopiesAsPlainTransport()
        {
            string json = ConfigParser.ParseSingle("vless://11111111-2222-3333-4444-555555555555@example.com:80?type=tcp#Plain").GenerateV2RayJson();
            Dictionary<string, object> stream = Json.Obj(Json.Arr(Json.Parse(json)["outbounds"])[0], "streamSettings");
            Assert.Equal("none", stream["security"]);
            Assert.False(stream.ContainsKey("realitySettings"));
        }
    }
}
