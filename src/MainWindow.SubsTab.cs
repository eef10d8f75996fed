using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace GarraLio
{
    public partial class MainWindow : Window
    {
        // Subscriptions tab: scrollable list with a floating pill-shaped add button
        private Grid BuildSubsGrid()
        {
            Grid container = new Grid();
            Grid subsContent = new Grid();
            ScrollViewer subSv = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(16, 12, 16, 14) };
            _spSubsList = new StackPanel();
            subSv.Content = _spSubsList;
            subsContent.Children.Add(subSv);
            
            // Rounded floating action button for adding a subscription
            Border btnAddSub = new Border
            {
                CornerRadius = new CornerRadius(22),
                Background = new SolidColorBrush(Color.FromRgb(237, 233, 254)), // Light lavender tint
                BorderBrush = new SolidColorBrush(Color.FromRgb(196, 181, 253)), // Light purple border outline
                BorderThickness = new Thickness(1.5),
                Padding = new Thickness(16, 10, 18, 10),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 20, 20),
                Cursor = System.Windows.Input.Cursors.Hand
            };
            StackPanel pAdd = new StackPanel { Orientation = Orientation.Horizontal };
            pAdd.Children.Add(new TextBlock { Text = "🔗 ", FontSize = 13, Foreground = ThemeManager.Primary, VerticalAlignment = VerticalAlignment.Center });
            pAdd.Children.Add(new TextBlock { Text = "Add Subscription", FontSize = 12.5, FontWeight = FontWeights.Bold, Foreground = ThemeManager.Primary, VerticalAlignment = VerticalAlignment.Center });
            btnAddSub.Child = pAdd;
            btnAddSub.MouseDown += (s, e) => PromptAddSubscription();
            subsContent.Children.Add(btnAddSub);
            
            container.Children.Add(subsContent);
            
            return container;
        }

        private static string FormatBytes(long bytes)
        {
            // Zero and negative sizes return early because Log10 of zero or a negative number is
            // not finite and cannot give a usable index.
            if (bytes <= 0) return "0 B";
            string[] suffixes = { "B", "KB", "MB", "GB", "TB", "PB" };
            // The unit index is floor(log1024(bytes)). For 1536 bytes that gives 1, so the result
            // is "1.5 KB"; for 1023 bytes it gives 0, so "1023 B".
            int i = (int)(Math.Log10(bytes) / Math.Log10(1024));
            // Sizes of 1024 PB and above stay in PB instead of indexing past the end of the suffix
            // array.
            if (i >= suffixes.Length) i = suffixes.Length - 1;
            double adjustedSize = bytes / Math.Pow(1024, i);
            return string.Format("{0:0.##} {1}", adjustedSize, suffixes[i]);
        }

        private static string FormatExpiry(long unixSeconds)
        {
            // A zero or negative timestamp means the feed sent no expiry, so it is shown as
            // lifetime rather than as a 1970 date.
            if (unixSeconds <= 0) return "No Expiry / Lifetime";
            try
            {
                // AddSeconds throws for timestamps beyond the DateTime range; the catch below
                // turns that into "No Expiry".
                DateTime dt = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(unixSeconds).ToLocalTime();
                TimeSpan diff = dt - DateTime.Now;
                if (diff.TotalSeconds <= 0) return "Expired (" + dt.ToString("yyyy-MM-dd") + ")";
                // The day count is rounded, not truncated, so 1.6 days remaining shows as "2 days
                // left".
                if (diff.TotalDays >= 1) return string.Format("{0:0} days left ({1})", diff.TotalDays, dt.ToString("yyyy-MM-dd"));
                // Under one day only the hour and minute parts are shown; 5.5 hours remaining
                // shows as "5h 30m left".
                return string.Format("{0:0}h {1:0}m left ({2})", Math.Max(0, diff.Hours), Math.Max(0, diff.Minutes), dt.ToString("yyyy-MM-dd"));
            }
            catch { return "No Expiry"; }
        }

        /// <summary>
        /// Reads a header of the form "upload=1; download=2; total=3; expire=4" into the
        /// subscription and rebuilds its traffic and expiry labels.
        /// </summary>
        private static void ParseSubscriptionUserInfo(SubscriptionItem sub, string headerValue)
        {
            // A missing header or subscription leaves every field and label as it was.
            if (string.IsNullOrEmpty(headerValue) || sub == null) return;
            try
            {
                string[] segments = headerValue.Split(';');
                foreach (string seg in segments)
                {
                    // Segments without exactly one '=' are skipped, so unknown or malformed parts
                    // do not stop the rest from being read.
                    string[] kv = seg.Trim().Split('=');
                    if (kv.Length == 2)
                    {
                        // Key matching ignores case and surrounding spaces.
                        string key = kv[0].Trim().ToLowerInvariant();
                        long val = 0;
                        // A value that fails to parse is stored as 0, because TryParse sets its
                        // out value to 0 on failure.
                        long.TryParse(kv[1].Trim(), out val);
                        if (key == "upload") sub.UploadBytes = val;
                        else if (key == "download") sub.DownloadBytes = val;
                        else if (key == "total") sub.TotalBytes = val;
                        else if (key == "expire") sub.ExpireTimestamp = val;
                    }
                }
                // Keys absent from the header keep their earlier values, so the used total can mix
                // old and new figures.
                sub.UsedBytes = sub.UploadBytes + sub.DownloadBytes;
                if (sub.TotalBytes > 0)
                {
                    // The percentage is clamped to 0–100. For example, 5 GB used of a 20 GB quota
                    // gives 25.
                    sub.UsagePercent = Math.Min(100.0, Math.Max(0.0, (double)sub.UsedBytes / sub.TotalBytes * 100.0));
                    sub.TrafficLabel = string.Format("{0} / {1}", FormatBytes(sub.UsedBytes), FormatBytes(sub.TotalBytes));
                }
                else if (sub.UsedBytes > 0)
                {
                    // With no quota but some traffic, the label shows usage only and the bar stays
                    // empty.
                    sub.TrafficLabel = string.Format("{0} Used (Unlimited)", FormatBytes(sub.UsedBytes));
                    sub.UsagePercent = 0;
                }
                // When total and used are both zero, the traffic label is left unchanged and the
                // card falls back to "Active • Unlimited".
                sub.ExpiryLabel = FormatExpiry(sub.ExpireTimestamp);
            }
            catch { }
        }

        private void PromptAddSubscription()
        {
            Window w = new Window { Width = 460, Height = 290, WindowStyle = WindowStyle.None, AllowsTransparency = true, Background = Brushes.Transparent, WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = this, ShowInTaskbar = false };
            Border b = new Border { CornerRadius = new CornerRadius(16), Background = Brushes.White, BorderBrush = new SolidColorBrush(Color.FromRgb(203, 213, 225)), BorderThickness = new Thickness(1.5), Padding = new Thickness(22) };
            StackPanel sp = new StackPanel();
            sp.Children.Add(new TextBlock { Text = "Add Subscription Feed", FontSize = 16, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(Color.FromRgb(30, 41, 59)), Margin = new Thickness(0, 0, 0, 14) });
            sp.Children.Add(new TextBlock { Text = "Subscription Name / Remark (Optional):", FontSize = 11.5, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)), Margin = new Thickness(0, 0, 0, 4) });
            // The default name is numbered from the current count, so it can repeat a name left
            // behind after a deletion.
            TextBox txtName = new TextBox { Height = 34, Text = "Subscription " + (_subscriptions.Count + 1), Background = new SolidColorBrush(Color.FromRgb(248, 250, 252)), Foreground = new SolidColorBrush(Color.FromRgb(30, 41, 59)), BorderBrush = new SolidColorBrush(Color.FromRgb(203, 213, 225)), BorderThickness = new Thickness(1), FontSize = 12, Padding = new Thickness(8, 6, 8, 6), VerticalContentAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 0, 10) };
            sp.Children.Add(txtName);
            sp.Children.Add(new TextBlock { Text = "Subscription Feed URL:", FontSize = 11.5, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)), Margin = new Thickness(0, 0, 0, 4) });
            TextBox txtUrl = new TextBox { Height = 34, Background = new SolidColorBrush(Color.FromRgb(248, 250, 252)), Foreground = new SolidColorBrush(Color.FromRgb(30, 41, 59)), BorderBrush = new SolidColorBrush(Color.FromRgb(203, 213, 225)), BorderThickness = new Thickness(1), FontSize = 12, Padding = new Thickness(8, 6, 8, 6), VerticalContentAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 0, 16) };
            sp.Children.Add(txtUrl);
            StackPanel pActions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            Button btnCancel = CreateActionButton("Cancel", Color.FromRgb(148, 163, 184), 80, 32);
            btnCancel.Click += (s, e) => w.Close();
            pActions.Children.Add(btnCancel);
            Button btnAdd = CreateActionButton("Add & Sync", ThemeManager.PrimaryPurple, 110, 32);
            btnAdd.Click += (s, e) =>
            {
                string u = txtUrl.Text.Trim();
                string n = txtName.Text.Trim();
                // A blank name gets the same numbered default, so a subscription always has a
                // name.
                if (string.IsNullOrEmpty(n)) n = "Subscription " + (_subscriptions.Count + 1);
                // With an empty URL nothing happens and the dialog stays open.
                if (!string.IsNullOrEmpty(u))
                {
                    SubscriptionItem sub = new SubscriptionItem() { Name = n, Url = u };
                    // The steps run in this order: store and save the feed, close the dialog,
                    // redraw the list, then sync, so the new card is already shown when the sync
                    // starts.
                    _subscriptions.Add(sub);
                    SaveSubs();
                    w.Close();
                    RefreshSubsList();
                    SyncSubscription(sub);
                }
            };
            pActions.Children.Add(btnAdd);
            sp.Children.Add(pActions);
            b.Child = sp;
            w.Content = b;
            // ShowDialog blocks until one of the buttons closes the window.
            w.ShowDialog();
        }

        /// <summary>
        /// Rebuilds every card from scratch; call it after any change to the subscriptions or to
        /// their linked configs.
        /// </summary>
        private void RefreshSubsList()
        {
            _spSubsList.Children.Clear();

            // An empty list gets a single hint card instead of an empty panel.
            if (_subscriptions.Count == 0)
            {
                Border empty = CreateCard(new Thickness(0, 10, 0, 0));
                TextBlock emptyText = new TextBlock { Text = "No subscriptions added yet.\nTap 'Add Subscription' below to import your configs feed.", Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)), TextAlignment = TextAlignment.Center, FontSize = 12, Margin = new Thickness(24) };
                empty.Child = emptyText;
                _spSubsList.Children.Add(empty);
                return;
            }

            foreach (SubscriptionItem sub in _subscriptions)
            {
                Border card = CreateCard(new Thickness(0, 0, 0, 12));
                StackPanel sp = new StackPanel { Margin = new Thickness(16) };
                
                Grid headerRow = new Grid();
                headerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                headerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                headerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                Border iconPill = new Border { Width = 40, Height = 40, CornerRadius = new CornerRadius(20), Background = new SolidColorBrush(Color.FromRgb(224, 242, 254)), Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
                iconPill.Child = new TextBlock { Text = "📡", FontSize = 16, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
                Grid.SetColumn(iconPill, 0);
                headerRow.Children.Add(iconPill);

                StackPanel titleBox = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                TextBlock nameText = new TextBlock { Text = sub.Name, FontSize = 14, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(Color.FromRgb(30, 41, 59)) };
                TextBlock urlText = new TextBlock { Text = sub.Url, FontSize = 10.5, Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)), TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 2, 0, 0) };
                titleBox.Children.Add(nameText);
                titleBox.Children.Add(urlText);
                Grid.SetColumn(titleBox, 1);
                headerRow.Children.Add(titleBox);

                StackPanel actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                Button btnRefresh = CreateSmallBtn("🔄", ThemeManager.PrimaryPurple);
                // Each card's handlers capture that card's own subscription, because the foreach
                // variable is a fresh copy on every iteration.
                btnRefresh.Click += (s, e) => SyncSubscription(sub);
                actions.Children.Add(btnRefresh);

                Button btnDel = CreateSmallBtn("✕", Color.FromRgb(239, 68, 68));
                btnDel.Click += (s, e) => 
                {
                    _subscriptions.Remove(sub);
                    // Deleting a feed also drops every config it supplied, matched by subscription
                    // id, so both stores are saved and both lists redrawn.
                    _configs.RemoveAll(c => c.SubscriptionId == sub.Id);
                    SaveSubs();
                    SaveConfigs();
                    RefreshSubsList();
                    RefreshConfigsList();
                };
                actions.Children.Add(btnDel);
                Grid.SetColumn(actions, 2);
                headerRow.Children.Add(actions);
                sp.Children.Add(headerRow);

                // Render Subscription-User-Info Quota Usage Bar Box
                Border quotaBox = new Border
                {
                    CornerRadius = new CornerRadius(10),
                    Background = new SolidColorBrush(Color.FromRgb(248, 250, 252)),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
                    BorderThickness = new Thickness(1),
                    Padding = new Thickness(12, 10, 12, 10),
                    Margin = new Thickness(0, 12, 0, 10)
                };
                StackPanel quotaPanel = new StackPanel();
                
                Grid qRow = new Grid();
                qRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                qRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                
                StackPanel qLeft = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                qLeft.Children.Add(new TextBlock { Text = "◯ ", FontSize = 12, Foreground = new SolidColorBrush(Color.FromRgb(6, 182, 212)) });
                // Falls back to "Active • Unlimited" when parsing never set a traffic label.
                qLeft.Children.Add(new TextBlock { Text = string.IsNullOrEmpty(sub.TrafficLabel) ? "Active • Unlimited" : sub.TrafficLabel, FontSize = 12, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(Color.FromRgb(30, 41, 59)) });
                Grid.SetColumn(qLeft, 0);
                qRow.Children.Add(qLeft);
                
                StackPanel qRight = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                qRight.Children.Add(new TextBlock { Text = "🕒 ", FontSize = 11, Foreground = new SolidColorBrush(Color.FromRgb(245, 158, 11)) });
                qRight.Children.Add(new TextBlock { Text = string.IsNullOrEmpty(sub.ExpiryLabel) ? "No Expiry / Lifetime" : sub.ExpiryLabel, FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(Color.FromRgb(245, 158, 11)) });
                Grid.SetColumn(qRight, 1);
                qRow.Children.Add(qRight);
                quotaPanel.Children.Add(qRow);
                
                Border barBg = new Border
                {
                    Height = 6,
                    CornerRadius = new CornerRadius(3),
                    Background = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
                    Margin = new Thickness(0, 8, 0, 4)
                };
                // The percentage is clamped again here because the stored value may not have come
                // from the parser.
                double capped = Math.Min(100.0, Math.Max(0.0, sub.UsagePercent));
                Border barFg = new Border
                {
                    Height = 6,
                    CornerRadius = new CornerRadius(3),
                    Background = new SolidColorBrush(capped > 85 ? Color.FromRgb(239, 68, 68) : (capped > 65 ? Color.FromRgb(245, 158, 11) : Color.FromRgb(34, 197, 94))),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Width = Math.Max(4, (capped / 100.0) * 160)
                };
                barBg.Child = barFg;
                // The fill follows the track's width once it is laid out, as the card stretches.
                barBg.SizeChanged += (s, e) => barFg.Width = Math.Max(4, (capped / 100.0) * barBg.ActualWidth);
                quotaPanel.Children.Add(barBg);
                
                TextBlock qFoot = new TextBlock
                {
                    Text = sub.TotalBytes > 0 ? string.Format("{0:0.#}% Used", capped) : "Unlimited Traffic",
                    FontSize = 10,
                    Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)),
                    HorizontalAlignment = HorizontalAlignment.Right
                };
                quotaPanel.Children.Add(qFoot);
                quotaBox.Child = quotaPanel;
                sp.Children.Add(quotaBox);

                // Config count and updated time
                Grid countRow = new Grid();
                countRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                countRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                // The config count is recomputed from the shared config list on every redraw, so
                // it follows syncs and deletions.
                List<VpnConfig> linked = _configs.FindAll(c => c.SubscriptionId == sub.Id);
                TextBlock countText = new TextBlock { Text = string.Format("🗄\uFE0F {0} Configs included", linked.Count), FontSize = 11, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(Color.FromRgb(30, 41, 59)) };
                Grid.SetColumn(countText, 0);
                countRow.Children.Add(countText);
                TextBlock updatedText = new TextBlock { Text = "Updated " + sub.LastUpdated, FontSize = 10, Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184)) };
                Grid.SetColumn(updatedText, 1);
                countRow.Children.Add(updatedText);
                sp.Children.Add(countRow);
                
                // A feed with no linked configs gets a hint pointing to the refresh button.
                if (linked.Count == 0)
                {
                    TextBlock hint = new TextBlock { Text = "No configs loaded yet. Tap Refresh above to fetch.", FontSize = 11, Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)), Margin = new Thickness(0, 6, 0, 0) };
                    sp.Children.Add(hint);
                }

                card.Child = sp;
                _spSubsList.Children.Add(card);
            }
        }
    }
}
