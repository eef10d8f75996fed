/*
 * Builds and starts the main window of a desktop VPN client: it resolves the data-file and
 * core-engine paths, seeds the DNS list, builds the whole interface in code and then loads the
 * saved data. BuildUi lays out a borderless rounded window with a custom title bar, a five-entry
 * sidebar and five tab grids stacked in one host. The index-aligned sidebar and tab arrays tie
 * each entry to its tab. CreateAppIcon supplies the image used both as the window icon and as the
 * title-bar logo. The constructor's call order matters, because later steps read controls and
 * state that earlier steps create.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;

namespace GarraLio
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Starting values for the local SOCKS and HTTP inbound ports, held here until other code
        /// changes them.
        /// </summary>
        private int _activeSocksPort = 10808;
        private int _activeHttpPort = 10809;

        private List<VpnConfig> _configs = new List<VpnConfig>();
        private List<SubscriptionItem> _subscriptions = new List<SubscriptionItem>();
        private List<DnsServerItem> _dnsList = new List<DnsServerItem>();
        private NitroSettings _settings = new NitroSettings();

        /// <summary>
        /// Each of these arrays has one slot per sidebar entry. BuildUi fills slot i of every array
        /// for the same tab: 0 Dashboard, 1 Configurations, 2 Subscriptions, 3 DNS Scanner, 4
        /// Settings.
        /// </summary>
        private Border[] _sidebarBtnBorders = new Border[5];
        private Button[] _navButtons = new Button[5];
        private TextBlock[] _navIcons = new TextBlock[5];
        private TextBlock[] _navLabels = new TextBlock[5];
        private Grid[] _tabGrids = new Grid[5];

        /// <summary>
        /// Starting values for the selected category and the DNS target.
        /// </summary>
        private string _selectedCategory = "All";
        private string _selectedDnsTarget = "google.com";

        /// <summary>
        /// No logo ships with the program, so CreateAppIcon always draws its own icon.
        /// </summary>
        private const string MasterLogoBase64 = "";

        // Data files and the core engines, all under the program's own folder.
        private string _appDir;
        private string _configsPath;
        private string _subsPath;
        private string _settingsPath;
        private string _coreDir;
        private string _xrayExePath;
        private string _singboxExePath;
        private string _openvpnExePath;

        private System.Windows.Threading.DispatcherTimer _uptimeTimer;
        private System.Windows.Threading.DispatcherTimer _dnsAutoSwitchTimer;

        // Window chrome and title bar.
        private Border _outerBorder;
        private Border _sidebarBorder;
        private Grid _contentHost;
        private TextBlock _txtAppBarTitle;
        private StackPanel _appBarActionsSp;
        private TextBlock _lblSpeedDownHeader;
        private TextBlock _lblSpeedUpHeader;
        private Border _badgeProtected;
        private TextBlock _txtHeaderStatus;
        private System.Windows.Shapes.Ellipse _dotSidebar;
        private TextBlock _lblSidebarStatus;
        private TextBlock _lblSidebarServer;
        private TextBlock _lblSidebarProxy;

        // Dashboard.
        private System.Windows.Shapes.Ellipse _ringPower;
        private TextBlock _lblPowerShield;
        private TextBlock _lblHomeStatus;
        private TextBlock _lblHomeSub;
        private TextBlock _lblPowerText;
        private TextBlock _lblActiveServerProto;
        private TextBlock _lblActiveServerName;
        private TextBlock _lblActiveServerDetails;
        private Border _cardActiveNote;
        private TextBlock _txtActiveNoteBadges;
        private TextBlock _txtActiveNoteText;
        private Border _chipStandard;
        private Border _chipTurbo;
        private Border _chipGaming;
        private Border _chipAntiCensor;
        private TextBlock _txtStandardChip;
        private TextBlock _txtTurboChip;
        private TextBlock _txtGamingChip;
        private TextBlock _txtAntiCensorChip;
        private TextBlock _lblSpeedModeText;
        private TextBlock _lblHomeUptime;
        private TextBlock _lblCoreInboundPorts;
        private TextBlock _lblSpeedDown;
        private TextBlock _lblSpeedUp;
        private TextBlock _lblTrafficTotal;

        // Settings page.
        private ComboBox _cmbTheme;
        private ComboBox _cmbSpeedMode;
        private ComboBox _cmbRoutingMode;
        private ComboBox _cmbDomainStrategy;
        private ComboBox _cmbLogLevel;
        private TextBox _txtMtu;
        private TextBox _txtSocksPort;
        private TextBox _txtHttpPort;
        private TextBox _txtPrimaryDns;
        private TextBox _txtSecondaryDns;

        // Lists and the select bar.
        private StackPanel _spSubsList;
        private StackPanel _spConfigList;
        private StackPanel _spDnsList;
        private TextBox _txtSearch;
        private WrapPanel _wpFilterChips;
        private Border _barMultiSelect;
        private TextBlock _lblSelectedCount;
        private Button _btnDeleteSelected;
        private Button _btnShareSelected;

        // Connection and view state.
        private VpnConfig _activeConfig;
        private System.Diagnostics.Process _coreProcess;
        private bool _isConnected;
        private bool _isConnecting;
        private bool _isSelectMode;
        private bool _isSyncingControls;
        private int _currentTab;
        private DateTime _connectTime;
        private long _lastBytesIn;
        private long _lastBytesOut;
        private long _sessionBytesIn;
        private long _sessionBytesOut;

        public MainWindow()
        {
            // Crisp text rendering settings
            UseLayoutRounding = true;
            SnapsToDevicePixels = true;
            TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
            TextOptions.SetTextRenderingMode(this, TextRenderingMode.ClearType);
            RenderOptions.SetClearTypeHint(this, ClearTypeHint.Enabled);
            // WPF treats this comma-separated list as a fallback chain and tries each family in
            // turn for each character. The emoji family is what lets the emoji nav icons render.
            FontFamily = new FontFamily("Segoe UI Variable Display, Segoe UI, Segoe UI Emoji, Tahoma, Arial, -apple-system, Roboto, sans-serif");

            // Every path below is under the program's base directory. Path.Combine gives the same
            // result whether or not that directory string ends in a separator.
            _appDir = AppDomain.CurrentDomain.BaseDirectory;
            _configsPath = Path.Combine(_appDir, "nitro_configs.json");
            _subsPath = Path.Combine(_appDir, "nitro_subs.json");
            _settingsPath = Path.Combine(_appDir, "nitro_settings.json");
            _coreDir = Path.Combine(_appDir, "core");
            _xrayExePath = Path.Combine(_coreDir, "xray.exe");
            _singboxExePath = Path.Combine(_coreDir, "sing-box.exe");
            _openvpnExePath = Path.Combine(_coreDir, "openvpn.exe");
            // If the core folder has no OpenVPN executable, a standard system install location is
            // tried. If neither exists, the core-folder path is kept even though no file is there.
            if (!File.Exists(_openvpnExePath))
            {
                string systemPath = @"C:\Program Files\OpenVPN\bin\openvpn.exe";
                if (File.Exists(systemPath)) _openvpnExePath = systemPath;
            }

            // The DNS list is seeded first. BuildUi then creates every control held in the fields,
            // which stay null until it runs, and LoadData runs only after both are in place.
            InitDefaultDnsList();
            BuildUi();
            LoadData();

            // A new DispatcherTimer starts stopped, so creating these timers does not fire them.
            // Ticks run on the UI thread, one every second for uptime and one every 180 seconds
            // for DNS auto-switch.
            _uptimeTimer = new System.Windows.Threading.DispatcherTimer();
            _uptimeTimer.Interval = TimeSpan.FromSeconds(1);
            _uptimeTimer.Tick += OnUptimeTick;

            _dnsAutoSwitchTimer = new System.Windows.Threading.DispatcherTimer();
            _dnsAutoSwitchTimer.Interval = TimeSpan.FromSeconds(180);
            _dnsAutoSwitchTimer.Tick += OnDnsAutoSwitchTick;

            // The title bar's close button calls Close, which raises Closing, so OnWindowClosing
            // runs for that button as well as for any other way the window is closed.
            Closing += OnWindowClosing;

            // Without AllowDrop set to true, WPF never raises Drop on this window.
            AllowDrop = true;
            Drop += OnWindowDrop;

            // Auto-connect waits until the window has loaded, so that the status controls are
            // shown and any error appears over the window.
            Loaded += (s, e) => { if (_settings.AutoConnect && _activeConfig != null) Connect(); };
            // NetworkChange raises this static event on a background thread, so its handler must
            // marshal back through the dispatcher before it touches any control.
            System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
        }

        /// <summary>
        /// Adds five built-in resolvers to _dnsList, each with a display name, an address and a
        /// description. The list grows with every call, so a second call would add five duplicates.
        /// </summary>
        private void InitDefaultDnsList()
        {
            _dnsList.Add(new DnsServerItem("Storm Ultra DNS", "185.51.200.2", "Optimized Anti-Filtering DNS (Primary)"));
            _dnsList.Add(new DnsServerItem("Cotton Anti-Censorship DNS", "178.22.122.100", "Bypass DPI & ISP Blockades"));
            _dnsList.Add(new DnsServerItem("White DNS Iran", "10.202.10.202", "National Direct Route Resolver"));
            _dnsList.Add(new DnsServerItem("Cloudflare Secure (1.1.1.1)", "1.1.1.1", "Global Anycast High-Speed DNS"));
            _dnsList.Add(new DnsServerItem("Google Public DNS (8.8.8.8)", "8.8.8.8", "Standard Global Resolver"));
        }

        /// <summary>
        /// Sets the window's size and style, then builds the title bar, the sidebar and the tab
        /// host, and finally sets Content. MinWidth 880 minus the fixed 220-pixel sidebar leaves at
        /// least 660 pixels for tab content.
        /// </summary>
        private void BuildUi()
        {
            Title = "GarraLio";
            Width = 980;
            Height = 640;
            MinWidth = 880;
            MinHeight = 560;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;

            // WPF requires WindowStyle.None when AllowsTransparency is true, and both must be set
            // before the window is shown. The transparent Background lets the rounded outer border
            // define the visible shape.
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            ResizeMode = ResizeMode.CanResizeWithGrip;
            Foreground = ThemeManager.TextPrimary;

            // ClipToBounds only clips to a square rectangle. The rounded clip applied below is
            // what stops children such as the title-bar gradient from painting over the 16-pixel
            // corners.
            Border outerBorder = new Border
            {
                CornerRadius = new CornerRadius(16),
                Background = ThemeManager.WindowBg,
                BorderBrush = ThemeManager.CardBorder,
                BorderThickness = new Thickness(1.2),
                ClipToBounds = true
            };
            _outerBorder = outerBorder;

            // Icon has to be set here, before titleLogo is created, because titleLogo uses Icon as
            // its Source. If CreateAppIcon returns null, both the window icon and the logo are
            // left empty.
            Icon = CreateAppIcon();

            // ActualWidth and ActualHeight are 0 until layout has run, so the size check skips
            // building a zero-size clip. Rebuilding the clip on Loaded and on every SizeChanged
            // keeps the 16-radius corners matched to the current size, for example a 980×640 rect
            // after the first layout.
            Action updateOuterClip = () => {
                if (outerBorder.ActualWidth > 0 && outerBorder.ActualHeight > 0)
                    outerBorder.Clip = new RectangleGeometry(new Rect(0, 0, outerBorder.ActualWidth, outerBorder.ActualHeight), 16, 16);
            };
            outerBorder.Loaded += (s, e) => updateOuterClip();
            outerBorder.SizeChanged += (s, e) => updateOuterClip();

            // Row 0 is sized to the title bar. Row 1 takes the remaining height for the sidebar
            // and the content.
            Grid rootGrid = new Grid();
            rootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            rootGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            // --- TITLE BAR ---
            Border titleBar = new Border
            {
                Background = new LinearGradientBrush(Color.FromRgb(109, 40, 217), ThemeManager.PrimaryPurple, new Point(0, 0), new Point(1, 0)),
                Padding = new Thickness(16, 10, 14, 10),
                CornerRadius = new CornerRadius(16, 16, 0, 0)
            };
            // DragMove throws InvalidOperationException unless the left button is down, which is
            // why the button state is checked before calling it.
            titleBar.MouseLeftButtonDown += (s, e) => { if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed) DragMove(); };

            // Three columns: the logo panel on the left, a star column that stretches and stays
            // empty, and the action panel on the right.
            Grid titleGrid = new Grid();
            titleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            titleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            titleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            StackPanel logoPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            Image titleLogo = new Image
            {
                Source = Icon,
                Width = 28,
                Height = 28,
                Margin = new Thickness(0, 0, 10, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            logoPanel.Children.Add(titleLogo);

            TextBlock titleText = new TextBlock
            {
                Text = "GarraLio",
                FontSize = 16,
                FontWeight = FontWeights.Bold,
                Foreground = System.Windows.Media.Brushes.White,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0)
            };
            logoPanel.Children.Add(titleText);

            Border versionBadge = new Border
            {
                CornerRadius = new CornerRadius(6),
                Background = new SolidColorBrush(Color.FromArgb(60, 255, 255, 255)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(120, 255, 255, 255)),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(7, 2, 7, 2),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 14, 0)
            };
            versionBadge.Child = new TextBlock { Text = "v3.0.4 Desktop", FontSize = 9.5, FontWeight = FontWeights.Bold, Foreground = System.Windows.Media.Brushes.White };
            logoPanel.Children.Add(versionBadge);

            System.Windows.Shapes.Rectangle sep = new System.Windows.Shapes.Rectangle { Width = 1, Height = 18, Fill = new SolidColorBrush(Color.FromArgb(80, 255, 255, 255)), Margin = new Thickness(0, 0, 14, 0), VerticalAlignment = VerticalAlignment.Center };
            logoPanel.Children.Add(sep);

            _txtAppBarTitle = new TextBlock { Text = "Dashboard", FontSize = 14.5, FontWeight = System.Windows.FontWeights.SemiBold, Foreground = new SolidColorBrush(Color.FromRgb(243, 232, 255)), VerticalAlignment = System.Windows.VerticalAlignment.Center };
            logoPanel.Children.Add(_txtAppBarTitle);

            Grid.SetColumn(logoPanel, 0);
            titleGrid.Children.Add(logoPanel);

            _appBarActionsSp = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            _lblSpeedDownHeader = new TextBlock { Text = "↓ 0.0 KB/s", FontSize = 10.5, FontWeight = FontWeights.SemiBold, Foreground = System.Windows.Media.Brushes.White, Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
            _appBarActionsSp.Children.Add(_lblSpeedDownHeader);
            _lblSpeedUpHeader = new TextBlock { Text = "↑ 0.0 KB/s", FontSize = 10.5, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(Color.FromRgb(224, 231, 255)), Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
            _appBarActionsSp.Children.Add(_lblSpeedUpHeader);

            // The badge starts collapsed and is hidden until the connection state changes it.
            _badgeProtected = new Border
            {
                CornerRadius = new CornerRadius(12),
                Background = new SolidColorBrush(Color.FromArgb(80, 255, 255, 255)),
                BorderBrush = System.Windows.Media.Brushes.White,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(8, 2.5, 8, 2.5),
                Margin = new Thickness(0, 0, 12, 0),
                Visibility = Visibility.Collapsed,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            _txtHeaderStatus = new TextBlock { Text = "ENCRYPTED TUNNEL", FontSize = 9, FontWeight = FontWeights.Bold, Foreground = System.Windows.Media.Brushes.White };
            _badgeProtected.Child = _txtHeaderStatus;
            _appBarActionsSp.Children.Add(_badgeProtected);

            StackPanel winControls = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            Button btnMin = new Button
            {
                Content = "─",
                Width = 32,
                Height = 28,
                Background = System.Windows.Media.Brushes.Transparent,
                Foreground = System.Windows.Media.Brushes.White,
                BorderThickness = new Thickness(0),
                FontSize = 12,
                FontWeight = FontWeights.Bold,
                Cursor = System.Windows.Input.Cursors.Hand
            };
            // Minimize only changes WindowState. It leaves the core process and timers as they
            // are.
            btnMin.Click += (s, e) => { WindowState = WindowState.Minimized; };
            winControls.Children.Add(btnMin);

            Button btnClose = new Button
            {
                Content = "✕",
                Width = 32,
                Height = 28,
                Background = System.Windows.Media.Brushes.Transparent,
                Foreground = System.Windows.Media.Brushes.White,
                BorderThickness = new Thickness(0),
                FontSize = 12,
                FontWeight = FontWeights.Bold,
                Cursor = System.Windows.Input.Cursors.Hand
            };
            btnClose.MouseEnter += (s, e) => { btnClose.Foreground = new SolidColorBrush(Color.FromRgb(254, 202, 202)); };
            btnClose.MouseLeave += (s, e) => { btnClose.Foreground = System.Windows.Media.Brushes.White; };
            btnClose.Click += (s, e) => { Close(); };
            winControls.Children.Add(btnClose);

            _appBarActionsSp.Children.Add(winControls);

            Grid.SetColumn(_appBarActionsSp, 2);
            titleGrid.Children.Add(_appBarActionsSp);

            titleBar.Child = titleGrid;
            Grid.SetRow(titleBar, 0);
            rootGrid.Children.Add(titleBar);

            // --- MAIN LAYOUT ROW ---
            Grid mainGrid = new Grid();
            mainGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(220) });
            mainGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            Border sidebarBorder = new Border
            {
                Background = ThemeManager.CardBg,
                BorderBrush = ThemeManager.CardBorder,
                BorderThickness = new Thickness(0, 0, 1.2, 0),
                CornerRadius = new CornerRadius(0, 0, 0, 16)
            };
            _sidebarBorder = sidebarBorder;

            // The navigation stack takes the star row. The Auto row keeps the status card pinned
            // at the bottom of the sidebar.
            Grid sideRoot = new Grid();
            sideRoot.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            sideRoot.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            StackPanel navSp = new StackPanel { Margin = new Thickness(10, 14, 10, 12) };
            string[] navIcons = { "🛡️", "📋", "📡", "🎯", "⚙️" };
            string[] navTitles = { "Dashboard", "Configurations", "Subscriptions", "DNS Scanner", "Settings" };

            // Builds one bordered row per nav entry. Only entry 0 starts highlighted, with a
            // tinted background (alpha 70 on dark theme, 35 on light), a Primary border and a bold
            // Primary label, to match tab grid 0, which is the only grid created visible.
            for (int i = 0; i < 5; i++)
            {
                // A C# for loop shares one i across all iterations. Without the idx copy, every
                // click handler would see i after the loop ends and call SwitchTab(5), which is
                // outside the five arrays.
                int idx = i;
                Border sidebarBtnBorder = new Border
                {
                    CornerRadius = new CornerRadius(10),
                    Background = i == 0 ? (ThemeManager.IsDark ? new SolidColorBrush(Color.FromArgb(70, 124, 77, 255)) : new SolidColorBrush(Color.FromArgb(35, 124, 77, 255))) : System.Windows.Media.Brushes.Transparent,
                    BorderBrush = i == 0 ? ThemeManager.Primary : System.Windows.Media.Brushes.Transparent,
                    BorderThickness = new Thickness(1),
                    Margin = new Thickness(0, 0, 0, 6),
                    Cursor = System.Windows.Input.Cursors.Hand
                };
                _sidebarBtnBorders[i] = sidebarBtnBorder;

                Grid rowG = new Grid { Height = 42, Margin = new Thickness(12, 0, 12, 0) };
                rowG.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                rowG.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                TextBlock iconLbl = new TextBlock { Text = navIcons[i], FontSize = 15, Foreground = i == 0 ? ThemeManager.Primary : ThemeManager.TextSecondary, VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
                _navIcons[i] = iconLbl;
                Grid.SetColumn(iconLbl, 0);
                rowG.Children.Add(iconLbl);

                TextBlock textLbl = new TextBlock { Text = navTitles[i], FontSize = 12.5, FontWeight = i == 0 ? FontWeights.Bold : FontWeights.Normal, Foreground = i == 0 ? ThemeManager.Primary : ThemeManager.TextSecondary, VerticalAlignment = System.Windows.VerticalAlignment.Center };
                _navLabels[i] = textLbl;
                Grid.SetColumn(textLbl, 1);
                rowG.Children.Add(textLbl);

                sidebarBtnBorder.Child = rowG;
                // MouseDown fires for any mouse button, so a right or middle click also switches
                // tabs.
                sidebarBtnBorder.MouseDown += (s, e) => SwitchTab(idx);
                navSp.Children.Add(sidebarBtnBorder);
            }
            Grid.SetRow(navSp, 0);
            sideRoot.Children.Add(navSp);

            Border sideStatusBorder = new Border { Background = ThemeManager.WindowBg, BorderBrush = ThemeManager.CardBorder, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12), Margin = new Thickness(12, 10, 12, 14), Padding = new Thickness(12, 10, 12, 10) };
            StackPanel ssSp = new StackPanel();

            StackPanel hStatusR = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 4) };
            _dotSidebar = new System.Windows.Shapes.Ellipse { Width = 8, Height = 8, Fill = new SolidColorBrush(Color.FromRgb(148, 163, 184)), Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center };
            hStatusR.Children.Add(_dotSidebar);
            _lblSidebarStatus = new TextBlock { Text = "Disconnected", FontSize = 11, FontWeight = FontWeights.Bold, Foreground = ThemeManager.TextSecondary, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            hStatusR.Children.Add(_lblSidebarStatus);
            ssSp.Children.Add(hStatusR);

            _lblSidebarServer = new TextBlock { Text = "No active server", FontSize = 10, Foreground = ThemeManager.TextSecondary, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 0, 0, 4) };
            ssSp.Children.Add(_lblSidebarServer);

            _lblSidebarProxy = new TextBlock { Text = "System Proxy: OFF", FontSize = 9.5, FontWeight = FontWeights.SemiBold, Foreground = ThemeManager.Primary };
            ssSp.Children.Add(_lblSidebarProxy);

            sideStatusBorder.Child = ssSp;
            Grid.SetRow(sideStatusBorder, 1);
            sideRoot.Children.Add(sideStatusBorder);

            sidebarBorder.Child = sideRoot;
            Grid.SetColumn(sidebarBorder, 0);
            mainGrid.Children.Add(sidebarBorder);

            // All five tab grids share one Grid cell and lie on top of each other. Only one is
            // Visible at a time, and switching tabs changes visibility, so each tab keeps its
            // controls and state. Each Build*Grid call also fills the control fields for its tab.
            _contentHost = new Grid();
            _tabGrids[0] = BuildHomeGrid();
            _tabGrids[1] = BuildConfigsGrid();
            _tabGrids[2] = BuildSubsGrid();
            _tabGrids[3] = BuildDnsGrid();
            _tabGrids[4] = BuildSettingsGrid();

            for (int i = 0; i < 5; i++)
            {
                _tabGrids[i].Visibility = i == 0 ? Visibility.Visible : Visibility.Collapsed;
                _contentHost.Children.Add(_tabGrids[i]);
            }

            Grid.SetColumn(_contentHost, 1);
            mainGrid.Children.Add(_contentHost);

            Grid.SetRow(mainGrid, 1);
            rootGrid.Children.Add(mainGrid);

            outerBorder.Child = rootGrid;
            Content = outerBorder;
        }

        /// <summary>
        /// Returns the embedded logo if it decodes and loads as an image. Otherwise it returns a
        /// 64×64 drawn badge, or null if drawing also fails.
        /// </summary>
        private static ImageSource CreateAppIcon()
        {
            // Any failure in decoding or loading is swallowed by the empty catch, and control
            // falls through to the drawn icon.
            try
            {
                byte[] bytes = Convert.FromBase64String(MasterLogoBase64);
                using (MemoryStream ms = new MemoryStream(bytes))
                {
                    BitmapImage bi = new BitmapImage();
                    bi.BeginInit();
                    bi.StreamSource = ms;
                    // OnLoad makes EndInit read the whole stream at once, which is what allows the
                    // using block to dispose the MemoryStream right after the return.
                    bi.CacheOption = BitmapCacheOption.OnLoad;
                    bi.EndInit();
                    // A frozen image is immutable and can be shared across threads and elements.
                    bi.Freeze();
                    return bi;
                }
            }
            catch { }

            try
            {
                int size = 64;
                // At 96 DPI one drawing unit is one pixel, so the coordinates below are pixel
                // positions on the 64×64 surface.
                RenderTargetBitmap rtb = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
                DrawingVisual dv = new DrawingVisual();
                using (DrawingContext dc = dv.RenderOpen())
                {
                    // The filled background is inset 2 pixels (64 − 4 = 60, spanning 2 to 62) with
                    // radius 14. The outline ring is inset 5 (width 54) with radius 10, which
                    // leaves a margin inside the fill.
                    Rect r = new Rect(2, 2, size - 4, size - 4);
                    dc.DrawRoundedRectangle(ThemeManager.Primary, null, r, 14, 14);
                    dc.DrawRoundedRectangle(null, new Pen(new SolidColorBrush(Color.FromRgb(167, 139, 250)), 2), new Rect(5, 5, size - 10, size - 10), 10, 10);

                    // A six-point closed polygon in the shape of a lightning bolt, running from
                    // (35,12) down to (26,52) and back, filled yellow with a darker 1-pixel
                    // outline.
                    PathGeometry pg = new PathGeometry();
                    PathFigure pf = new PathFigure { StartPoint = new Point(35, 12) };
                    pf.Segments.Add(new LineSegment(new Point(20, 34), true));
                    pf.Segments.Add(new LineSegment(new Point(31, 34), true));
                    pf.Segments.Add(new LineSegment(new Point(26, 52), true));
                    pf.Segments.Add(new LineSegment(new Point(44, 28), true));
                    pf.Segments.Add(new LineSegment(new Point(33, 28), true));
                    pf.IsClosed = true;
                    pg.Figures.Add(pf);
                    dc.DrawGeometry(new SolidColorBrush(Color.FromRgb(250, 204, 21)), new Pen(new SolidColorBrush(Color.FromRgb(202, 138, 4)), 1), pg);
                }
                // Render paints the visual onto the bitmap once. Freezing the result fixes it as
                // an image source, and if rendering throws, the catch returns null.
                rtb.Render(dv);
                rtb.Freeze();
                return rtb;
            }
            catch { return null; }
        }
    }
}
