using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace GarraLio.Tests
{
    public class AwgUdpProxyTests
    {
        /// <summary>
        /// WireGuard's mac1 as Python's hashlib computes it, for comparison with the relay's.
        /// </summary>
        private static string PythonMac1(byte[] serverPub, byte[] header)
        {
            string script = "import hashlib,sys;k=hashlib.blake2s(b'mac1----'+bytes.fromhex(sys.argv[1])).digest();"
                          + "print(hashlib.blake2s(bytes.fromhex(sys.argv[2]),key=k,digest_size=16).hexdigest())";
            ProcessStartInfo psi = new ProcessStartInfo("python3", "-c \"" + script + "\" " + Hex(serverPub) + " " + Hex(header)) { RedirectStandardOutput = true, UseShellExecute = false };
            using (Process p = Process.Start(psi))
            {
                string output = p.StandardOutput.ReadToEnd().Trim();
                p.WaitForExit();
                return output;
            }
        }

        private static string Hex(byte[] b)
        {
            return BitConverter.ToString(b).Replace("-", "").ToLowerInvariant();
        }

        [Theory]
        [InlineData("127.0.0.2")]
        [InlineData("::1")]
        public void RelayDisguisesTheHandshakeAndRestoresTheReply(string serverAddress)
        {
            byte[] serverPub = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();
            using (UdpClient server = new UdpClient(new IPEndPoint(IPAddress.Parse(serverAddress), 0)))
            using (UdpClient client = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                server.Client.ReceiveTimeout = 5000;
                client.Client.ReceiveTimeout = 5000;
                int serverPort = ((IPEndPoint)server.Client.LocalEndPoint).Port;
                string link = "wireguard://cHJpdg%3D%3D@" + (serverAddress.Contains(":") ? "[" + serverAddress + "]" : serverAddress) + ":" + serverPort + "?publickey=" + Uri.EscapeDataString(Convert.ToBase64String(serverPub))
                            + "&jc=2&jmin=10&jmax=20&s1=15&s2=9&h1=1000-2000&h2=3000#awg";
                try
                {
                    Dictionary<string, object> proxy = Json.Obj(Json.Arr(Json.Parse(XrayConfigBuilder.Build(ConfigParser.ParseSingle(link), new NitroSettings()))["outbounds"])[0]);
                    string endpoint = (string)Json.Obj(Json.Arr(Json.Obj(proxy, "settings")["peers"])[0])["endpoint"];
                    Assert.StartsWith("127.0.0.1:", endpoint);
                    IPEndPoint relay = new IPEndPoint(IPAddress.Loopback, int.Parse(endpoint.Substring(10)));

                    byte[] initiation = new byte[148];
                    new Random(7).NextBytes(initiation);
                    BitConverter.GetBytes(1u).CopyTo(initiation, 0);
                    client.Send(initiation, initiation.Length, relay);

                    IPEndPoint from = null;
                    for (int i = 0; i < 2; i++)
                    {
                        int junk = server.Receive(ref from).Length;
                        Assert.InRange(junk, 10, 20);
                    }
                    byte[] sent = server.Receive(ref from);
                    Assert.Equal(15 + 148, sent.Length);
                    Assert.InRange(BitConverter.ToUInt32(sent, 15), 1000u, 2000u);
                    Assert.Equal(initiation.Skip(4).Take(112), sent.Skip(19).Take(112));
                    Assert.Equal(PythonMac1(serverPub, sent.Skip(15).Take(116).ToArray()), Hex(sent.Skip(15 + 116).Take(16).ToArray()));

                    byte[] reply = new byte[9 + 92];
                    new Random(8).NextBytes(reply);
                    BitConverter.GetBytes(3000u).CopyTo(reply, 9);
                    server.Send(reply, reply.Length, from);
                    IPEndPoint back = null;
                    byte[] restored = client.Receive(ref back);
                    Assert.Equal(92, restored.Length);
                    Assert.Equal(2u, BitConverter.ToUInt32(restored, 0));
                    Assert.Equal(reply.Skip(13), restored.Skip(4));
                }
                finally
                {
                    AwgUdpProxy.StopActive();
                }
            }
        }
    }
}
