namespace GarraLio
{
    /// <summary>
    /// User settings. The constructor sets the default for every option.
    /// </summary>
    public class NitroSettings
    {
        /// <summary>
        /// Bytes per packet. 1500 is the usual Ethernet MTU.
        /// </summary>
        public int MtuSize { get; set; }

        // Firewall & Connectivity
        public bool EnableKillSwitch { get; set; }
        public bool EnableTcpFastOpen { get; set; }
        public bool EnableIpv6 { get; set; }
        public int SocksPort { get; set; }
        public int HttpPort { get; set; }
        public bool AllowLan { get; set; }

        // DNS Settings
        public string PrimaryDns { get; set; }
        public string SecondaryDns { get; set; }
        public bool AutoDnsSwitch { get; set; }
        public bool EnableDoH { get; set; }
        public string DohUrl { get; set; }
        public bool RemoteDns { get; set; }

        // Routing & Policy Settings
        public string RoutingMode { get; set; }
        public string DomainStrategy { get; set; }
        public bool BypassLan { get; set; }
        public string SpeedMode { get; set; }

        // Core Engine & Fragments
        public string CoreEngine { get; set; }
        public bool EnableTlsFragment { get; set; }
        public string FragmentLength { get; set; }
        public string FragmentInterval { get; set; }

        // Pluggable Transports & Bridges
        public bool EnablePsiphon { get; set; }
        public bool EnableMeek { get; set; }
        public string MeekSni { get; set; }
        public bool EnableSnowflake { get; set; }

        // Mux & Sniffing Specs
        public bool EnableMux { get; set; }
        public int MuxConcurrency { get; set; }
        public bool EnableSniffing { get; set; }
        public bool DestOverride { get; set; }
        public string LogLevel { get; set; }

        // Application Appearance
        public string Theme { get; set; }
        public bool SystemProxy { get; set; }
        public bool TunMode { get; set; }

        // Network & Lifecycle Features
        public bool AutoConnect { get; set; }
        public bool ReconnectOnNetwork { get; set; }

        /// <summary>
        /// These defaults apply to any field that a loaded settings file leaves out, provided the
        /// loader creates the object through this constructor.
        /// </summary>
        public NitroSettings()
        {
            Theme = "light";
            MtuSize = 1500;
            EnableKillSwitch = false;
            EnableTcpFastOpen = true;
            EnableIpv6 = true;
            // The SOCKS default matches the inbound port that VpnConfig writes. The HTTP port is
            // the next port up.
            SocksPort = 10808;
            HttpPort = 10809;
            AllowLan = false;
            PrimaryDns = "185.51.200.2";
            SecondaryDns = "178.22.122.100";
            AutoDnsSwitch = true;
            EnableDoH = false;
            DohUrl = "https://cloudflare-dns.com/dns-query";
            RemoteDns = false;
            RoutingMode = "global";
            DomainStrategy = "AsIs";
            BypassLan = true;
            SpeedMode = "turbo";
            CoreEngine = "Auto";
            EnableTlsFragment = true;
            // Fragment length and interval are stored as "min-max" text ranges, not as numbers.
            FragmentLength = "50-100";
            FragmentInterval = "10-20";
            EnablePsiphon = false;
            EnableMeek = false;
            MeekSni = "ajax.aspnetcdn.com";
            EnableSnowflake = false;
            EnableMux = true;
            // Only a default value; GenerateV2RayJson writes its own mux values and does not read
            // this one.
            MuxConcurrency = 16;
            EnableSniffing = true;
            DestOverride = true;
            LogLevel = "warning";
            SystemProxy = true;
            TunMode = false;
            AutoConnect = false;
            ReconnectOnNetwork = true;
        }
    }
}
