using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;

namespace GarraLio
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Exports the configs as a Nitro bundle: a nitro:// link, a .nitro file or the link's QR
        /// code. A locked config is never shared, so it is left out of the bundle.
        /// </summary>
        private void ShowExportDialog(List<VpnConfig> configs)
        {
            // FindAll builds a new list, so the caller's list is untouched and every button below
            // exports only shareable.
            List<VpnConfig> shareable = configs.FindAll(c => !c.IsLocked);
            if (shareable.Count == 0)
            {
                MessageBox.Show("Locked configurations can't be shared or exported.", "GarraLio");
                return;
            }

            StackPanel sp;
            // The title counts only the configs that will be exported.
            Window w = CreateDialog($"📤 Share & Export ({shareable.Count} config(s))", 480, out sp);
            sp.Children.Add(CreateDialogLabel("Bundle Name:"));
            // A single config offers its own name; several get a generic one.
            TextBox txtName = CreateDialogTextBox(shareable.Count == 1 ? shareable[0].Name : "Nitro Bundle");
            sp.Children.Add(txtName);

            sp.Children.Add(CreateDialogLabel("Password (Optional):"));
            Grid passRow = new Grid();
            // The box takes the remaining width; the Auto column fits the Generate button.
            passRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            passRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            TextBox txtPass = CreateDialogTextBox("");
            passRow.Children.Add(txtPass);
            Button btnGen = CreateActionButton("🎲 Generate", Color.FromRgb(99, 102, 241), 100, 32);
            btnGen.VerticalAlignment = VerticalAlignment.Top;
            // A generated password replaces whatever was typed.
            btnGen.Click += (s, e) => txtPass.Text = NitroFormat.GenerateRandomPassword();
            Grid.SetColumn(btnGen, 1);
            passRow.Children.Add(btnGen);
            sp.Children.Add(passRow);

            sp.Children.Add(CreateDialogLabel("Expires After (Days, empty = Never):"));
            TextBox txtDays = CreateDialogTextBox("");
            sp.Children.Add(txtDays);

            CheckBox chkLocked = new CheckBox { Content = "🔒 Locked (recipient can't share it again)", Foreground = ThemeManager.TextPrimary, Margin = new Thickness(0, 0, 0, 6) };
            CheckBox chkMobile = new CheckBox { Content = "📶 Mobile only", Foreground = ThemeManager.TextPrimary, Margin = new Thickness(0, 0, 0, 10) };
            sp.Children.Add(chkLocked);
            sp.Children.Add(chkMobile);

            sp.Children.Add(CreateDialogLabel("Message to the Recipient:"));
            TextBox txtMessage = CreateDialogTextBox("");
            txtMessage.AcceptsReturn = true;
            txtMessage.TextWrapping = TextWrapping.Wrap;
            txtMessage.Height = 56;
            sp.Children.Add(txtMessage);

            sp.Children.Add(CreateDialogLabel("Target Device ID (Optional, from the recipient's Settings page):"));
            TextBox txtDevice = CreateDialogTextBox("");
            sp.Children.Add(txtDevice);

            Image qrImage = new Image { Width = 220, Height = 220, Margin = new Thickness(0, 4, 0, 12), Visibility = Visibility.Collapsed };
            sp.Children.Add(qrImage);

            // Read on each click, so edits made after opening apply and ExpiresAt is computed from
            // the click time.
            Func<NitroExportOptions> readOptions = () =>
            {
                // days * 86400L is computed in long, so large counts don't overflow int; 7 days
                // adds 604800 seconds.
                int days;
                return new NitroExportOptions
                {
                    CustomName = txtName.Text.Trim(),
                    Password = txtPass.Text.Trim(),
                    // Unix seconds, as the config card reads them; no days means no expiry.
                    ExpiresAt = int.TryParse(txtDays.Text.Trim(), out days) && days > 0 ? DateTimeOffset.UtcNow.ToUnixTimeSeconds() + days * 86400L : 0,
                    IsLocked = chkLocked.IsChecked == true,
                    MobileOnly = chkMobile.IsChecked == true,
                    Message = txtMessage.Text.Trim(),
                    TargetDeviceId = txtDevice.Text.Trim()
                };
            };

            StackPanel pActions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            Button btnCopy = CreateActionButton("📋 Copy Link", ThemeManager.PrimaryPurple, 100, 32);
            btnCopy.Click += (s, e) =>
            {
                try
                {
                    Clipboard.SetText(NitroFormat.Export(shareable, readOptions()));
                    MessageBox.Show("Nitro link copied to clipboard!", "GarraLio");
                }
                catch (Exception ex) { MessageBox.Show("Export failed: " + ex.Message, "GarraLio"); }
            };
            pActions.Children.Add(btnCopy);

            Button btnSave = CreateActionButton("💾 Save .nitro", Color.FromRgb(37, 99, 235), 110, 32);
            btnSave.Click += (s, e) =>
            {
                // An empty name falls back to bundle.nitro.
                SaveFileDialog dlg = new SaveFileDialog { Filter = "Nitro Bundle (*.nitro)|*.nitro", FileName = (txtName.Text.Trim().Length > 0 ? txtName.Text.Trim() : "bundle") + ".nitro" };
                if (dlg.ShowDialog() != true) return;
                try
                {
                    // An existing file at the chosen path is replaced.
                    File.WriteAllBytes(dlg.FileName, NitroFormat.ExportToNitroBytes(shareable, readOptions()));
                    MessageBox.Show("Saved " + Path.GetFileName(dlg.FileName), "GarraLio");
                }
                catch (Exception ex) { MessageBox.Show("Export failed: " + ex.Message, "GarraLio"); }
            };
            pActions.Children.Add(btnSave);

            Button btnQr = CreateActionButton("📱 QR Code", Color.FromRgb(22, 163, 74), 96, 32);
            btnQr.Click += (s, e) =>
            {
                try
                {
                    // The bitmap is requested at 440 and shown in a 220 box. The image stays
                    // collapsed until a code succeeds, and each later click replaces it with the
                    // current options.
                    qrImage.Source = QrCodeHelper.GenerateQrBitmap(NitroFormat.Export(shareable, readOptions()), 440);
                    qrImage.Visibility = Visibility.Visible;
                }
                catch (Exception ex) { MessageBox.Show("Export failed: " + ex.Message, "GarraLio"); }
            };
            pActions.Children.Add(btnQr);

            Button btnClose = CreateActionButton("Close", Color.FromRgb(148, 163, 184), 70, 32);
            btnClose.Click += (s, e) => w.Close();
            pActions.Children.Add(btnClose);
            sp.Children.Add(pActions);
            // Modal: this returns only when the dialog is closed.
            w.ShowDialog();
        }

        /// <summary>
        /// Shows one config's link with its QR code, and copies the link or the core JSON.
        /// </summary>
        private void ShowCopyAndQrDialog(VpnConfig c)
        {
            StackPanel sp;
            Window w = CreateDialog("📱 " + ConfigParser.EnsureFlag(c.Name, c.Server), 440, out sp);
            // A missing link becomes an empty string for the text box and the QR code.
            string link = c.RawUrl ?? "";

            TextBox txtLink = CreateDialogTextBox(link);
            // Read-only, yet the text can still be selected and copied by hand.
            txtLink.IsReadOnly = true;
            txtLink.TextWrapping = TextWrapping.Wrap;
            txtLink.Height = 70;
            txtLink.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            sp.Children.Add(txtLink);

            // The code is built once, when the dialog opens, from the same link the Copy button
            // uses.
            sp.Children.Add(new Image { Source = QrCodeHelper.GenerateQrBitmap(link, 440), Width = 240, Height = 240, Margin = new Thickness(0, 4, 0, 14) });

            StackPanel pActions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            Button btnCopy = CreateActionButton("📋 Copy Link", ThemeManager.PrimaryPurple, 100, 32);
            btnCopy.Click += (s, e) =>
            {
                try
                {
                    // SetText can throw when another process holds the clipboard; the message
                    // reports it.
                    Clipboard.SetText(link);
                    MessageBox.Show("Link copied to clipboard!", "GarraLio");
                }
                catch (Exception ex) { MessageBox.Show("Could not copy: " + ex.Message, "GarraLio"); }
            };
            pActions.Children.Add(btnCopy);

            Button btnJson = CreateActionButton("🧾 Copy JSON", Color.FromRgb(37, 99, 235), 104, 32);
            btnJson.Click += (s, e) =>
            {
                try
                {
                    // The JSON is generated at click time, and any error from it is shown instead.
                    Clipboard.SetText(c.GenerateV2RayJson());
                    MessageBox.Show("Core JSON copied to clipboard!", "GarraLio");
                }
                catch (Exception ex) { MessageBox.Show("Could not copy: " + ex.Message, "GarraLio"); }
            };
            pActions.Children.Add(btnJson);

            Button btnClose = CreateActionButton("Close", Color.FromRgb(148, 163, 184), 70, 32);
            btnClose.Click += (s, e) => w.Close();
            pActions.Children.Add(btnClose);
            sp.Children.Add(pActions);
            w.ShowDialog();
        }
    }
}
