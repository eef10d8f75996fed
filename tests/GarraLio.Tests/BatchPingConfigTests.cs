using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace GarraLio.Tests
{
    public class BatchPingConfigTests
    {
        [Fact]
        public void OnlyXrayEntriesGetPortsEachRoutedToItsOwnOutbound()
        {
            List<VpnConfig> batch = new List<VpnConfig>
            {
                ConfigParser.ParseSingle("vless://id@v.example.com:443?security=tls#V"),
                ConfigParser.ParseOpenVpn("remote o.example.com 1194\n", "O"),
                ConfigParser.ParseSingle("trojan://pw@t.example.com:8443#T"),
                ConfigParser.ParseSingle("hy2://pw@h.example.com:443#H")
            };
            Dictionary<int, int> indexToPort;
            Dictionary<string, object> root = Json.Parse(XrayConfigBuilder.BuildBatchPingConfig(batch, new NitroSettings(), 30000, out indexToPort));

            Assert.Equal(new Dictionary<int, int> { { 0, 30000 }, { 2, 30002 } }, indexToPort);
            Dictionary<string, Dictionary<string, object>> inbounds = Json.Arr(root["inbounds"]).Select(i => Json.Obj(i)).ToDictionary(i => (string)i["tag"]);
            Dictionary<string, Dictionary<string, object>> outbounds = Json.Arr(root["outbounds"]).Select(o => Json.Obj(o)).ToDictionary(o => (string)o["tag"]);
            foreach (object r in Json.Arr(Json.Obj(root, "routing")["rules"]))
            {
                Dictionary<string, object> rule = Json.Obj(r);
                string inTag = (string)Json.Arr(rule["inboundTag"]).Single();
                Dictionary<string, object> outbound = outbounds[(string)rule["outboundTag"]];
                int index = int.Parse(inTag.Substring(4));
                Assert.Equal(indexToPort[index], inbounds[inTag]["port"]);
                Assert.Equal(index == 0 ? "vless" : "trojan", outbound["protocol"]);
                // Fragmentation is on by default, so each entry dials through an outbound the batch holds.
                Assert.Equal("freedom", outbounds[(string)Json.Obj(outbound, "streamSettings", "sockopt")["dialerProxy"]]["protocol"]);
            }
            Assert.Equal(2, Json.Arr(Json.Obj(root, "routing")["rules"]).Count);
        }
    }
}
