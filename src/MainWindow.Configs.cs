using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace GarraLio
{
    public partial class MainWindow : Window
    {
        private Grid BuildDnsGrid() { throw new NotImplementedException("issue 11"); }
        private void RefreshDnsList() { throw new NotImplementedException("issue 11"); }
        private void OnDnsAutoSwitchTick(object sender, EventArgs e) { throw new NotImplementedException("issue 11"); }
    }
}
