using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace GarraLio
{
    public partial class MainWindow : Window
    {
        private void Connect() { throw new NotImplementedException("issue 8"); }
        private void ToggleConnection() { throw new NotImplementedException("issue 8"); }
        private void Disconnect() { throw new NotImplementedException("issue 8"); }
        private int GetAvailablePort(int start) { throw new NotImplementedException("issue 8"); }
        private void SetWindowsSystemProxy(bool enable, string address) { throw new NotImplementedException("issue 8"); }
        private void GetTunnelNetworkBytes(out long bytesIn, out long bytesOut) { throw new NotImplementedException("issue 8"); }
        private void OnUptimeTick(object sender, EventArgs e) { throw new NotImplementedException("issue 8"); }
        private int MeasureLatency(string host, int port, string protocol) { throw new NotImplementedException("issue 9"); }
        private void MeasureConfigsAuthentic(List<VpnConfig> configs) { throw new NotImplementedException("issue 9"); }
        private void AutoPingConfigs(List<VpnConfig> configs) { throw new NotImplementedException("issue 9"); }
        private void SyncSubscription(SubscriptionItem sub) { throw new NotImplementedException("issue 10"); }
        private Grid BuildDnsGrid() { throw new NotImplementedException("issue 11"); }
        private void RefreshDnsList() { throw new NotImplementedException("issue 11"); }
        private void OnDnsAutoSwitchTick(object sender, EventArgs e) { throw new NotImplementedException("issue 11"); }
    }
}
