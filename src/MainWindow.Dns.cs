using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace GarraLio
{
    public partial class MainWindow : Window
    {
        // DNS Scanner tab: the domain to resolve, a scan button and the server list
        private Grid BuildDnsGrid()
        {
            Grid root = new Grid { Margin = new Thickness(16, 12, 16, 14) };
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            Border targetCard = CreateCard(new Thickness(0, 0, 0, 12));
            targetCard.Padding = new Thickness(16, 12, 16, 12);
            Grid targetRow = new Grid();
            targetRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            targetRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            targetRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            targetRow.Children.Add(new TextBlock { Text = "🎯 Domain to resolve:", FontSize = 12.5, FontWeight = FontWeights.SemiBold, Foreground = ThemeManager.TextPrimary, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) });
            TextBox txtTarget = new TextBox { Text = _selectedDnsTarget, Height = 32, FontSize = 12, Padding = new Thickness(8, 0, 8, 0), VerticalContentAlignment = VerticalAlignment.Center, Background = ThemeManager.ControlBg, Foreground = ThemeManager.TextPrimary, BorderBrush = ThemeManager.CardBorder, BorderThickness = new Thickness(1) };
            txtTarget.TextChanged += (s, e) => _selectedDnsTarget = txtTarget.Text.Trim();
            Grid.SetColumn(txtTarget, 1);
            targetRow.Children.Add(txtTarget);
            Button btnScan = CreateActionButton("⚡ Scan All", ThemeManager.PrimaryPurple, 100, 32);
            btnScan.Margin = new Thickness(10, 0, 0, 0);
            btnScan.Click += (s, e) => ScanDnsServers();
            Grid.SetColumn(btnScan, 2);
            targetRow.Children.Add(btnScan);
            targetCard.Child = targetRow;
            root.Children.Add(targetCard);

            ScrollViewer listScroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            _spDnsList = new StackPanel();
            listScroll.Content = _spDnsList;
            Grid.SetRow(listScroll, 1);
            root.Children.Add(listScroll);
            return root;
        }

        /// <summary>
        /// A card for each server in _dnsList, in its order. Its ping badge reads as the config
        /// cards' do, and the primary DNS is marked.
        /// </summary>
        private void RefreshDnsList()
        {
            if (_spDnsList == null) return;
            _spDnsList.Children.Clear();
            foreach (DnsServerItem d in _dnsList)
            {
                bool isPrimary = d.Ip == _settings.PrimaryDns;
                Border card = CreateCard(new Thickness(0, 0, 0, 8));
                card.Padding = new Thickness(14, 10, 14, 10);
                if (isPrimary) card.BorderBrush = ThemeManager.Primary;

                Grid g = new Grid();
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                StackPanel info = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                info.Children.Add(new TextBlock { Text = (isPrimary ? "⭐ " : "") + d.Name, FontSize = 13, FontWeight = FontWeights.Bold, Foreground = ThemeManager.TextPrimary, TextTrimming = TextTrimming.CharacterEllipsis });
                info.Children.Add(new TextBlock { Text = d.Ip + "  •  " + d.Description, FontSize = 11, Foreground = ThemeManager.TextSecondary, Margin = new Thickness(0, 3, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis });
                g.Children.Add(info);

                StackPanel actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                // -1 is not measured, 0 a timeout, anything else milliseconds, coloured as the
                // config cards colour them.
                string pingText = d.Ping > 0 ? d.Ping + " ms" : (d.Ping == 0 ? "timeout" : "-");
                Color pingColor = d.Ping > 0 ? (d.Ping < 250 ? Color.FromRgb(22, 163, 74) : (d.Ping < 600 ? Color.FromRgb(217, 119, 6) : Color.FromRgb(220, 38, 38)))
                                : (d.Ping == 0 ? Color.FromRgb(220, 38, 38) : Color.FromRgb(148, 163, 184));
                Border pingBadge = new Border { CornerRadius = new CornerRadius(12), Background = ThemeManager.ControlBg, BorderBrush = ThemeManager.CardBorder, BorderThickness = new Thickness(1), Padding = new Thickness(9, 3, 9, 3), Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
                pingBadge.Child = new TextBlock { Text = pingText, FontSize = 10.5, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(pingColor) };
                actions.Children.Add(pingBadge);

                Button btnUse = CreateSmallBtn(isPrimary ? "PRIMARY" : "SET PRIMARY", isPrimary ? ThemeManager.PrimaryPurple : Color.FromRgb(59, 130, 246));
                string ip = d.Ip;
                btnUse.Click += (s, e) => SetPrimaryDns(ip);
                actions.Children.Add(btnUse);
                Grid.SetColumn(actions, 1);
                g.Children.Add(actions);
                card.Child = g;
                _spDnsList.Children.Add(card);
            }
        }

        /// <summary>
        /// Saves the server as the primary DNS and shows it in the Settings page's box.
        /// </summary>
        private void SetPrimaryDns(string ip)
        {
            _settings.PrimaryDns = ip;
            SaveSettings();
            if (_txtPrimaryDns != null) _txtPrimaryDns.Text = ip;
            RefreshDnsList();
        }

        private void ScanDnsServers()
        {
            string domain = _selectedDnsTarget;
            if (string.IsNullOrWhiteSpace(domain))
            {
                MessageBox.Show("Enter a domain to resolve first.", "GarraLio");
                return;
            }
            List<DnsServerItem> servers = new List<DnsServerItem>(_dnsList);
            ThreadPool.QueueUserWorkItem(delegate
            {
                Parallel.ForEach(servers, d => d.Ping = QueryDns(d.Ip, domain));
                Dispatcher.BeginInvoke((Action)RefreshDnsList);
            });
        }

        /// <summary>
        /// Sends one query for the domain's A record over UDP to port 53; the milliseconds to a
        /// reply with the same ID, or 0 when none comes within two seconds.
        /// </summary>
        private static int QueryDns(string server, string domain)
        {
            try
            {
                byte[] id = new byte[2];
                new Random().NextBytes(id);
                List<byte> query = new List<byte> { id[0], id[1], 0x01, 0x00, 0, 1, 0, 0, 0, 0, 0, 0 };
                foreach (string label in domain.Trim('.').Split('.'))
                {
                    byte[] bytes = Encoding.ASCII.GetBytes(label);
                    query.Add((byte)bytes.Length);
                    query.AddRange(bytes);
                }
                // The name ends with the root label, then type A and class IN.
                query.AddRange(new byte[] { 0, 0, 1, 0, 1 });

                IPAddress address = IPAddress.Parse(server);
                using (UdpClient udp = new UdpClient(address.AddressFamily))
                {
                    udp.Connect(address, 53);
                    Stopwatch sw = Stopwatch.StartNew();
                    udp.Send(query.ToArray(), query.Count);
                    // Stray datagrams are skipped until a reply to this query comes or time runs out.
                    while (sw.ElapsedMilliseconds < 2000)
                    {
                        udp.Client.ReceiveTimeout = Math.Max(1, 2000 - (int)sw.ElapsedMilliseconds);
                        IPEndPoint from = null;
                        byte[] reply = udp.Receive(ref from);
                        if (reply.Length >= 12 && reply[0] == id[0] && reply[1] == id[1]) return Math.Max(1, (int)sw.ElapsedMilliseconds);
                    }
                }
            }
            catch { }
            return 0;
        }

        /// <summary>
        /// Every three minutes while connected: when the primary DNS stops answering, the fastest
        /// server that answers becomes the primary DNS and the core is restarted to use it.
        /// </summary>
        private void OnDnsAutoSwitchTick(object sender, EventArgs e)
        {
            if (!_isConnected) return;
            string primary = _settings.PrimaryDns;
            string domain = string.IsNullOrWhiteSpace(_selectedDnsTarget) ? "google.com" : _selectedDnsTarget;
            List<DnsServerItem> servers = new List<DnsServerItem>(_dnsList);
            ThreadPool.QueueUserWorkItem(delegate
            {
                if (QueryDns(primary, domain) > 0) return;
                Parallel.ForEach(servers, d => d.Ping = QueryDns(d.Ip, domain));
                DnsServerItem best = servers.Where(d => d.Ping > 0).OrderBy(d => d.Ping).FirstOrDefault();
                Dispatcher.BeginInvoke((Action)(() =>
                {
                    RefreshDnsList();
                    if (best == null || !_isConnected) return;
                    SetPrimaryDns(best.Ip);
                    Disconnect();
                    Connect();
                }));
            });
        }
    }
}
