using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using Xunit;

namespace GarraLio.Tests
{
    public class QrCodeHelperTests
    {
        /// <summary>
        /// Writes the symbol as a plain PBM image with a quiet zone and reads it back with
        /// zbarimg, as a phone's reader would see it.
        /// </summary>
        private static string ScanBack(string text)
        {
            bool[,] m = (bool[,])typeof(QrCodeHelper).GetMethod("GenerateMatrix", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { text });
            int size = m.GetLength(0), scale = 4, border = 4;
            int side = (size + 2 * border) * scale;
            StringBuilder pbm = new StringBuilder("P1\n" + side + " " + side + "\n");
            for (int y = 0; y < side; y++)
            {
                for (int x = 0; x < side; x++)
                {
                    int r = y / scale - border, c = x / scale - border;
                    pbm.Append(r >= 0 && c >= 0 && r < size && c < size && m[r, c] ? "1 " : "0 ");
                }
                pbm.Append('\n');
            }
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".pbm");
            File.WriteAllText(path, pbm.ToString());
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo("zbarimg", "--raw -q \"" + path + "\"") { RedirectStandardOutput = true, UseShellExecute = false, StandardOutputEncoding = Encoding.UTF8 };
                using (Process p = Process.Start(psi))
                {
                    string output = p.StandardOutput.ReadToEnd();
                    p.WaitForExit();
                    return output.TrimEnd('\n');
                }
            }
            finally { File.Delete(path); }
        }

        [Fact]
        public void SymbolsScanBackToTheirText()
        {
            string vless = "vless://11111111-2222-3333-4444-555555555555@example.com:443?type=ws&security=tls&path=%2Fws#Home";
            Assert.Equal(vless, ScanBack(vless));

            List<VpnConfig> configs = new List<VpnConfig>();
            for (int i = 0; i < 20; i++) configs.Add(ConfigParser.ParseSingle("vless://" + Guid.NewGuid() + "@node" + i + ".example.com:443?security=tls&sni=front.example.com#Node " + i));
            string nitro = NitroFormat.Export(configs, new NitroExportOptions());
            Assert.True(nitro.Length > 800);
            Assert.Equal(nitro, ScanBack(nitro));
        }
    }
}
