using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace GarraLio.Tests
{
    public class NpvsDecoderTests
    {
        private static byte[] Fixture(string name)
        {
            return File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "fixtures", name));
        }

        [Fact]
        public void AppKeyFileNeedsNoPasswordAndGivesItsConfigs()
        {
            byte[] data = Fixture("app.npvs");
            Assert.False(NpvsDecoder.NeedsPassword(data));
            List<VpnConfig> configs = NpvsDecoder.Decode(data, "s1", null);

            Assert.Equal(2, configs.Count);
            VpnConfig npv = configs[0];
            Assert.Equal("NPV One", npv.Name);
            Assert.Equal("hello from npv", npv.Message);
            Assert.Equal("NPV", npv.Protocol);
            Assert.Equal("Napsternet", npv.Category);
            Assert.Equal("npv.example.com", npv.Server);
            Assert.Equal(2083, npv.Port);
            Assert.Equal("Trojan", configs[1].Protocol);
            Assert.Equal("Shared Link", configs[1].Name);
            Assert.All(configs, c => Assert.Equal("s1", c.SubscriptionId));

            // The entry kept in RawUrl is what the Xray builder connects through.
            Dictionary<string, object> proxy = Json.Obj(Json.Arr(Json.Parse(XrayConfigBuilder.Build(npv, new NitroSettings()))["outbounds"])[0]);
            Assert.Equal("vless", proxy["protocol"]);
            Assert.Equal("npv-user", Json.Obj(Json.Arr(Json.Obj(Json.Arr(Json.Obj(proxy, "settings")["vnext"])[0])["users"])[0])["id"]);
        }

        [Fact]
        public void PasswordFileOpensOnlyWithItsPassword()
        {
            byte[] data = Fixture("locked.npvs");
            Assert.True(NpvsDecoder.NeedsPassword(data));
            VpnConfig cfg = NpvsDecoder.Decode(data, null, "open sesame").Single();
            Assert.Equal("Locked One", cfg.Name);
            Assert.Equal("npv.example.com", cfg.Server);
            Assert.Empty(NpvsDecoder.Decode(data, null, "open sesame!"));
            Assert.Empty(NpvsDecoder.Decode(data, null, null));

            byte[] damaged = (byte[])data.Clone();
            damaged[40] ^= 1;
            Assert.Empty(NpvsDecoder.Decode(damaged, null, "open sesame"));
        }

        [Fact]
        public void NpvoTextFileGivesItsConfigs()
        {
            VpnConfig cfg = NpvsDecoder.DecodeNpvt(Fixture("list.npvo"), "s2").Single();
            Assert.Equal("Text One", cfg.Name);
            Assert.Equal(2083, cfg.Port);
            Assert.Equal("s2", cfg.SubscriptionId);
            Assert.Empty(NpvsDecoder.DecodeNpvt(System.Text.Encoding.UTF8.GetBytes("vless://x@y:1"), null));
        }
    }
}
