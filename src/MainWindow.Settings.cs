/*
 * Builds the Settings page as one scrollable column of titled cards, each holding rows that edit a
 * field of the shared _settings object. Each control is seeded from _settings when built, and its
 * change handler writes the new value back and calls SaveSettings, so edits persist as they are
 * made with no separate apply step. Text boxes save on a keystroke only when the text passes their
 * check, while combo boxes translate between list positions or item text and the stored setting
 * strings. A few handlers do more: the theme list calls ApplyTheme, the performance list calls
 * UpdateModeChipsVisual, and the system proxy toggle calls SetWindowsSystemProxy. The routing and
 * domain strategy lists ignore changes while _isSyncingControls is set.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace GarraLio;

public partial class MainWindow
{
    /// <summary>
    /// Each call creates new controls and reassigns the _cmb and _txt fields to them, so those
    /// fields refer to the controls of the most recently built tree.
    /// </summary>
    private Grid BuildSettingsGrid()
    {
        var root = new Grid();
        // Auto shows the vertical bar only when the cards are taller than the view, and the margin
        // sits outside the scroll area, so content scrolls within that inset.
        var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(20, 16, 20, 20) };
        // Headers and cards are added in sequence, and that sequence is the top-to-bottom order on
        // screen.
        var stack = new StackPanel();

        // 🌓 Appearance & Interface
        stack.Children.Add(new TextBlock { Text = "Appearance & Interface", FontSize = 12.5, FontWeight = FontWeights.Bold, Foreground = ThemeManager.TextSecondary, Margin = new Thickness(4, 0, 0, 8) });
        // CreateCard takes only the outer margin; the 14-unit bottom margin spaces each card from
        // the next section header. Cards with a single grid child set the 18,14 inset as Padding
        // on the card, while cards with several rows put the same inset on their inner StackPanel
        // instead.
        var appearanceCard = CreateCard(new Thickness(0, 0, 0, 14));
        appearanceCard.Padding = new Thickness(18, 14, 18, 14);
        var themeGrid = new Grid();
        // Icon and combo box take their natural width and the star column gives the label the
        // rest, which pushes the combo box to the right edge.
        themeGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        themeGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        themeGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var themeIcon = new TextBlock { Text = "🌓", FontSize = 16, Foreground = ThemeManager.TextSecondary, Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(themeIcon, 0);
        themeGrid.Children.Add(themeIcon);
        var themeLabel = new TextBlock { Text = "Application Theme (Dark / Light / System)", FontSize = 13, FontWeight = FontWeights.Medium, Foreground = ThemeManager.TextPrimary, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(themeLabel, 1);
        themeGrid.Children.Add(themeLabel);
        // Kept in a field rather than a local, like the other combo boxes and text boxes here, so
        // other members of MainWindow can reach it.
        _cmbTheme = new ComboBox { Width = 130, Height = 28 };
        _cmbTheme.Items.Add("Light"); _cmbTheme.Items.Add("Dark"); _cmbTheme.Items.Add("System");
        // This runs before the SelectionChanged subscription below, so seeding the list neither
        // fires the handler nor saves. Any stored value other than "dark" or "system", including
        // null or "Dark" in another case, shows Light and stays stored unchanged until the user
        // picks an entry.
        _cmbTheme.SelectedIndex = _settings.Theme == "dark" ? 1 : (_settings.Theme == "system" ? 2 : 0);
        _cmbTheme.SelectionChanged += (s, e) =>
        {
            // Index positions must stay in step with the Items order above: 0 Light, 1 Dark, 2
            // System. The stored strings are lowercase, matching what the SelectedIndex mapping
            // above reads back.
            if (_cmbTheme.SelectedIndex == 1) _settings.Theme = "dark";
            else if (_cmbTheme.SelectedIndex == 2) _settings.Theme = "system";
            else _settings.Theme = "light";
            // Saving comes before ApplyTheme, so the new choice is already persisted when the
            // theme is applied.
            SaveSettings();
            ApplyTheme();
        };
        Grid.SetColumn(_cmbTheme, 2);
        themeGrid.Children.Add(_cmbTheme);
        appearanceCard.Child = themeGrid;
        stack.Children.Add(appearanceCard);

        // 🚀 Core Engine & Performance
        stack.Children.Add(new TextBlock { Text = "Core Engine & Performance", FontSize = 12.5, FontWeight = FontWeights.Bold, Foreground = ThemeManager.TextSecondary, Margin = new Thickness(4, 6, 0, 8) });
        var perfCard = CreateCard(new Thickness(0, 0, 0, 14));
        var perfStack = new StackPanel { Margin = new Thickness(18, 14, 18, 14) };

        var modeGrid = new Grid { Margin = new Thickness(0, 0, 0, 12) };
        modeGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // A fixed 220-unit column keeps the long item labels from widening the list and lines this
        // row up with the routing and domain strategy rows, which use the same width.
        modeGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(220) });
        modeGrid.Children.Add(new TextBlock { Text = "Performance Mode", FontSize = 13, FontWeight = FontWeights.Medium, Foreground = ThemeManager.TextPrimary, VerticalAlignment = VerticalAlignment.Center });
        _cmbSpeedMode = new ComboBox { Height = 28 };
        _cmbSpeedMode.Items.Add("Turbo Speed (Max Speed)");
        _cmbSpeedMode.Items.Add("Standard (Ultra-Low Data)");
        _cmbSpeedMode.Items.Add("Gaming (Low Latency)");
        _cmbSpeedMode.Items.Add("Anti-Censorship (Bypass DPI)");
        // Stored strings map to positions 0 turbo, 1 standard, 2 gaming and 3 anti_censorship;
        // anything else, null included, selects Turbo. Set before subscribing, so building the
        // page saves nothing.
        _cmbSpeedMode.SelectedIndex = _settings.SpeedMode == "gaming" ? 2 : (_settings.SpeedMode == "anti_censorship" ? 3 : (_settings.SpeedMode == "standard" ? 1 : 0));
        _cmbSpeedMode.SelectionChanged += (s, e) =>
        {
            // The final else covers position 3. A stored value the seeding above did not recognise
            // is rewritten only once the user changes this list.
            if (_cmbSpeedMode.SelectedIndex == 0) _settings.SpeedMode = "turbo";
            else if (_cmbSpeedMode.SelectedIndex == 1) _settings.SpeedMode = "standard";
            else if (_cmbSpeedMode.SelectedIndex == 2) _settings.SpeedMode = "gaming";
            else _settings.SpeedMode = "anti_censorship";
            // UpdateModeChipsVisual runs after SpeedMode is updated and before the save. Unlike
            // the routing lists, this handler has no _isSyncingControls check, so any change to
            // SelectedIndex made from code also saves.
            UpdateModeChipsVisual();
            SaveSettings();
        };
        Grid.SetColumn(_cmbSpeedMode, 1);
        modeGrid.Children.Add(_cmbSpeedMode);
        perfStack.Children.Add(modeGrid);

        var engineRow = new Grid();
        engineRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        engineRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        engineRow.Children.Add(new TextBlock { Text = "Core Engine Architecture", FontSize = 13, FontWeight = FontWeights.Medium, Foreground = ThemeManager.TextPrimary, VerticalAlignment = VerticalAlignment.Center });
        // A display-only chip with no handler and no backing setting. Its border and text colours
        // are fixed, and only its background is chosen, once at build time, from
        // ThemeManager.IsDark.
        var autoChip = new Border { Background = ThemeManager.IsDark ? new SolidColorBrush(Color.FromRgb(45, 35, 75)) : new SolidColorBrush(Color.FromRgb(243, 232, 255)), BorderBrush = new SolidColorBrush(Color.FromRgb(147, 51, 234)), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(10, 4, 10, 4), Child = new TextBlock { Text = "⚡ Automatic (Hybrid Xray & Sing-Box)", FontSize = 11, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(Color.FromRgb(147, 51, 234)), VerticalAlignment = VerticalAlignment.Center } };
        Grid.SetColumn(autoChip, 1);
        engineRow.Children.Add(autoChip);
        perfStack.Children.Add(engineRow);
        perfCard.Child = perfStack;
        stack.Children.Add(perfCard);

        // 📶 Network & Inbounds
        stack.Children.Add(new TextBlock { Text = "Network & Inbound Ports", FontSize = 12.5, FontWeight = FontWeights.Bold, Foreground = ThemeManager.TextSecondary, Margin = new Thickness(4, 6, 0, 8) });
        var netCard = CreateCard(new Thickness(0, 0, 0, 14));
        var netStack = new StackPanel { Margin = new Thickness(18, 14, 18, 14) };

        var mtuGrid = new Grid { Margin = new Thickness(0, 0, 0, 12) };
        mtuGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        mtuGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        mtuGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var mtuIcon = new TextBlock { Text = "📶", FontSize = 14, Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(mtuIcon, 0);
        mtuGrid.Children.Add(mtuIcon);
        var mtuLbl = new TextBlock { Text = "MTU Size (Packet Payload Bounds 1280 - 1500)", FontSize = 13, FontWeight = FontWeights.Medium, Foreground = ThemeManager.TextPrimary, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(mtuLbl, 1);
        mtuGrid.Children.Add(mtuLbl);
        // Text is set in the initializer before the TextChanged subscription below, so filling the
        // box doesn't trigger a save.
        _txtMtu = new TextBox { Text = _settings.MtuSize.ToString(), Width = 80, Height = 26, Background = ThemeManager.WindowBg, BorderBrush = ThemeManager.CardBorder, BorderThickness = new Thickness(1), Foreground = ThemeManager.TextPrimary, FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        _txtMtu.TextChanged += (s, e) =>
        {
            // Runs on every keystroke. Typing 1400 into an empty box tries 1, 14 and 140, which
            // are out of range and ignored, then stores and saves 1400. Non-numeric text or a
            // value outside 1280–1500 keeps the previous stored value, while the box still shows
            // what was typed.
            if (int.TryParse(_txtMtu.Text, out int v) && v is >= 1280 and <= 1500) { _settings.MtuSize = v; SaveSettings(); }
        };
        Grid.SetColumn(_txtMtu, 2);
        mtuGrid.Children.Add(_txtMtu);
        netStack.Children.Add(mtuGrid);

        // CreateToggleRow receives the starting value and a callback taking the new bool; each
        // toggle in this card only stores that bool in its field and saves, with no other effect
        // in this method.
        netStack.Children.Add(CreateToggleRow("🛡️", "Kill Switch (Block leaks on drop)", _settings.EnableKillSwitch, val => { _settings.EnableKillSwitch = val; SaveSettings(); }));
        netStack.Children.Add(CreateToggleRow("⚡", "TCP Fast Open (TFO)", _settings.EnableTcpFastOpen, val => { _settings.EnableTcpFastOpen = val; SaveSettings(); }));
        netStack.Children.Add(CreateToggleRow("🌐", "IPv6 Support & Leak Protection", _settings.EnableIpv6, val => { _settings.EnableIpv6 = val; SaveSettings(); }));

        // The SOCKS and HTTP rows repeat the MTU row layout; their icon TextBlock gets no
        // Grid.SetColumn call and so stays in column 0 by default.
        var socksGrid = new Grid { Margin = new Thickness(0, 0, 0, 12) };
        socksGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        socksGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        socksGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        socksGrid.Children.Add(new TextBlock { Text = "⇄", FontSize = 14, Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center });
        var socksLbl = new TextBlock { Text = "Local SOCKS5 Inbound Port", FontSize = 13, FontWeight = FontWeights.Medium, Foreground = ThemeManager.TextPrimary, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(socksLbl, 1);
        socksGrid.Children.Add(socksLbl);
        // Seeded from SocksPort before its handler is attached, like the MTU box, so building the
        // page saves nothing.
        _txtSocksPort = new TextBox { Text = _settings.SocksPort.ToString(), Width = 80, Height = 26, Background = ThemeManager.WindowBg, BorderBrush = ThemeManager.CardBorder, BorderThickness = new Thickness(1), Foreground = ThemeManager.TextPrimary, FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        // Runs on every keystroke, and any text that parses as a port from 1 to 65535 is stored
        // and saved. Typing 10808 stores 1, 10, 108, 1080 and then 10808 in turn. Other text
        // leaves the previous port unchanged.
        _txtSocksPort.TextChanged += (s, e) => { if (int.TryParse(_txtSocksPort.Text, out int p) && p is >= 1 and <= 65535) { _settings.SocksPort = p; SaveSettings(); } };
        Grid.SetColumn(_txtSocksPort, 2);
        socksGrid.Children.Add(_txtSocksPort);
        netStack.Children.Add(socksGrid);

        var httpGrid = new Grid { Margin = new Thickness(0, 0, 0, 12) };
        httpGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        httpGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        httpGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        httpGrid.Children.Add(new TextBlock { Text = "🌐", FontSize = 14, Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center });
        var httpLbl = new TextBlock { Text = "Local HTTP Inbound Port", FontSize = 13, FontWeight = FontWeights.Medium, Foreground = ThemeManager.TextPrimary, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(httpLbl, 1);
        httpGrid.Children.Add(httpLbl);
        _txtHttpPort = new TextBox { Text = _settings.HttpPort.ToString(), Width = 80, Height = 26, Background = ThemeManager.WindowBg, BorderBrush = ThemeManager.CardBorder, BorderThickness = new Thickness(1), Foreground = ThemeManager.TextPrimary, FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        // Same per-keystroke rule as the SOCKS port: a port from 1 to 65535 is stored and saved,
        // anything else keeps the previous value. The system proxy toggle below builds its
        // address from this port.
        _txtHttpPort.TextChanged += (s, e) => { if (int.TryParse(_txtHttpPort.Text, out int p) && p is >= 1 and <= 65535) { _settings.HttpPort = p; SaveSettings(); } };
        Grid.SetColumn(_txtHttpPort, 2);
        httpGrid.Children.Add(_txtHttpPort);
        netStack.Children.Add(httpGrid);

        netStack.Children.Add(CreateToggleRow("🖧", "Allow LAN Access", _settings.AllowLan, val => { _settings.AllowLan = val; SaveSettings(); }));
        netCard.Child = netStack;
        stack.Children.Add(netCard);

        // 🌍 DNS Configuration
        stack.Children.Add(new TextBlock { Text = "DNS Configuration", FontSize = 12.5, FontWeight = FontWeights.Bold, Foreground = ThemeManager.TextSecondary, Margin = new Thickness(4, 6, 0, 8) });
        var dnsCard = CreateCard(new Thickness(0, 0, 0, 14));
        var dnsStack = new StackPanel { Margin = new Thickness(18, 14, 18, 14) };

        var pDnsGrid = new Grid { Margin = new Thickness(0, 0, 0, 12) };
        pDnsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        pDnsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        pDnsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var pDnsIcon = new TextBlock { Text = "🗄️", FontSize = 14, Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(pDnsIcon, 0);
        pDnsGrid.Children.Add(pDnsIcon);
        var pDnsLbl = new TextBlock { Text = "Primary DNS Server", FontSize = 13, FontWeight = FontWeights.Medium, Foreground = ThemeManager.TextPrimary, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(pDnsLbl, 1);
        pDnsGrid.Children.Add(pDnsLbl);
        _txtPrimaryDns = new TextBox { Text = _settings.PrimaryDns, Width = 140, Height = 26, Background = ThemeManager.WindowBg, BorderBrush = ThemeManager.CardBorder, BorderThickness = new Thickness(1), Foreground = ThemeManager.TextPrimary, FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        // Saves on every keystroke with only surrounding whitespace trimmed and no format check,
        // so partial addresses and an empty string are stored as typed. Typing 1.1 stores "1",
        // then "1.", then "1.1".
        _txtPrimaryDns.TextChanged += (s, e) => { _settings.PrimaryDns = _txtPrimaryDns.Text.Trim(); SaveSettings(); };
        Grid.SetColumn(_txtPrimaryDns, 2);
        pDnsGrid.Children.Add(_txtPrimaryDns);
        dnsStack.Children.Add(pDnsGrid);

        var sDnsGrid = new Grid { Margin = new Thickness(0, 0, 0, 12) };
        sDnsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        sDnsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        sDnsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        sDnsGrid.Children.Add(new TextBlock { Text = "🗄️", FontSize = 14, Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center });
        var sDnsLbl = new TextBlock { Text = "Secondary DNS Server", FontSize = 13, FontWeight = FontWeights.Medium, Foreground = ThemeManager.TextPrimary, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(sDnsLbl, 1);
        sDnsGrid.Children.Add(sDnsLbl);
        _txtSecondaryDns = new TextBox { Text = _settings.SecondaryDns, Width = 140, Height = 26, Background = ThemeManager.WindowBg, BorderBrush = ThemeManager.CardBorder, BorderThickness = new Thickness(1), Foreground = ThemeManager.TextPrimary, FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        // Same rule as the primary server: the trimmed text is stored and saved on each change,
        // empty text included.
        _txtSecondaryDns.TextChanged += (s, e) => { _settings.SecondaryDns = _txtSecondaryDns.Text.Trim(); SaveSettings(); };
        Grid.SetColumn(_txtSecondaryDns, 2);
        sDnsGrid.Children.Add(_txtSecondaryDns);
        dnsStack.Children.Add(sDnsGrid);

        dnsStack.Children.Add(CreateToggleRow("🔄", "Auto DNS Failover (Switch on Drop)", _settings.AutoDnsSwitch, val => { _settings.AutoDnsSwitch = val; SaveSettings(); }));
        dnsStack.Children.Add(CreateToggleRow("🔒", "DNS over HTTPS (DoH)", _settings.EnableDoH, val => { _settings.EnableDoH = val; SaveSettings(); }));
        dnsStack.Children.Add(CreateToggleRow("🌐", "Remote DNS (Resolve via Tunnel)", _settings.RemoteDns, val => { _settings.RemoteDns = val; SaveSettings(); }));
        dnsCard.Child = dnsStack;
        stack.Children.Add(dnsCard);

        // 🛡️ Routing Rules
        stack.Children.Add(new TextBlock { Text = "Routing Rules", FontSize = 12.5, FontWeight = FontWeights.Bold, Foreground = ThemeManager.TextSecondary, Margin = new Thickness(4, 6, 0, 8) });
        var routeCard = CreateCard(new Thickness(0, 0, 0, 14));
        var routeStack = new StackPanel { Margin = new Thickness(18, 14, 18, 14) };

        var routeModeGrid = new Grid { Margin = new Thickness(0, 0, 0, 12) };
        routeModeGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        routeModeGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(220) });
        routeModeGrid.Children.Add(new TextBlock { Text = "Routing Mode", FontSize = 13, FontWeight = FontWeights.Medium, Foreground = ThemeManager.TextPrimary, VerticalAlignment = VerticalAlignment.Center });
        _cmbRoutingMode = new ComboBox { Height = 28 };
        _cmbRoutingMode.Items.Add("Global (All via VPN tunnel)");
        _cmbRoutingMode.Items.Add("Bypass Iran (Domestic sites direct)");
        _cmbRoutingMode.Items.Add("Bypass LAN only");
        _cmbRoutingMode.Items.Add("Block Ads & Trackers");
        // Stored values map to 1 bypass_iran, 2 bypass_lan and 3 block_ads; anything else,
        // "global" included, selects position 0.
        _cmbRoutingMode.SelectedIndex = _settings.RoutingMode == "bypass_iran" ? 1 : (_settings.RoutingMode == "bypass_lan" ? 2 : (_settings.RoutingMode == "block_ads" ? 3 : 0));
        _cmbRoutingMode.SelectionChanged += (s, e) =>
        {
            // While _isSyncingControls is true the handler returns before touching _settings, so
            // setting SelectedIndex from code to reflect an outside change doesn't write that
            // value back or save.
            if (_isSyncingControls) return;
            // Position 0 and any other index fall through to "global", so an unrecognised stored
            // mode becomes "global" the first time this list changes.
            if (_cmbRoutingMode.SelectedIndex == 1) _settings.RoutingMode = "bypass_iran";
            else if (_cmbRoutingMode.SelectedIndex == 2) _settings.RoutingMode = "bypass_lan";
            else if (_cmbRoutingMode.SelectedIndex == 3) _settings.RoutingMode = "block_ads";
            else _settings.RoutingMode = "global";
            SaveSettings();
        };
        Grid.SetColumn(_cmbRoutingMode, 1);
        routeModeGrid.Children.Add(_cmbRoutingMode);
        routeStack.Children.Add(routeModeGrid);

        var domainStrategyGrid = new Grid { Margin = new Thickness(0, 0, 0, 12) };
        domainStrategyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        domainStrategyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(220) });
        domainStrategyGrid.Children.Add(new TextBlock { Text = "Domain Strategy", FontSize = 13, FontWeight = FontWeights.Medium, Foreground = ThemeManager.TextPrimary, VerticalAlignment = VerticalAlignment.Center });
        _cmbDomainStrategy = new ComboBox { Height = 28 };
        _cmbDomainStrategy.Items.Add("AsIs (Fast Direct - Recommended)");
        _cmbDomainStrategy.Items.Add("IPIfNonMatch");
        _cmbDomainStrategy.Items.Add("IPOnDemand");
        // Only the exact, case-sensitive strings "IPIfNonMatch" and "IPOnDemand" select positions
        // 1 and 2; everything else shows the AsIs entry.
        _cmbDomainStrategy.SelectedIndex = _settings.DomainStrategy == "IPIfNonMatch" ? 1 : (_settings.DomainStrategy == "IPOnDemand" ? 2 : 0);
        _cmbDomainStrategy.SelectionChanged += (s, e) =>
        {
            if (_isSyncingControls) return;
            // A cleared selection leaves DomainStrategy unchanged and saves nothing.
            if (_cmbDomainStrategy.SelectedItem != null)
            {
                var v = _cmbDomainStrategy.SelectedItem.ToString();
                // Unlike the other lists, this one matches on item text, not index. The label at
                // position 0 contains neither name and so maps to "AsIs". Renaming a label so it
                // no longer contains these exact substrings would change which value is saved.
                if (v.Contains("IPIfNonMatch")) _settings.DomainStrategy = "IPIfNonMatch";
                else if (v.Contains("IPOnDemand")) _settings.DomainStrategy = "IPOnDemand";
                else _settings.DomainStrategy = "AsIs";
                SaveSettings();
            }
        };
        Grid.SetColumn(_cmbDomainStrategy, 1);
        domainStrategyGrid.Children.Add(_cmbDomainStrategy);
        routeStack.Children.Add(domainStrategyGrid);

        // This writes _settings.BypassLan, a separate field from the "bypass_lan" routing mode
        // chosen above; nothing on this page keeps the two in step.
        routeStack.Children.Add(CreateToggleRow("🏠", "Bypass Local LAN", _settings.BypassLan, val => { _settings.BypassLan = val; SaveSettings(); }));
        routeCard.Child = routeStack;
        stack.Children.Add(routeCard);

        // 🔯 Advanced Stealth & Censorship Evasion
        stack.Children.Add(new TextBlock { Text = "Extreme Censorship Bypass", FontSize = 12.5, FontWeight = FontWeights.Bold, Foreground = ThemeManager.TextSecondary, Margin = new Thickness(4, 6, 0, 8) });
        var sniCard = CreateCard(new Thickness(0, 0, 0, 14));
        var sniStack = new StackPanel { Margin = new Thickness(18, 14, 18, 14) };

        // Each of these four toggles writes its own boolean independently; nothing here prevents
        // several from being on at once.
        sniStack.Children.Add(CreateToggleRow("🧩", "TLS ClientHello Packet Fragmentation", _settings.EnableTlsFragment, val => { _settings.EnableTlsFragment = val; SaveSettings(); }));
        sniStack.Children.Add(CreateToggleRow("⚡", "Psiphon OSSH Obfuscation", _settings.EnablePsiphon, val => { _settings.EnablePsiphon = val; SaveSettings(); }));
        sniStack.Children.Add(CreateToggleRow("🎭", "Domain Fronting (Meek)", _settings.EnableMeek, val => { _settings.EnableMeek = val; SaveSettings(); }));
        sniStack.Children.Add(CreateToggleRow("❄️", "Tor Snowflake WebRTC Tunnel", _settings.EnableSnowflake, val => { _settings.EnableSnowflake = val; SaveSettings(); }));

        sniCard.Child = sniStack;
        stack.Children.Add(sniCard);

        // 🔗 Multiplexing (Mux) & Sniffing
        stack.Children.Add(new TextBlock { Text = "Multiplexing & Sniffing", FontSize = 12.5, FontWeight = FontWeights.Bold, Foreground = ThemeManager.TextSecondary, Margin = new Thickness(4, 6, 0, 8) });
        var muxCard = CreateCard(new Thickness(0, 0, 0, 14));
        var muxStack = new StackPanel { Margin = new Thickness(18, 14, 18, 14) };

        // Plain store-and-save toggles; nothing here ties Destination Override to Sniffing being
        // on.
        muxStack.Children.Add(CreateToggleRow("🔗", "Enable Connection Mux (Multiplexing)", _settings.EnableMux, val => { _settings.EnableMux = val; SaveSettings(); }));
        muxStack.Children.Add(CreateToggleRow("👃", "Enable Sniffing", _settings.EnableSniffing, val => { _settings.EnableSniffing = val; SaveSettings(); }));
        muxStack.Children.Add(CreateToggleRow("🎯", "Destination Override (Fix DNS Poisoning)", _settings.DestOverride, val => { _settings.DestOverride = val; SaveSettings(); }));

        muxCard.Child = muxStack;
        stack.Children.Add(muxCard);

        // 🖥️ Windows System Integration
        stack.Children.Add(new TextBlock { Text = "Windows System Integration", FontSize = 12.5, FontWeight = FontWeights.Bold, Foreground = ThemeManager.TextSecondary, Margin = new Thickness(4, 6, 0, 8) });
        var winCard = CreateCard(new Thickness(0, 0, 0, 14));
        var winStack = new StackPanel { Margin = new Thickness(18, 14, 18, 14) };

        // Unlike the other toggles, this one also changes the live Windows proxy, after the flag
        // is saved.
        winStack.Children.Add(CreateToggleRow("🪟", "Windows System Proxy Mode", _settings.SystemProxy, val =>
        {
            _settings.SystemProxy = val;
            SaveSettings();
            if (_isConnected) SetWindowsSystemProxy(val, val ? $"127.0.0.1:{_settings.HttpPort}" : "");
            else SetWindowsSystemProxy(false, "");
            // The null check covers the case where the sidebar label does not exist. Its text
            // follows the saved flag, so it reads ON after enabling while disconnected, even
            // though the call above passed false.
            if (_lblSidebarProxy != null) _lblSidebarProxy.Text = val ? "System Proxy: ON" : "System Proxy: OFF";
        }));
        winStack.Children.Add(CreateToggleRow("🚀", "Auto Connect on Start", _settings.AutoConnect, val => { _settings.AutoConnect = val; SaveSettings(); }));
        winStack.Children.Add(CreateToggleRow("🔄", "Reconnect on Network Change", _settings.ReconnectOnNetwork, val => { _settings.ReconnectOnNetwork = val; SaveSettings(); }));

        winCard.Child = winStack;
        stack.Children.Add(winCard);

        // 📋 Core Diagnostics & Logging
        stack.Children.Add(new TextBlock { Text = "Core Diagnostics & Logging", FontSize = 12.5, FontWeight = FontWeights.Bold, Foreground = ThemeManager.TextSecondary, Margin = new Thickness(4, 6, 0, 8) });
        var logCard = CreateCard(new Thickness(0, 0, 0, 14));
        logCard.Padding = new Thickness(18, 14, 18, 14);

        var logGrid = new Grid();
        logGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // A fixed 180-unit column holds the log level list.
        logGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(180) });
        logGrid.Children.Add(new TextBlock { Text = "Core Log Level", FontSize = 13, FontWeight = FontWeights.Medium, Foreground = ThemeManager.TextPrimary, VerticalAlignment = VerticalAlignment.Center });
        _cmbLogLevel = new ComboBox { Height = 28 };
        _cmbLogLevel.Items.Add("debug"); _cmbLogLevel.Items.Add("info"); _cmbLogLevel.Items.Add("warning"); _cmbLogLevel.Items.Add("error"); _cmbLogLevel.Items.Add("none");
        // Selection is by equality with the item strings, so only the exact lowercase names match.
        // A stored "Info", null or unknown value leaves SelectedIndex at -1.
        _cmbLogLevel.SelectedItem = _settings.LogLevel;
        // Falls back to position 2, "warning". Because the handler is subscribed afterwards, the
        // fallback is shown but not saved, and LogLevel keeps its old value until the user picks
        // one.
        if (_cmbLogLevel.SelectedIndex < 0) _cmbLogLevel.SelectedIndex = 2;
        _cmbLogLevel.SelectionChanged += (s, e) =>
        {
            // The items are plain strings, so ToString gives the level name itself, and that is
            // what gets stored.
            if (_cmbLogLevel.SelectedItem != null) { _settings.LogLevel = _cmbLogLevel.SelectedItem.ToString(); SaveSettings(); }
        };
        Grid.SetColumn(_cmbLogLevel, 1);
        logGrid.Children.Add(_cmbLogLevel);
        logCard.Child = logGrid;
        stack.Children.Add(logCard);

        // 🆔 Device Identity & Security
        stack.Children.Add(new TextBlock { Text = "Device Security & Identity", FontSize = 12.5, FontWeight = FontWeights.Bold, Foreground = ThemeManager.TextSecondary, Margin = new Thickness(4, 6, 0, 8) });
        var secCard = CreateCard(new Thickness(0, 0, 0, 14));
        secCard.Padding = new Thickness(18, 14, 18, 14);

        var secGrid = new Grid();
        secGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        secGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        secGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var secIcon = new TextBlock { Text = "🆔", FontSize = 16, Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(secIcon, 0);
        secGrid.Children.Add(secIcon);

        var secInfo = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        secInfo.Children.Add(new TextBlock { Text = "Unique Device ID (Hardware Bound)", FontSize = 13, FontWeight = FontWeights.Medium, Foreground = ThemeManager.TextPrimary });
        // The ID is read once while the page is built. The copy handler captures this same local,
        // so the copied text always equals the ID shown on the page.
        var myDevId = DeviceSecurity.GetDeviceId();
        secInfo.Children.Add(new TextBlock { Text = myDevId, FontSize = 12, FontWeight = FontWeights.Bold, Foreground = ThemeManager.Primary, Margin = new Thickness(0, 3, 0, 0) });
        Grid.SetColumn(secInfo, 1);
        secGrid.Children.Add(secInfo);

        // CreateActionButton takes the caption, brush, width and height; the 28-unit height
        // matches the combo boxes elsewhere on the page.
        var copyBtn = CreateActionButton("📋 Copy ID", ThemeManager.PrimaryPurple, 90, 28);
        copyBtn.Click += (s, e) =>
        {
            // The Clipboard throws while another process holds it open; that is shown, not let
            // out of the click handler.
            try { Clipboard.SetText(myDevId); }
            catch (Exception ex) { MessageBox.Show("Could not copy: " + ex.Message, "Nitro Device ID"); return; }
            // This line runs only when SetText did not throw, since the catch returns.
            MessageBox.Show("Device ID copied to clipboard!\n\n" + myDevId, "Nitro Device ID");
        };
        Grid.SetColumn(copyBtn, 2);
        secGrid.Children.Add(copyBtn);

        secCard.Child = secGrid;
        stack.Children.Add(secCard);

        // The whole column of sections becomes the scroll content, and only the root Grid is
        // returned; where it is shown is up to the caller.
        scroll.Content = stack;
        root.Children.Add(scroll);
        return root;
    }
}
