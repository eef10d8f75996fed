/*
 * Builds the home dashboard tab and handles switching among the window's five tabs and choosing a
 * speed mode. BuildHomeGrid creates the home controls and keeps the ones that change later in
 * fields of the partial MainWindow, so other code can update them after the tree is built. Those
 * are the power ring, the status labels, the active-server card, the note card, the mode chips and
 * the metric labels. SwitchTab restyles the sidebar, shows one tab grid, and refreshes the
 * list-based tabs each time they open. Clicking a mode chip calls SetSpeedMode, which stores the
 * choice in _settings and saves it, then calls UpdateModeChipsVisual to repaint all four chips and
 * keep the speed-mode combo box in step.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Documents;
using System.Windows.Threading;
using Microsoft.Win32;

namespace GarraLio
{
    public partial class MainWindow : Window
    {
        // -------------------------------------------------------------
        // SWITCH TAB LOGIC
        // -------------------------------------------------------------
        private void SwitchTab(int idx)
        {
            _currentTab = idx;
            // The loop restyles all five slots on every call, so the chosen tab looks active and
            // every other tab returns to its idle look. The arrays must therefore hold at least
            // five entries, and callers pass an index from 0 to 4.
            for (int i = 0; i < 5; i++)
            {
                bool active = (i == idx);
                // Each slot is null-checked separately, so a missing sidebar border, label, icon
                // or grid is skipped instead of throwing.
                if (_sidebarBtnBorders[i] != null)
                {
                    // The active highlight uses the same colour with a different alpha: 70 of 255
                    // in the dark theme and 35 in the light theme. The dark theme's highlight is
                    // therefore about twice as opaque.
                    _sidebarBtnBorders[i].Background = active ? 
                        (ThemeManager.IsDark ? new SolidColorBrush(Color.FromArgb(70, 124, 77, 255)) : new SolidColorBrush(Color.FromArgb(35, 124, 77, 255))) : 
                        Brushes.Transparent;
                    // Only the border brush changes, not its thickness. Idle buttons keep a
                    // transparent border of the same width, so selecting a tab never shifts the
                    // layout.
                    _sidebarBtnBorders[i].BorderBrush = active ? 
                        ThemeManager.Primary : Brushes.Transparent;
                }

                if (_navLabels[i] != null)
                {
                    _navLabels[i].Foreground = active ? ThemeManager.Primary : ThemeManager.TextSecondary;
                    _navLabels[i].FontWeight = active ? FontWeights.Bold : FontWeights.Normal;
                }
                if (_navIcons[i] != null)
                {
                    _navIcons[i].Foreground = active ? ThemeManager.Primary : ThemeManager.TextSecondary;
                }
                
                if (_tabGrids[i] != null)
                {
                    // Collapsed rather than Hidden, so inactive tab grids take no layout space
                    // inside the shared container.
                    _tabGrids[i].Visibility = active ? Visibility.Visible : Visibility.Collapsed;
                }
            }

            // Tabs 1 to 3 rebuild their lists on every visit. The count in the title is read from
            // _configs or _subscriptions before the refresh call. For example, with 3 configs,
            // switching to tab 1 shows "Configurations (3)".
            if (idx == 0) _txtAppBarTitle.Text = "Dashboard";
            else if (idx == 1) { _txtAppBarTitle.Text = $"Configurations ({_configs.Count})"; RefreshConfigsList(); }
            else if (idx == 2) { _txtAppBarTitle.Text = $"Subscriptions ({_subscriptions.Count})"; RefreshSubsList(); }
            else if (idx == 3) { _txtAppBarTitle.Text = "DNS Scanner & Resolver"; RefreshDnsList(); }
            else if (idx == 4) _txtAppBarTitle.Text = "Settings";
        }

        // -------------------------------------------------------------
        // HOME TAB (WITH ACTIVE SERVER NOTE)
        // -------------------------------------------------------------
        private Grid BuildHomeGrid()
        {
            // The root grid holds a ScrollViewer, so the two columns scroll vertically when the
            // window is shorter than the stacked cards.
            Grid rootGrid = new Grid();
            ScrollViewer scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            Grid contentCol = new Grid { Margin = new Thickness(20, 18, 20, 20) };
            // The left column is fixed at 310 px and the star column takes the remaining width.
            // The left stack's 14 px right margin plus the right stack's 6 px left margin give a
            // 20 px gutter.
            contentCol.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(310) }); // Power Card column
            contentCol.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); // Statistics column

            // =========================================================
            // LEFT COLUMN: TUNNEL HUB & ACTIVE SERVER NOTE
            // =========================================================
            StackPanel leftStack = new StackPanel { Margin = new Thickness(0, 0, 14, 0) };
            
            // The 14 px bottom margin separates the power card from the active-server card below
            // it.
            Border cardHome = CreateCard(new Thickness(0, 0, 0, 14));
            cardHome.Padding = new Thickness(16, 20, 16, 20);
            StackPanel homeInner = new StackPanel();

            // The ellipse and the shield emoji share the grid's single cell and are both centred,
            // so the shield sits in the middle of the ring.
            Grid ringGrid = new Grid { Width = 140, Height = 140, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0, 4, 0, 12), Cursor = System.Windows.Input.Cursors.Hand };
            // The ring is kept in a field so it can be restyled after it is built. The brushes set
            // here are only its starting look.
            _ringPower = new Ellipse
            {
                Width = 136,
                Height = 136,
                Stroke = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
                StrokeThickness = 3.5,
                Fill = new SolidColorBrush(Color.FromRgb(241, 245, 249))
            };
            ringGrid.Children.Add(_ringPower);
            _lblPowerShield = new TextBlock { Text = "🛡️", FontSize = 44, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            ringGrid.Children.Add(_lblPowerShield);
            // The handler is on the whole ring grid, so a click on the ring or the shield toggles
            // the connection. MouseDown is not filtered, so any mouse button triggers it.
            ringGrid.MouseDown += (s, e) => ToggleConnection();
            homeInner.Children.Add(ringGrid);
            _lblHomeStatus = new TextBlock { Text = "Disconnected", FontSize = 17, FontWeight = FontWeights.Bold, Foreground = ThemeManager.TextPrimary, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0, 2, 0, 4) };
            homeInner.Children.Add(_lblHomeStatus);
            _lblHomeSub = new TextBlock { Text = "Click to connect encrypted tunnel", FontSize = 11, Foreground = ThemeManager.TextSecondary, HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
            homeInner.Children.Add(_lblHomeSub);
            _lblPowerText = new TextBlock { Text = "CONNECT", Visibility = Visibility.Collapsed };

            cardHome.Child = homeInner;
            leftStack.Children.Add(cardHome);

            // ACTIVE SERVER CARD
            Border cardActive = CreateCard(new Thickness(0, 0, 0, 0));
            cardActive.Padding = new Thickness(16, 12, 16, 12);
            cardActive.Cursor = System.Windows.Input.Cursors.Hand;
            // The whole card is a click target. It calls SwitchTab(1), which also sets the
            // Configurations title and refreshes that list.
            cardActive.MouseDown += (s, e) => {
                SwitchTab(1); // Instantly redirect to Configs Tab
            };

            Grid activeGrid = new Grid();
            // The columns are Auto, star and Auto. The badge and the arrow keep their natural
            // widths and the middle column takes the rest, so a long server name is cut with an
            // ellipsis instead of pushing the arrow out of view.
            activeGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            activeGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            activeGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Left Protocol Badge
            Border activeBadge = new Border
            {
                Width = 40,
                Height = 40,
                CornerRadius = new CornerRadius(20),
                Background = new SolidColorBrush(Color.FromRgb(237, 233, 254)),
                Margin = new Thickness(0, 0, 12, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            // The badge's CornerRadius is 20, half of its 40 px size, which makes it a circle. The
            // 9.5 pt bold label is sized to fit short protocol names inside it.
            _lblActiveServerProto = new TextBlock { Text = "VLESS", FontSize = 9.5, FontWeight = FontWeights.Bold, Foreground = ThemeManager.Primary, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            activeBadge.Child = _lblActiveServerProto;
            Grid.SetColumn(activeBadge, 0);
            activeGrid.Children.Add(activeBadge);

            // Middle Server Details
            StackPanel activeInfo = new StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center };
            // The name and detail texts are placeholders until a server is chosen. Both use
            // character ellipsis to stay on one line in the star column.
            _lblActiveServerName = new TextBlock { Text = "🌐 Direct Fast Server", FontSize = 13.5, FontWeight = FontWeights.Bold, Foreground = ThemeManager.TextPrimary, TextTrimming = TextTrimming.CharacterEllipsis };
            activeInfo.Children.Add(_lblActiveServerName);
            _lblActiveServerDetails = new TextBlock { Text = "Tap to choose a server from Configs", FontSize = 11, Foreground = ThemeManager.TextSecondary, Margin = new Thickness(0, 2, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis };
            activeInfo.Children.Add(_lblActiveServerDetails);
            Grid.SetColumn(activeInfo, 1);
            activeGrid.Children.Add(activeInfo);

            // Right Arrow
            TextBlock activeArrow = new TextBlock { Text = "➔", FontSize = 14, FontWeight = FontWeights.Bold, Foreground = ThemeManager.TextSecondary, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            Grid.SetColumn(activeArrow, 2);
            activeGrid.Children.Add(activeArrow);

            cardActive.Child = activeGrid;
            leftStack.Children.Add(cardActive);

            // ACTIVE SERVER NOTE
            _cardActiveNote = CreateCard(new Thickness(0, 10, 0, 0));
            _cardActiveNote.Padding = new Thickness(14, 12, 14, 12);
            // IsDark is read once here, when the card is built, to pick the note card's
            // background.
            _cardActiveNote.Background = ThemeManager.IsDark ? 
                new SolidColorBrush(Color.FromRgb(35, 28, 55)) : 
                new SolidColorBrush(Color.FromRgb(245, 243, 255));
            _cardActiveNote.BorderBrush = new SolidColorBrush(Color.FromRgb(196, 181, 253));
            _cardActiveNote.BorderThickness = new Thickness(1.2);
            // The note card starts collapsed and takes no space until its Visibility is set
            // elsewhere.
            _cardActiveNote.Visibility = Visibility.Collapsed;

            StackPanel noteInner = new StackPanel();
            StackPanel noteHeaderStack = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
            noteHeaderStack.Children.Add(new TextBlock { Text = "💬 Note from Config Creator", FontSize = 12, FontWeight = FontWeights.Bold, Foreground = ThemeManager.Primary, VerticalAlignment = System.Windows.VerticalAlignment.Center });
            
            // The badge text starts empty. It sits in the header row 8 px to the right of the
            // header title.
            _txtActiveNoteBadges = new TextBlock
            {
                FontSize = 10.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(225, 29, 72)),
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            noteHeaderStack.Children.Add(_txtActiveNoteBadges);

            noteInner.Children.Add(noteHeaderStack);
            
            // The note body wraps within the 310 px column, and the fixed 18 px line height keeps
            // spacing even across multiple lines.
            _txtActiveNoteText = new TextBlock { Text = "", FontSize = 12, Foreground = ThemeManager.TextPrimary, TextWrapping = TextWrapping.Wrap, LineHeight = 18 };
            noteInner.Children.Add(_txtActiveNoteText);
            
            _cardActiveNote.Child = noteInner;
            leftStack.Children.Add(_cardActiveNote);

            Grid.SetColumn(leftStack, 0);
            contentCol.Children.Add(leftStack);

            // =========================================================
            // RIGHT COLUMN: SPEED MODES & LIVE METRICS
            // =========================================================
            StackPanel rightStack = new StackPanel { Margin = new Thickness(6, 0, 0, 0) };

            // Speed mode picker
            Border cardModePicker = CreateCard(new Thickness(0, 0, 0, 14));
            cardModePicker.Padding = new Thickness(16, 14, 16, 14);
            StackPanel pickerStack = new StackPanel();

            TextBlock pickerTitle = new TextBlock { Text = "Performance & Speed Modes", FontSize = 13, FontWeight = FontWeights.Bold, Foreground = ThemeManager.TextPrimary, Margin = new Thickness(0, 0, 0, 10) };
            pickerStack.Children.Add(pickerTitle);

            // The chips sit in a 2x2 grid with equal star columns. Each chip's 6 px inner-side
            // margin gives 12 px between the columns, and the first row's 8 px bottom margin
            // separates the two rows.
            Grid chipsGrid = new Grid();
            chipsGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            chipsGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            chipsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            chipsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // Row 0, Col 0: STANDARD MODE
            _chipStandard = new Border { CornerRadius = new CornerRadius(10), Padding = new Thickness(10, 10, 10, 10), Margin = new Thickness(0, 0, 6, 8), Cursor = System.Windows.Input.Cursors.Hand };
            _txtStandardChip = new TextBlock { Text = "🧭 Standard [Ultra-Low Data]", FontSize = 11, FontWeight = FontWeights.SemiBold, HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
            _chipStandard.Child = _txtStandardChip;
            // Each chip passes a fixed mode key. These strings must match exactly the ones
            // UpdateModeChipsVisual compares against, or no chip will highlight.
            _chipStandard.MouseDown += (s, e) => { SetSpeedMode("standard"); };
            Grid.SetRow(_chipStandard, 0);
            Grid.SetColumn(_chipStandard, 0);
            chipsGrid.Children.Add(_chipStandard);

            // Row 0, Col 1: MAX TURBO
            _chipTurbo = new Border { CornerRadius = new CornerRadius(10), Padding = new Thickness(10, 10, 10, 10), Margin = new Thickness(6, 0, 0, 8), Cursor = System.Windows.Input.Cursors.Hand };
            _txtTurboChip = new TextBlock { Text = "⚡ Turbo Speed [Max Speed]", FontSize = 11, FontWeight = FontWeights.SemiBold, HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
            _chipTurbo.Child = _txtTurboChip;
            _chipTurbo.MouseDown += (s, e) => { SetSpeedMode("turbo"); };
            Grid.SetRow(_chipTurbo, 0);
            Grid.SetColumn(_chipTurbo, 1);
            chipsGrid.Children.Add(_chipTurbo);

            // Row 1, Col 0: GAMING MODE
            _chipGaming = new Border { CornerRadius = new CornerRadius(10), Padding = new Thickness(10, 10, 10, 10), Margin = new Thickness(0, 0, 6, 0), Cursor = System.Windows.Input.Cursors.Hand };
            _txtGamingChip = new TextBlock { Text = "🎮 Gaming [Low Latency]", FontSize = 11, FontWeight = FontWeights.SemiBold, HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
            _chipGaming.Child = _txtGamingChip;
            _chipGaming.MouseDown += (s, e) => { SetSpeedMode("gaming"); };
            Grid.SetRow(_chipGaming, 1);
            Grid.SetColumn(_chipGaming, 0);
            chipsGrid.Children.Add(_chipGaming);

            // Row 1, Col 1: ANTI-CENSORSHIP
            _chipAntiCensor = new Border { CornerRadius = new CornerRadius(10), Padding = new Thickness(10, 10, 10, 10), Margin = new Thickness(6, 0, 0, 0), Cursor = System.Windows.Input.Cursors.Hand };
            _txtAntiCensorChip = new TextBlock { Text = "🛡️ Anti-Censorship [Bypass DPI]", FontSize = 11, FontWeight = FontWeights.SemiBold, HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
            _chipAntiCensor.Child = _txtAntiCensorChip;
            _chipAntiCensor.MouseDown += (s, e) => { SetSpeedMode("anti_censorship"); };
            Grid.SetRow(_chipAntiCensor, 1);
            Grid.SetColumn(_chipAntiCensor, 1);
            chipsGrid.Children.Add(_chipAntiCensor);

            // This is called only after all four chips and their text blocks exist, so the null
            // guard passes and the saved mode is highlighted from the first render.
            UpdateModeChipsVisual();
            pickerStack.Children.Add(chipsGrid);
            cardModePicker.Child = pickerStack;
            rightStack.Children.Add(cardModePicker);

            _lblSpeedModeText = new TextBlock { Text = "⚡ TURBO SPEED", Visibility = Visibility.Collapsed };

            // Live metrics and inbound ports card
            Border cardMetrics = CreateCard(new Thickness(0, 0, 0, 0));
            cardMetrics.Padding = new Thickness(18, 16, 18, 16);
            StackPanel metricsInner = new StackPanel();

            Grid timerGrid = new Grid { Margin = new Thickness(0, 0, 0, 12) };
            timerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            timerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            
            StackPanel uptimeLeft = new StackPanel();
            uptimeLeft.Children.Add(new TextBlock { Text = "Tunnel Uptime", FontSize = 11.5, FontWeight = FontWeights.SemiBold, Foreground = ThemeManager.TextSecondary });
            // The uptime label shows placeholder dashes until a value is written into it.
            _lblHomeUptime = new TextBlock { Text = "--:--:--", FontSize = 16, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(Color.FromRgb(2, 132, 199)), Margin = new Thickness(0, 2, 0, 0) };
            uptimeLeft.Children.Add(_lblHomeUptime);
            Grid.SetColumn(uptimeLeft, 0);
            timerGrid.Children.Add(uptimeLeft);

            StackPanel portsRight = new StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
            portsRight.Children.Add(new TextBlock { Text = "Core Inbound Ports", FontSize = 11.5, FontWeight = FontWeights.SemiBold, Foreground = ThemeManager.TextSecondary });
            // The ports are read from _settings once, at build time. _settings must already be
            // loaded before BuildHomeGrid runs, and the label does not change on its own if the
            // ports change later.
            _lblCoreInboundPorts = new TextBlock { Text = "SOCKS5: " + _settings.SocksPort + " | HTTP: " + _settings.HttpPort, FontSize = 12, FontWeight = FontWeights.Bold, Foreground = ThemeManager.TextPrimary, Margin = new Thickness(0, 3, 0, 0) };
            portsRight.Children.Add(_lblCoreInboundPorts);
            Grid.SetColumn(portsRight, 1);
            timerGrid.Children.Add(portsRight);

            metricsInner.Children.Add(timerGrid);
            
            Border dividerLine = new Border { Height = 1, Background = ThemeManager.CardBorder, Margin = new Thickness(0, 0, 0, 12) };
            metricsInner.Children.Add(dividerLine);

            Grid liveSpeedGrid = new Grid { Margin = new Thickness(0, 0, 0, 10) };
            liveSpeedGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            liveSpeedGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // The down and up labels, and the total below them, start at zero values until they
            // are updated after the build.
            _lblSpeedDown = new TextBlock { Text = "↓ Live Down: 0.0 KB/s", FontSize = 12, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(Color.FromRgb(22, 163, 74)) };
            Grid.SetColumn(_lblSpeedDown, 0);
            liveSpeedGrid.Children.Add(_lblSpeedDown);

            _lblSpeedUp = new TextBlock { Text = "↑ Live Up: 0.0 KB/s", FontSize = 12, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(Color.FromRgb(37, 99, 235)), HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
            Grid.SetColumn(_lblSpeedUp, 1);
            liveSpeedGrid.Children.Add(_lblSpeedUp);

            metricsInner.Children.Add(liveSpeedGrid);

            _lblTrafficTotal = new TextBlock { Text = "Session Total Bandwidth: 0.00 MB", FontSize = 11, Foreground = ThemeManager.TextSecondary, FontWeight = FontWeights.SemiBold };
            metricsInner.Children.Add(_lblTrafficTotal);

            cardMetrics.Child = metricsInner;
            rightStack.Children.Add(cardMetrics);

            Grid.SetColumn(rightStack, 1);
            contentCol.Children.Add(rightStack);

            scroll.Content = contentCol;
            rootGrid.Children.Add(scroll);
            // Only the root grid is returned; the caller places it. The controls that need later
            // updates are reachable through the fields assigned above.
            return rootGrid;
        }

        // -------------------------------------------------------------
        // SPEED MODE CHIP VISUALS
        // -------------------------------------------------------------
        private void UpdateModeChipsVisual()
        {
            // This returns without doing anything until BuildHomeGrid has created the chips. That
            // makes it harmless to call earlier, for example from a theme or settings refresh.
            if (_chipStandard == null || _chipTurbo == null || _chipGaming == null || _chipAntiCensor == null) return;

            // A null SpeedMode is treated as "turbo", so the turbo chip shows as selected when no
            // mode has been saved.
            string currentMode = _settings.SpeedMode ?? "turbo";
            // All brushes are taken from ThemeManager on each call, so calling this again after a
            // theme change re-themes the chips.
            Brush infoBg = ThemeManager.IsDark ? new SolidColorBrush(Color.FromRgb(59, 45, 96)) : new SolidColorBrush(Color.FromRgb(237, 233, 254));
            Brush cardNormalBg = ThemeManager.CardBg;
            Brush accentPurpleStroke = ThemeManager.Primary;
            Brush normalBorder = ThemeManager.CardBorder;

            Brush activeTextBrush = ThemeManager.Primary;
            Brush normalTextBrush = ThemeManager.TextSecondary;

            // Standard State
            bool isStd = currentMode == "standard";
            // Each chip block follows the same rule. The selected chip gets the tinted background,
            // the primary border at 1.5 px and bold primary text; the others get the card
            // background, a 1.0 px border and semibold secondary text. For "gaming", only the
            // gaming chip takes the selected styling.
            _chipStandard.Background = isStd ? infoBg : cardNormalBg;
            _chipStandard.BorderBrush = isStd ? accentPurpleStroke : normalBorder;
            _chipStandard.BorderThickness = new Thickness(isStd ? 1.5 : 1.0);
            _txtStandardChip.Foreground = isStd ? activeTextBrush : normalTextBrush;
            _txtStandardChip.FontWeight = isStd ? FontWeights.Bold : FontWeights.SemiBold;

            // Turbo State
            bool isTur = currentMode == "turbo";
            _chipTurbo.Background = isTur ? infoBg : cardNormalBg;
            _chipTurbo.BorderBrush = isTur ? accentPurpleStroke : normalBorder;
            _chipTurbo.BorderThickness = new Thickness(isTur ? 1.5 : 1.0);
            _txtTurboChip.Foreground = isTur ? activeTextBrush : normalTextBrush;
            _txtTurboChip.FontWeight = isTur ? FontWeights.Bold : FontWeights.SemiBold;

            // Gaming State
            bool isGam = currentMode == "gaming";
            _chipGaming.Background = isGam ? infoBg : cardNormalBg;
            _chipGaming.BorderBrush = isGam ? accentPurpleStroke : normalBorder;
            _chipGaming.BorderThickness = new Thickness(isGam ? 1.5 : 1.0);
            _txtGamingChip.Foreground = isGam ? activeTextBrush : normalTextBrush;
            _txtGamingChip.FontWeight = isGam ? FontWeights.Bold : FontWeights.SemiBold;

            // Anti-Censorship State
            bool isCens = currentMode == "anti_censorship";
            // A mode string that matches none of the four keys leaves every chip in its idle
            // style.
            _chipAntiCensor.Background = isCens ? infoBg : cardNormalBg;
            _chipAntiCensor.BorderBrush = isCens ? accentPurpleStroke : normalBorder;
            _chipAntiCensor.BorderThickness = new Thickness(isCens ? 1.5 : 1.0);
            _txtAntiCensorChip.Foreground = isCens ? activeTextBrush : normalTextBrush;
            _txtAntiCensorChip.FontWeight = isCens ? FontWeights.Bold : FontWeights.SemiBold;

            if (_cmbSpeedMode != null)
            {
                // The combo box order is turbo 0, standard 1, gaming 2 and anti_censorship 3. Any
                // other value, including the null-to-"turbo" default, falls to index 0. For
                // example, "anti_censorship" selects index 3.
                if (currentMode == "gaming") _cmbSpeedMode.SelectedIndex = 2;
                else if (currentMode == "anti_censorship") _cmbSpeedMode.SelectedIndex = 3;
                else if (currentMode == "standard") _cmbSpeedMode.SelectedIndex = 1;
                else _cmbSpeedMode.SelectedIndex = 0;
            }
        }

        private void SetSpeedMode(string mode)
        {
            // The order matters. UpdateModeChipsVisual reads _settings.SpeedMode, so the value
            // must be stored before the repaint. Picking the mode that is already active still
            // saves and repaints.
            _settings.SpeedMode = mode;
            SaveSettings();
            UpdateModeChipsVisual();
        }
    }
}
