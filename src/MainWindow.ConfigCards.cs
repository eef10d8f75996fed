/*
 * Builds the main window's config list: RefreshConfigsList reorders the shared _configs list so
 * pinned entries come first, filters it by the selected category chip and the search box, and adds
 * one card per match from CreateConfigCard, or an empty-state card when nothing matches. Each
 * config card reads its look from the VpnConfig flags (IsActive, IsSelected, IsPinned, IsLocked,
 * MobileOnly, ExpiresAt, Ping). Its mouse, menu and long-press handlers change those flags or the
 * shared fields _configs, _activeConfig and _isSelectMode. Most handlers then call SaveConfigs and
 * RefreshConfigsList, which rebuilds every card from scratch rather than patching one. The
 * protocol colour lookups and CreateOptionCard are small helpers that stand apart from the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Web.Script.Serialization;

namespace GarraLio
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Builds a clickable card with an icon on the left and a bold title over a smaller
        /// subtitle. onClick runs on mouse press, not release.
        /// </summary>
        private Border CreateOptionCard(string icon, string title, string sub, Action onClick)
        {
            Border card = new Border
            {
                CornerRadius = new CornerRadius(10),
                Background = new SolidColorBrush(Color.FromRgb(248, 250, 252)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
                BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 0, 0, 10),
                Padding = new Thickness(14, 10, 14, 10),
                Cursor = Cursors.Hand
            };

            // The Auto column sizes itself to the icon, and the Star column gives the text all the
            // remaining width.
            Grid g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            TextBlock txtIcon = new TextBlock
            {
                Text = icon,
                FontSize = 20,
                Margin = new Thickness(0, 0, 12, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(txtIcon, 0);
            g.Children.Add(txtIcon);

            StackPanel panelText = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            TextBlock txtTitle = new TextBlock
            {
                Text = title,
                FontSize = 13,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(30, 41, 59))
            };
            TextBlock txtSub = new TextBlock
            {
                Text = sub,
                FontSize = 10.5,
                Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)),
                Margin = new Thickness(0, 2, 0, 0)
            };

            panelText.Children.Add(txtTitle);
            panelText.Children.Add(txtSub);
            Grid.SetColumn(panelText, 1);
            g.Children.Add(panelText);

            card.Child = g;

            // MouseLeave restores the same literal colours set in the initialiser above, so a
            // change to the resting colours must be made in both places.
            card.MouseEnter += (snd, ea) =>
            {
                card.Background = new SolidColorBrush(Color.FromRgb(237, 233, 254)); // light purple hover
                card.BorderBrush = ThemeManager.Primary;
            };
            card.MouseLeave += (snd, ea) =>
            {
                card.Background = new SolidColorBrush(Color.FromRgb(248, 250, 252));
                card.BorderBrush = new SolidColorBrush(Color.FromRgb(226, 232, 240));
            };
            // MouseDown is raised for every mouse button, so a right or middle press also runs
            // onClick.
            card.MouseDown += (snd, ea) =>
            {
                onClick();
            };

            return card;
        }

        /// <summary>
        /// Redraws the list from _configs each time; no cards survive between calls, so any handler
        /// that changes config state can simply call this afterwards.
        /// </summary>
        private void RefreshConfigsList()
        {
            RefreshFilterChips();
            _spConfigList.Children.Clear();

            // The search text is trimmed and lowercased with the invariant culture. A missing
            // search box gives an empty string, which turns the search filter below off.
            string search = _txtSearch != null ? _txtSearch.Text.Trim().ToLowerInvariant() : "";

            // Sort configs: pinned items float to the top. OrderBy is a stable sort, so each group
            // keeps its order; List.Sort is not, and would shuffle longer lists on every redraw.
            List<VpnConfig> ordered = _configs.OrderBy(c => c.IsPinned ? 0 : 1).ToList();
            // _configs itself is refilled in the new order, so the saved order and index lookups
            // such as _configs[0] in the delete handler see pinned entries first. Example: [A,
            // B(pinned), C, D(pinned)] becomes [B, D, A, C].
            _configs.Clear();
            _configs.AddRange(ordered);

            int displayedCount = 0;
            for (int i = 0; i < _configs.Count; i++)
            {
                VpnConfig c = _configs[i];
                bool match = true;
                // Some chips match several Category or Protocol spellings. "V2Ray / Xray" leaves
                // out Nitro and Napsternet categories even when their protocol is VLESS. Any other
                // chip except "All" compares its exact label to Category or Protocol. Example:
                // Category "Nitro" with Protocol "VLESS" is listed under Nitro but not under V2Ray
                // / Xray.
                if (_selectedCategory == "Nitro")
                    match = c.Category == "Nitro" || (c.RawUrl != null && c.RawUrl.StartsWith("nitro://"));
                else if (_selectedCategory == "Napsternet")
                    match = c.Category == "Napsternet" || c.Category == "NPV" || c.Protocol == "NPV";
                else if (_selectedCategory == "V2Ray / Xray")
                    match = (c.Category == "V2Ray" || c.Protocol == "VLESS" || c.Protocol == "VMess" || c.Protocol == "Trojan") && c.Category != "Nitro" && c.Category != "Napsternet";
                else if (_selectedCategory == "OpenVPN")
                    match = c.Category == "OpenVPN" || c.Protocol == "OpenVPN";
                else if (_selectedCategory == "WireGuard")
                    match = c.Category == "WireGuard" || c.Protocol == "WireGuard";
                else if (_selectedCategory == "Shadowsocks")
                    match = c.Category == "Shadowsocks" || c.Protocol == "Shadowsocks";
                else if (_selectedCategory == "Hysteria / TUIC")
                    match = c.Category == "Hysteria2" || c.Protocol == "Hysteria2" || c.Protocol == "TUIC";
                else if (_selectedCategory == "White DNS")
                    match = c.Category == "DNS" || c.Protocol == "DNS";
                else if (_selectedCategory != "All")
                    match = c.Category == _selectedCategory || c.Protocol == _selectedCategory;

                // With "All" selected, match stays true and every config reaches the search check.
                if (!match) continue;

                // This is a case-insensitive substring search over Name and Server. Both are
                // lowercased directly, so this step expects them to be non-null.
                if (!string.IsNullOrEmpty(search) &&
                    !c.Name.ToLowerInvariant().Contains(search) &&
                    !c.Server.ToLowerInvariant().Contains(search)) continue;

                _spConfigList.Children.Add(CreateConfigCard(c));
                displayedCount++;
            }

            // The empty state is shown whenever no card was added. That includes the case where
            // configs exist but the chip or search filter hides them all.
            if (displayedCount == 0)
            {
                Border emptyCard = CreateCard(new Thickness(0, 20, 0, 0));
                emptyCard.Padding = new Thickness(24, 28, 24, 28);

                StackPanel emptyPanel = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
                emptyPanel.Children.Add(new TextBlock
                {
                    Text = "📋",
                    FontSize = 38,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 0, 0, 10)
                });
                emptyPanel.Children.Add(new TextBlock
                {
                    Text = "No configs yet",
                    FontSize = 15,
                    FontWeight = FontWeights.Bold,
                    Foreground = new SolidColorBrush(Color.FromRgb(30, 41, 59)),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 0, 0, 5)
                });
                emptyPanel.Children.Add(new TextBlock
                {
                    Text = "Paste a V2Ray / WireGuard / SS / NPV link to get started",
                    FontSize = 11,
                    Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    TextAlignment = TextAlignment.Center,
                    Margin = new Thickness(0, 0, 0, 16)
                });

                Button btnAddFirst = CreateActionButton("➕ Add Config", ThemeManager.PrimaryPurple, 130, 34);
                btnAddFirst.HorizontalAlignment = HorizontalAlignment.Center;
                btnAddFirst.Click += (s, e) => ShowAddConfigDialog();
                emptyPanel.Children.Add(btnAddFirst);

                emptyCard.Child = emptyPanel;
                _spConfigList.Children.Add(emptyCard);
            }
        }

        /// <summary>
        /// Lays out four columns: checkbox (select mode only), protocol badge, text, and actions.
        /// IsActive takes priority over IsSelected for background, border colour and thickness
        /// (1.8, then 1.5, otherwise 1).
        /// </summary>
        private Border CreateConfigCard(VpnConfig c)
        {
            Border card = new Border
            {
                CornerRadius = new CornerRadius(14),
                Background = c.IsActive ? (ThemeManager.IsDark ? new SolidColorBrush(Color.FromRgb(45,35,75)) : new SolidColorBrush(Color.FromRgb(245, 243, 255))) : ThemeManager.CardBg,
                BorderBrush = c.IsActive ? ThemeManager.Primary : (c.IsSelected ? new SolidColorBrush(Color.FromRgb(99, 102, 241)) : ThemeManager.CardBorder),
                BorderThickness = new Thickness(c.IsActive ? 1.8 : (c.IsSelected ? 1.5 : 1), c.IsActive ? 1.8 : (c.IsSelected ? 1.5 : 1), c.IsActive ? 1.8 : (c.IsSelected ? 1.5 : 1), c.IsActive ? 1.8 : (c.IsSelected ? 1.5 : 1)),
                Margin = new Thickness(0, 0, 0, 8),
                Padding = new Thickness(14, 12, 14, 12),
                Cursor = Cursors.Hand
            };

            Grid g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // The checkbox exists only while _isSelectMode is set, so toggling select mode needs a
            // full redraw to add or remove it.
            if (_isSelectMode)
            {
                CheckBox chk = new CheckBox
                {
                    IsChecked = c.IsSelected,
                    Margin = new Thickness(0, 0, 10, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Cursor = Cursors.Hand
                };
                // Only this card's border is patched here, with no list redraw. The card and its
                // checkbox stay in place while the toolbar updates.
                chk.Click += (s, e) =>
                {
                    c.IsSelected = chk.IsChecked == true;
                    UpdateSelectToolbar();
                    card.BorderBrush = c.IsSelected ? new SolidColorBrush(Color.FromRgb(99, 102, 241)) : ThemeManager.CardBorder;
                };
                Grid.SetColumn(chk, 0);
                g.Children.Add(chk);
            }

            // A 40×40 box with radius 20 draws a circle. Both colours come from the protocol
            // lookups at the end of this class, keyed on the exact Protocol string.
            Border badge = new Border
            {
                Width = 40,
                Height = 40,
                CornerRadius = new CornerRadius(20),
                Background = new SolidColorBrush(GetProtocolBgColor(c.Protocol)),
                Margin = new Thickness(0, 0, 12, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            TextBlock badgeTxt = new TextBlock
            {
                Text = c.Protocol,
                FontSize = 9.5,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(GetProtocolTextColor(c.Protocol)),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            badge.Child = badgeTxt;
            Grid.SetColumn(badge, 1);
            g.Children.Add(badge);

            StackPanel textPanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            // The pin mark is added only to the displayed text. The shown name is passed through
            // ConfigParser.EnsureFlag with the server, and c.Name itself is not changed here.
            TextBlock nameTxt = new TextBlock
            {
                Text = (c.IsPinned ? "📌 " : "") + ConfigParser.EnsureFlag(c.Name, c.Server),
                FontSize = 13.5,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(30, 41, 59)),
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            textPanel.Children.Add(nameTxt);

            TextBlock descTxt = new TextBlock
            {
                Text = string.Format("{0}:{1}", c.Server, c.Port),
                FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)),
                Margin = new Thickness(0, 3, 0, 0)
            };
            textPanel.Children.Add(descTxt);

            // Badges Row
            if (c.IsLocked || c.MobileOnly || c.ExpiresAt > 0)
            {
                // The badge row is built only when at least one badge applies, so plain cards get
                // no extra row or its 4 px top margin.
                StackPanel badgesPanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };

                if (c.IsLocked)
                {
                    Border lockBadge = new Border
                    {
                        Background = new SolidColorBrush(Color.FromArgb(40, 239, 68, 68)),
                        CornerRadius = new CornerRadius(4),
                        Padding = new Thickness(5, 1, 5, 1),
                        Margin = new Thickness(0, 0, 5, 0)
                    };
                    lockBadge.Child = new TextBlock
                    {
                        Text = "🔒 Locked",
                        FontSize = 9.5,
                        FontWeight = FontWeights.Bold,
                        Foreground = new SolidColorBrush(Color.FromRgb(239, 68, 68))
                    };
                    badgesPanel.Children.Add(lockBadge);
                }

                if (c.MobileOnly)
                {
                    Border mobileBadge = new Border
                    {
                        Background = new SolidColorBrush(Color.FromArgb(40, 59, 130, 246)),
                        CornerRadius = new CornerRadius(4),
                        Padding = new Thickness(5, 1, 5, 1),
                        Margin = new Thickness(0, 0, 5, 0)
                    };
                    mobileBadge.Child = new TextBlock
                    {
                        Text = "📶 Mobile Only",
                        FontSize = 9.5,
                        FontWeight = FontWeights.Bold,
                        Foreground = new SolidColorBrush(Color.FromRgb(59, 130, 246))
                    };
                    badgesPanel.Children.Add(mobileBadge);
                }

                if (c.ExpiresAt > 0)
                {
                    // ExpiresAt is compared with the current UTC Unix time in seconds, so it is
                    // read as Unix seconds. Zero or less means no expiry and skips this block.
                    long nowTs = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                    long diff = c.ExpiresAt - nowTs;
                    string expiryText;
                    if (diff <= 0)
                    {
                        expiryText = "⚠️ Expired";
                    }
                    else
                    {
                        // Whole days are shown when at least one remains, otherwise whole hours,
                        // rounded down. Examples: diff 90000 gives 1 day, "1d left"; diff 7200
                        // gives "2h left"; diff 1800 gives hours 0, "0h left".
                        long days = diff / 86400;
                        if (days > 0)
                            expiryText = string.Format("⏳ {0}d left", days);
                        else
                        {
                            long hours = diff / 3600;
                            expiryText = string.Format("⏳ {0}h left", hours);
                        }
                    }

                    Border expiryBadge = new Border
                    {
                        Background = new SolidColorBrush(Color.FromArgb(40, 245, 158, 11)),
                        CornerRadius = new CornerRadius(4),
                        Padding = new Thickness(5, 1, 5, 1)
                    };
                    expiryBadge.Child = new TextBlock
                    {
                        Text = expiryText,
                        FontSize = 9.5,
                        FontWeight = FontWeights.Bold,
                        Foreground = new SolidColorBrush(Color.FromRgb(245, 158, 11))
                    };
                    badgesPanel.Children.Add(expiryBadge);
                }

                textPanel.Children.Add(badgesPanel);
            }

            Grid.SetColumn(textPanel, 2);
            g.Children.Add(textPanel);

            // Right column: Latency badge + Select button + hamburger menu
            StackPanel actionsPanel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };

            // Ping above zero is shown in ms: under 250 is green, 250 to 599 is amber, 600 or more
            // is red. Exactly 0 is shown as a red "timeout". A negative value keeps the grey "-".
            // Example: Ping 300 shows "300 ms" in amber.
            string pingText = "-";
            Color pingColor = Color.FromRgb(148, 163, 184);
            if (c.Ping > 0)
            {
                pingText = string.Format("{0} ms", c.Ping);
                pingColor = c.Ping < 250 ? Color.FromRgb(22, 163, 74) : 
                            (c.Ping < 600 ? Color.FromRgb(217, 119, 6) : Color.FromRgb(220, 38, 38));
            }
            else if (c.Ping == 0)
            {
                pingText = "timeout";
                pingColor = Color.FromRgb(220, 38, 38);
            }

            Border pingBadge = new Border
            {
                CornerRadius = new CornerRadius(12),
                Background = new SolidColorBrush(Color.FromRgb(241, 245, 249)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(9, 3, 9, 3),
                Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Cursor = Cursors.Hand,
                ToolTip = "Tap to test latency"
            };
            TextBlock pingTxt = new TextBlock
            {
                Text = pingText,
                FontSize = 10.5,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(pingColor)
            };
            pingBadge.Child = pingTxt;
            pingBadge.MouseDown += (s, e) =>
            {
                // Marking the press handled keeps it from bubbling to the card's MouseDown
                // handler, which would otherwise also select this config. The card's Preview
                // handler has already run by then, so the hold timer still starts, and the button
                // release stops it.
                e.Handled = true;
                // Measuring is refused with a warning while _isConnected is set, and nothing else
                // happens.
                if (_isConnected)
                {
                    MessageBox.Show("Cannot test ping while VPN is connected. Please disconnect first to measure direct edge latency.", "Ping Test Blocked", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                else
                {
                    // The measurement runs on a thread-pool thread so the window stays responsive.
                    // The redraw and save are sent back through the Dispatcher because they touch
                    // WPF elements. Each step swallows its own exceptions, so the redraw is still
                    // queued if measuring throws.
                    System.Threading.ThreadPool.QueueUserWorkItem(delegate { 
                        try { MeasureConfigsAuthentic(new List<VpnConfig> { c }); } catch { }
                        try { Dispatcher.BeginInvoke((Action)(() => { RefreshConfigsList(); SaveConfigs(); })); } catch { }
                    });
                }
            };
            actionsPanel.Children.Add(pingBadge);

            // The button reads ACTIVE or SELECT from IsActive when the card is built. Clicking it
            // calls SetActiveConfig even if this config is already active.
            Button btnSelect = CreateSmallBtn(c.IsActive ? "ACTIVE" : "SELECT", c.IsActive ? ThemeManager.PrimaryPurple : Color.FromRgb(59, 130, 246));
            btnSelect.Click += (s, e) => SetActiveConfig(c);
            actionsPanel.Children.Add(btnSelect);

            // The menu is rebuilt each time it opens, so the Pin/Unpin label and the
            // lock-dependent items match the current state. Both the ⋮ button and a right-click
            // outside select mode use it.
            Action showMenuAction = () =>
            {
                ContextMenu menu = new ContextMenu();

                MenuItem pinItem = new MenuItem { Header = c.IsPinned ? "📌 Unpin" : "📌 Pin" };
                pinItem.Click += (s, e) =>
                {
                    c.IsPinned = !c.IsPinned;
                    SaveConfigs();
                    RefreshConfigsList();
                };
                menu.Items.Add(pinItem);

                // Locked configs get no Share & Export or Copy & QR Code items; Pin and Delete
                // remain.
                if (!c.IsLocked)
                {
                    MenuItem shareItem = new MenuItem { Header = "📤 Share & Export" };
                    shareItem.Click += (s, e) => ShowExportDialog(new List<VpnConfig> { c });
                    menu.Items.Add(shareItem);

                    MenuItem copyQrItem = new MenuItem { Header = "📱 Copy & QR Code" };
                    copyQrItem.Click += (s, e) => ShowCopyAndQrDialog(c);
                    menu.Items.Add(copyQrItem);
                }

                MenuItem deleteItem = new MenuItem { Header = "🗑 Delete", Foreground = new SolidColorBrush(Color.FromRgb(239, 68, 68)) };
                deleteItem.Click += (s, e) =>
                {
                    // If the deleted config was active, the first remaining entry (pinned entries
                    // first, from the last redraw) becomes active. If the list is now empty,
                    // _activeConfig becomes null. The config is removed before the choice, so it
                    // can never pick itself.
                    _configs.Remove(c);
                    if (c.IsActive)
                    {
                        _activeConfig = _configs.Count > 0 ? _configs[0] : null;
                        if (_activeConfig != null) _activeConfig.IsActive = true;
                    }
                    SaveConfigs();
                    RefreshConfigsList();
                };
                menu.Items.Add(deleteItem);

                // Anchoring to the card places the menu next to the card, not at a fixed spot in
                // the window.
                menu.PlacementTarget = card;
                menu.IsOpen = true;
            };

            Button btnMore = new Button
            {
                Content = "⋮",
                Width = 26,
                Height = 26,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                FontSize = 16,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)),
                Cursor = Cursors.Hand,
                ToolTip = "Options"
            };
            btnMore.Click += (s, e) =>
            {
                // The click is marked handled before the menu opens, so it stops here instead of
                // bubbling further.
                e.Handled = true;
                showMenuAction();
            };
            actionsPanel.Children.Add(btnMore);

            Grid.SetColumn(actionsPanel, 3);
            g.Children.Add(actionsPanel);

            card.Child = g;

            // Mobile Long-Press touch hold support (500ms)
            DispatcherTimer holdTimer = null;
            // Each left press starts a new 500 ms timer held in the captured holdTimer variable,
            // which the release and leave handlers below share. If the timer fires outside select
            // mode, it turns select mode on with only this config selected.
            card.PreviewMouseLeftButtonDown += (s, e) =>
            {
                holdTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
                holdTimer.Tick += (ts, te) =>
                {
                    // The timer is stopped inside its own Tick, so it fires once per press rather
                    // than every 500 ms.
                    holdTimer.Stop();
                    holdTimer = null;
                    if (!_isSelectMode)
                    {
                        _isSelectMode = true;
                        // Earlier selections are cleared first, so a long press always starts a
                        // fresh selection of exactly one config.
                        foreach (VpnConfig cfg in _configs) cfg.IsSelected = false;
                        c.IsSelected = true;
                        UpdateSelectToolbar();
                        // The redraw replaces this card with a new one that carries a checkbox,
                        // because select mode is now on.
                        RefreshConfigsList();
                    }
                };
                holdTimer.Start();
            };

            // Releasing the button before 500 ms cancels the hold, so a normal click never enters
            // select mode.
            card.PreviewMouseLeftButtonUp += (s, e) =>
            {
                if (holdTimer != null)
                {
                    holdTimer.Stop();
                    holdTimer = null;
                }
            };

            // Leaving the card also cancels the hold, so pressing and then dragging away does not
            // start select mode.
            card.MouseLeave += (s, e) =>
            {
                if (holdTimer != null)
                {
                    holdTimer.Stop();
                    holdTimer = null;
                }
            };

            // Right click context menu
            card.MouseRightButtonDown += (s, e) =>
            {
                e.Handled = true;
                // In select mode, a right-click toggles the selection and patches only the border,
                // with no redraw. Outside select mode it opens the same menu as the ⋮ button.
                if (_isSelectMode)
                {
                    c.IsSelected = !c.IsSelected;
                    UpdateSelectToolbar();
                    card.BorderBrush = c.IsSelected ? new SolidColorBrush(Color.FromRgb(99, 102, 241)) : ThemeManager.CardBorder;
                }
                else
                {
                    showMenuAction();
                }
            };

            // Left mouse click / double click
            card.MouseDown += (s, e) =>
            {
                // Only the left button acts here. In select mode it toggles the selection and
                // redraws the list. Outside select mode the first press of a double click already
                // ran the single-click branch, so a double click calls SetActiveConfig twice and
                // then Connect.
                if (e.ChangedButton == MouseButton.Left)
                {
                    if (_isSelectMode)
                    {
                        c.IsSelected = !c.IsSelected;
                        UpdateSelectToolbar();
                        RefreshConfigsList();
                    }
                    else if (e.ClickCount == 2)
                    {
                        SetActiveConfig(c);
                        Connect();
                    }
                    else
                    {
                        // This runs on press, so a long press in normal mode selects the config as
                        // active before the hold timer fires.
                        SetActiveConfig(c);
                    }
                }
            };

            return card;
        }

        /// <summary>
        /// Matching is exact and case-sensitive, and any other protocol gets a neutral grey. A new
        /// protocol needs entries here and in GetProtocolTextColor to get matching colours.
        /// </summary>
        private Color GetProtocolBgColor(string proto)
        {
            if (proto == "VLESS") return Color.FromRgb(224, 242, 254);
            if (proto == "VMess") return Color.FromRgb(243, 232, 255);
            if (proto == "Trojan") return Color.FromRgb(254, 226, 226);
            if (proto == "Hysteria2") return Color.FromRgb(255, 228, 230);
            if (proto == "TUIC") return Color.FromRgb(204, 251, 241);
            if (proto == "WireGuard") return Color.FromRgb(220, 252, 231);
            if (proto == "Shadowsocks") return Color.FromRgb(219, 234, 254);
            if (proto == "NPV") return Color.FromRgb(238, 242, 255);
            if (proto == "OpenVPN") return Color.FromRgb(254, 243, 199);
            return Color.FromRgb(241, 245, 249);
        }

        /// <summary>
        /// Text colours pair with the backgrounds above. Trojan and Hysteria2 share one text colour
        /// and differ only in background, and unknown protocols get slate grey.
        /// </summary>
        private Color GetProtocolTextColor(string proto)
        {
            if (proto == "VLESS") return Color.FromRgb(2, 132, 199);
            if (proto == "VMess") return Color.FromRgb(124, 77, 255);
            if (proto == "Trojan") return Color.FromRgb(225, 29, 72);
            if (proto == "Hysteria2") return Color.FromRgb(225, 29, 72);
            if (proto == "TUIC") return Color.FromRgb(13, 148, 136);
            if (proto == "WireGuard") return Color.FromRgb(22, 163, 74);
            if (proto == "Shadowsocks") return Color.FromRgb(37, 99, 235);
            if (proto == "NPV") return Color.FromRgb(79, 70, 229);
            if (proto == "OpenVPN") return Color.FromRgb(217, 119, 6);
            return Color.FromRgb(71, 85, 105);
        }
    }
}
