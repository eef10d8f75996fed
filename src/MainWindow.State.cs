/*
 * Imports VPN configurations from a file dialog or from dropped files and appends them to the
 * shared _configs list. Each file goes to a decoder chosen by its extension, its leading bytes or
 * markers in its text. After an import the config at the head of the list becomes active if none
 * is, the list view is refreshed, configs are saved and the new configs get a latency test. The
 * multi-select mode works on the same list through each config's IsSelected flag. Each selection
 * change is followed by UpdateSelectToolbar and RefreshConfigsList, so the counts and the rows
 * stay in step.
 */
using System;
using System.IO;
using Microsoft.Win32;
using System.Collections.Generic;
using System.Windows;

namespace GarraLio
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Reads one chosen file and tries the decoders in a fixed order: nitro, then NPVT markers,
        /// then the NPVS header, then the V2Box marker, and finally ConfigParser.ParseAll for plain
        /// text. Any exception that escapes is caught at the end and shown as a read error, and in
        /// that case nothing is added.
        /// </summary>
        private void ImportFile()
        {
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Filter = "VPN & Napsternet Files (*.npvs;*.npv;*.npv4;*.conf;*.ovpn;*.txt;*.json;*.yaml;*.yml)|*.npvs;*.npv;*.npv4;*.conf;*.ovpn;*.txt;*.json;*.yaml;*.yml|All Files (*.*)|*.*";
            if (dlg.ShowDialog() == true)
            {
                try
                {
                    byte[] bytes = File.ReadAllBytes(dlg.FileName);
                    string name = Path.GetFileNameWithoutExtension(dlg.FileName);
                    List<VpnConfig> cfgs = null;

                    string ext = Path.GetExtension(dlg.FileName).ToLowerInvariant();
                    // The whole file is decoded as UTF-8 even when it is binary, so the text
                    // markers can be tested. Binary headers are checked on the raw bytes instead.
                    string strContent = System.Text.Encoding.UTF8.GetString(bytes);
                    // Matches the six ASCII bytes "NITRO3" at the start. Those files go to
                    // ImportBytes, while text-form nitro goes to Import.
                    bool isNitro = bytes.Length >= 8 && bytes[0] == 'N' && bytes[1] == 'I' && bytes[2] == 'T' && bytes[3] == 'R' && bytes[4] == 'O' && bytes[5] == '3';

                    // This branch is tested first, so a text that starts with "NITRO" or contains
                    // "\"nitro\":" is never tried as NPVT, NPVS or V2Box.
                    if (ext == ".nitro" || isNitro || strContent.StartsWith("nitro://") || strContent.Contains("\"nitro\":") || strContent.StartsWith("NITRO"))
                    {
                        // The first attempt passes no password. The decoder reports that one is
                        // needed through its exception message.
                        try {
                            cfgs = isNitro ? NitroFormat.ImportBytes(bytes, null, null) : NitroFormat.Import(strContent, null, null);
                        } catch (Exception ex) {
                            // Detection rests on the message text: "PASSWORD_REQUIRED" may appear
                            // anywhere in it, while "DEVICE_ID_MISMATCH" must be the prefix. If
                            // the prompt returns empty, cfgs stays null and the "No compatible
                            // configs" message follows. An exception from the retry reaches the
                            // outer catch.
                            if (ex.Message.Contains("PASSWORD_REQUIRED"))
                            {
                                string pass = PromptPasswordDialog("Password Protected Nitro Config", "This configuration is encrypted with a password.\nEnter password to decrypt:");
                                if (!string.IsNullOrEmpty(pass)) {
                                    cfgs = isNitro ? NitroFormat.ImportBytes(bytes, pass, null) : NitroFormat.Import(strContent, pass, null);
                                }
                            }
                            else if (ex.Message.StartsWith("DEVICE_ID_MISMATCH"))
                            {
                                MessageBox.Show("This configuration is hardware-bound to another device and cannot be imported on this machine.", "Nitro Device Security");
                                return;
                            }
                            else {
                                // Rethrows the original exception so the outer catch shows its
                                // message as a read error.
                                throw;
                            }
                        }
                    }
                    else if (ext == ".npvt" || strContent.StartsWith("NPVT") || strContent.StartsWith("NPVO") || strContent.StartsWith("NPVTSUB"))
                    {
                        // Any text starting with "NPVTSUB" already starts with "NPVT", so the
                        // third test matches nothing new.
                        cfgs = NpvsDecoder.DecodeNpvt(bytes, null);
                    }
                    else if (bytes.Length >= 5 && bytes[0] == 'N' && bytes[1] == 'P' && bytes[2] == 'V' && bytes[3] == 'S' && bytes[4] == 0x05)
                    {
                        // An empty or cancelled password ends the import with no message. After
                        // decoding with a password, a null or empty result is reported as a wrong
                        // password or a corrupted file.
                        if (NpvsDecoder.NeedsPassword(bytes))
                        {
                            string pass = PromptPasswordDialog("Password Protected Napsternet", "This configuration is locked with a password.\nPlease enter password to decrypt and import:");
                            if (string.IsNullOrEmpty(pass)) return;
                            cfgs = NpvsDecoder.Decode(bytes, null, pass);
                            if (cfgs == null || cfgs.Count == 0)
                            {
                                MessageBox.Show("Incorrect password or corrupted Napsternet configuration.", "GarraLio");
                                return;
                            }
                        }
                        else {
                            // Without a password, a null or empty result falls through to the "No
                            // compatible configs" message.
                            cfgs = NpvsDecoder.Decode(bytes, null, null);
                        }
                    }
                    else if (ext == ".v2box" || strContent.Contains("v2box_export"))
                    {
                        cfgs = V2BoxCrypto.DecodeV2Box(strContent, null, null);
                    }
                    else
                    {
                        // The fallback parser also receives the file name without its extension.
                        cfgs = ConfigParser.ParseAll(strContent, null, name);
                    }

                    if (cfgs != null && cfgs.Count > 0)
                    {
                        foreach (var cfg in cfgs)
                        {
                            _configs.Add(cfg);
                        }
                        // The active config becomes _configs[0], which need not be an imported
                        // one. For example, if the list held A with no active config, importing B
                        // and C makes A active.
                        if (_activeConfig == null && _configs.Count > 0)
                        {
                            SetActiveConfig(_configs[0]);
                        }
                        else
                        {
                            RefreshConfigsList();
                        }
                        SaveConfigs();
                        // Only the configs from this file are latency-tested, not the whole list.
                        AutoPingConfigs(cfgs);
                        MessageBox.Show($"Imported {cfgs.Count} config(s) from file! Running authentic latency test...", "GarraLio");
                    }
                    else
                    {
                        MessageBox.Show("No compatible configs found in selected file.", "GarraLio");
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Error reading file: " + ex.Message, "GarraLio");
                }
            }
        }
        /// <summary>
        /// Each dropped file is decoded on its own, so a failure in one is recorded and does not
        /// stop the others. Detection here is narrower than in ImportFile: there is no nitro
        /// branch, and text markers are checked only when the extension is neither .npvt nor
        /// .v2box. Passwords are asked per file. A cancelled prompt leaves that file with no
        /// configs and keeps it out of the failed list.
        /// </summary>
        private void OnWindowDrop(object sender, System.Windows.DragEventArgs e)
        {
            if (e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop))
            {
                string[] files = (string[])e.Data.GetData(System.Windows.DataFormats.FileDrop);
                List<VpnConfig> importedList = new List<VpnConfig>();
                List<string> failed = new List<string>();

                foreach (string file in files)
                {
                    try
                    {
                        byte[] bytes = File.ReadAllBytes(file);
                        string name = Path.GetFileNameWithoutExtension(file);
                        string ext = Path.GetExtension(file).ToLowerInvariant();

                        List<VpnConfig> cfgs = null;

                        if (bytes.Length >= 5 && bytes[0] == 'N' && bytes[1] == 'P' && bytes[2] == 'V' && bytes[3] == 'S' && bytes[4] == 0x05)
                        {
                            if (NpvsDecoder.NeedsPassword(bytes))
                            {
                                string pass = PromptPasswordDialog("Password Protected Napsternet", $"File '{Path.GetFileName(file)}' is locked with a password.\nPlease enter password:");
                                if (!string.IsNullOrEmpty(pass))
                                {
                                    cfgs = NpvsDecoder.Decode(bytes, null, pass);
                                }
                            }
                            else {
                                cfgs = NpvsDecoder.Decode(bytes, null, null);
                            }
                        }
                        else if (ext == ".npvt")
                        {
                            cfgs = NpvsDecoder.DecodeNpvt(bytes, null);
                        }
                        else if (ext == ".v2box")
                        {
                            string str = System.Text.Encoding.UTF8.GetString(bytes);
                            cfgs = V2BoxCrypto.DecodeV2Box(str, null, null);
                        }
                        else
                        {
                            string str = System.Text.Encoding.UTF8.GetString(bytes);
                            if (str.Contains("v2box_export"))
                            {
                                cfgs = V2BoxCrypto.DecodeV2Box(str, null, null);
                            }
                            else if (str.StartsWith("NPVT") || str.StartsWith("NPVO"))
                            {
                                cfgs = NpvsDecoder.DecodeNpvt(bytes, null);
                            }
                            else
                            {
                                cfgs = ConfigParser.ParseAll(str, null, name);
                            }
                        }

                        // Configs are added to _configs at once, so configs from files read before
                        // a later failure stay imported.
                        if (cfgs != null)
                        {
                            foreach (var cfg in cfgs)
                            {
                                _configs.Add(cfg);
                                importedList.Add(cfg);
                            }
                        }
                    }
                    catch (Exception ex) { failed.Add(Path.GetFileName(file) + ": " + ex.Message); }
                }

                // A file that could not be read or parsed is named, even when the others imported.
                if (failed.Count > 0) MessageBox.Show("These files could not be imported:\n" + string.Join("\n", failed), "GarraLio");

                // With nothing imported, no save, refresh or import message takes place.
                if (importedList.Count > 0)
                {
                    // Same rule as in ImportFile: the config at index 0, old or new, becomes
                    // active only when none is active yet.
                    if (_activeConfig == null && _configs.Count > 0)
                    {
                        SetActiveConfig(_configs[0]);
                    }
                    else
                    {
                        RefreshConfigsList();
                    }
                    SaveConfigs();
                    // importedList gathers the configs from every dropped file, so one latency run
                    // covers them all.
                    AutoPingConfigs(importedList);
                    MessageBox.Show($"Imported {importedList.Count} config(s) via Drag & Drop! Testing latency...", "GarraLio");
                }
            }
        }

        /// <summary>
        /// An empty list returns without asking for confirmation.
        /// </summary>
        private void ClearAllConfigs()
        {
            if (_configs.Count == 0) return;
            if (MessageBox.Show("Are you sure you want to clear all configurations?", "GarraLio", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                _configs.Clear();
                _activeConfig = null;
                // The labels are reset here because no config remains for SetActiveConfig to show.
                _lblActiveServerName.Text = "None selected";
                _lblActiveServerDetails.Text = "Host: -- | Port: --";
                RefreshConfigsList();
                SaveConfigs();
            }
        }

        private void OnWindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // The connection is ended before the three saves, which store configs, subscriptions
            // and settings in that order.
            Disconnect();
            SaveConfigs();
            SaveSubs();
            SaveSettings();
        }

        private void ToggleSelectMode()
        {
            // Leaving select mode clears every IsSelected flag, so old selections do not come back
            // next time. Entering the mode keeps the flags as they are.
            _isSelectMode = !_isSelectMode;
            if (!_isSelectMode)
            {
                foreach (var cfg in _configs)
                {
                    cfg.IsSelected = false;
                }
            }

            if (_barMultiSelect != null)
            {
                _barMultiSelect.Visibility = _isSelectMode ? Visibility.Visible : Visibility.Collapsed;
            }

            UpdateSelectToolbar();
            RefreshConfigsList();
        }

        private void UpdateSelectToolbar()
        {
            // When the label is missing the method returns early, so the delete and share buttons
            // are not updated either.
            if (_lblSelectedCount == null) return;

            // The count is rebuilt by scanning the list on each call, giving text such as "3 of 10
            // selected".
            int count = _configs.FindAll(c => c.IsSelected).Count;
            _lblSelectedCount.Text = $"{count} of {_configs.Count} selected";

            if (_btnDeleteSelected != null)
            {
                _btnDeleteSelected.Content = $"🗑 Delete ({count})";
            }
            if (_btnShareSelected != null)
            {
                _btnShareSelected.Content = $"📤 Share ({count})";
            }
        }

        private void SelectAllConfigs()
        {
            foreach (var cfg in _configs)
            {
                // Select-all marks every config, including those the list view might not show.
                cfg.IsSelected = true;
            }
            UpdateSelectToolbar();
            RefreshConfigsList();
        }

        private void DeselectAllConfigs()
        {
            foreach (var cfg in _configs)
            {
                cfg.IsSelected = false;
            }
            UpdateSelectToolbar();
            RefreshConfigsList();
        }

        private void DeleteSelectedConfigs()
        {
            // The selection is taken before removal. The confirmation count and the active-config
            // check use this snapshot after RemoveAll has emptied the flags' owners from _configs.
            var selected = _configs.FindAll(c => c.IsSelected);
            if (selected.Count == 0)
            {
                MessageBox.Show("Please select at least one configuration to delete.", "GarraLio");
                return;
            }

            if (MessageBox.Show($"Are you sure you want to delete {selected.Count} selected configuration(s)?", "Confirm Bulk Delete", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                _configs.RemoveAll(c => c.IsSelected);
                // When the active config is deleted, the first remaining config takes its place
                // through SetActiveConfig, so the dashboard shows it. With the list now empty the
                // active-server labels are reset as ClearAllConfigs resets them.
                if (_activeConfig != null && selected.Contains(_activeConfig))
                {
                    _activeConfig = _configs.Count > 0 ? _configs[0] : null;
                    if (_activeConfig != null)
                    {
                        SetActiveConfig(_activeConfig);
                    }
                    else
                    {
                        _lblActiveServerName.Text = "None selected";
                        _lblActiveServerDetails.Text = "Host: -- | Port: --";
                    }
                }
                // The save runs only after a confirmed delete, and the toolbar is updated before
                // the list so the counts drop to zero together.
                SaveConfigs();
                UpdateSelectToolbar();
                RefreshConfigsList();
            }
        }

        private void ShareSelectedConfigs()
        {
            // Only the configs that are selected now are passed to the export dialog, and select
            // mode stays on afterwards.
            var selected = _configs.FindAll(c => c.IsSelected);
            if (selected.Count == 0)
            {
                MessageBox.Show("Please select at least one configuration to share.", "GarraLio");
                return;
            }

            ShowExportDialog(selected);
        }
    }
}
