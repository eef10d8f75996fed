using System;
using System.Collections.Generic;
using Xunit;

namespace GarraLio.Tests
{
    public class NitroFormatTests
    {
        private static List<VpnConfig> Sample()
        {
            VpnConfig a = ConfigParser.ParseSingle("vless://id@a.example.com:443?security=tls#Alpha");
            VpnConfig b = ConfigParser.ParseSingle("trojan://pw@b.example.com:8443#Beta");
            b.Message = "own note";
            return new List<VpnConfig> { a, b };
        }

        [Fact]
        public void LinkAndFileComeBackWithNamesAndMessages()
        {
            NitroExportOptions options = new NitroExportOptions { Message = "" };
            List<VpnConfig> fromLink = NitroFormat.Import(NitroFormat.Export(Sample(), options), null, "NTR-TEST-0000-0001");
            Assert.Equal(new[] { "Alpha", "Beta" }, fromLink.ConvertAll(c => c.Name).ToArray());
            Assert.Equal("own note", fromLink[1].Message);
            Assert.Equal("b.example.com", fromLink[1].Server);
            Assert.Equal("Nitro", fromLink[0].Category);

            NitroExportOptions single = new NitroExportOptions { CustomName = "Renamed", Message = "bundle note", IsLocked = true };
            VpnConfig fromFile = NitroFormat.ImportBytes(NitroFormat.ExportToNitroBytes(Sample().GetRange(0, 1), single), null, "NTR-TEST-0000-0001")[0];
            Assert.Equal("Renamed", fromFile.Name);
            Assert.Equal("bundle note", fromFile.Message);
            Assert.True(fromFile.IsLocked);
            Assert.Equal("VLESS", fromFile.Protocol);
        }

        [Fact]
        public void PasswordBundleRefusesMissingAndWrongPasswords()
        {
            byte[] bytes = NitroFormat.ExportToNitroBytes(Sample(), new NitroExportOptions { Password = "hunter2" });
            Assert.Equal("PASSWORD_REQUIRED", Assert.Throws<InvalidOperationException>(() => NitroFormat.ImportBytes(bytes, null, "NTR-TEST-0000-0001")).Message);
            Assert.Equal("INVALID_PASSWORD", Assert.Throws<InvalidOperationException>(() => NitroFormat.ImportBytes(bytes, "hunter3", "NTR-TEST-0000-0001")).Message);
            Assert.Equal(2, NitroFormat.ImportBytes(bytes, "hunter2", "NTR-TEST-0000-0001").Count);
        }

        [Fact]
        public void BundleBoundToAnotherDeviceIsRefused()
        {
            string link = NitroFormat.Export(Sample(), new NitroExportOptions { TargetDeviceId = "NTR-AAAA-BBBB-CCCC" });
            Exception ex = Assert.Throws<InvalidOperationException>(() => NitroFormat.Import(link, null, "NTR-1111-2222-3333"));
            Assert.StartsWith("DEVICE_ID_MISMATCH", ex.Message);
            Assert.Equal(2, NitroFormat.Import(link, null, "ntr-aaaa-bbbb-cccc").Count);
        }
    }
}
