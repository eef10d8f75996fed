using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace GarraLio.Tests
{
    public class V2BoxCryptoTests
    {
        private static string Fixture(string name)
        {
            return File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "fixtures", name));
        }

        private static void AssertBothEntries(List<VpnConfig> configs)
        {
            Assert.Equal(2, configs.Count);
            Assert.Equal("From Raw", configs[0].Name);
            Assert.Equal("Trojan", configs[0].Protocol);
            Assert.Equal("raw.example.com", configs[0].Server);
            Assert.Equal("Rebuilt", configs[1].Name);
            Assert.Equal("VLESS", configs[1].Protocol);
            Assert.Equal("rb.example.com", configs[1].Server);
            Assert.Equal(2096, configs[1].Port);
            Assert.Contains("sni=sni.example.com", configs[1].RawUrl);
            Assert.All(configs, c => Assert.Equal("V2Ray", c.Category));
        }

        [Fact]
        public void StaticKeyExportGivesStoredAndRebuiltLinks()
        {
            AssertBothEntries(V2BoxCrypto.DecodeV2Box(Fixture("static.v2box"), "sub", null));
        }

        [Fact]
        public void PasswordExportOpensOnlyWithItsPassword()
        {
            string export = Fixture("password.v2box");
            AssertBothEntries(V2BoxCrypto.DecodeV2Box(export, null, "v2pass"));
            Assert.Empty(V2BoxCrypto.DecodeV2Box(export, null, "wrong"));
            Assert.Empty(V2BoxCrypto.DecodeV2Box(export, null, null));
        }
    }
}
