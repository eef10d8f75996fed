using System.Collections.Generic;
using System.Text;
using System.Web.Script.Serialization;

namespace GarraLio
{
    public static class NitroFormat
    {
        /// <summary>
        /// Stripped from the front of text input in Import before JSON parsing; the binary checks
        /// look for the bytes NITRO3 instead.
        /// </summary>
        public const string MagicHeader = "NITRO1";
        public const string SchemePrefix = "nitro://";

        /// <summary>
        /// Builds the password from cryptographically random bytes, one byte per output character.
        /// A length of 0 gives an empty string.
        /// </summary>
        public static string GenerateRandomPassword(int length = 8)
        {
            byte[] randomData = new byte[length];
            using (var rng = new System.Security.Cryptography.RNGCryptoServiceProvider())
            {
                rng.GetBytes(randomData);
            }
            StringBuilder res = new StringBuilder(length);
            string chars = "ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnopqrstuvwxyz23456789";
            for (int i = 0; i < length; i++)
            {
                // Each byte is reduced modulo 57 to pick a symbol; for example, byte 200 gives 200
                // % 57 = 29, which is 'f'.
                res.Append(chars[randomData[i] % chars.Length]);
            }
            return res.ToString();
        }

        // ── Exporting and Encryption ────────────────────────────────────────────
        public static byte[] ExportToNitroBytes(List<VpnConfig> configs, NitroExportOptions options)
        {
            var root = new Dictionary<string, object>();
            // Bundle-level metadata: a format number, a version string, the export time in Unix
            // seconds and the item count.
            root["nitro"] = 3;
            root["version"] = "3.0.4";
            root["exportedAt"] = System.DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            root["count"] = configs.Count;
            // Name precedence is the custom name, then the sole config's name, then a fixed label;
            // an empty list without a custom name also gets the label.
            root["name"] = !string.IsNullOrEmpty(options.CustomName) ? options.CustomName
                         : configs.Count == 1 ? configs[0].Name
                         : "Nitro Bundle";

            var items = new List<object>();
            foreach (var c in configs)
            {
                var item = new Dictionary<string, object>();
                // A custom name renames an item only when exactly one config is exported; with
                // several, each keeps its own name.
                item["name"] = (!string.IsNullOrEmpty(options.CustomName) && configs.Count == 1) ? options.CustomName : c.Name;
                item["protocol"] = c.Protocol;
                item["server"] = c.Server;
                item["port"] = c.Port;
                item["rawUrl"] = c.RawUrl;
                item["category"] = "Nitro";
                // A non-empty option message overrides every item's own message; a null item
                // message becomes an empty string.
                item["message"] = string.IsNullOrEmpty(options.Message) ? (c.Message ?? "") : options.Message;
                // The lock, expiry, mobile-only and device-target options are copied identically
                // onto every item, not onto the root.
                item["isLocked"] = options.IsLocked;
                item["expiresAt"] = options.ExpiresAt;
                item["mobileOnly"] = options.MobileOnly;
                item["targetDeviceId"] = options.TargetDeviceId ?? "";

                items.Add(item);
            }
            root["configs"] = items;

            // An empty password is passed as null, so the bundle's encryption is decided entirely
            // by NitroCrypto.EncryptBundle.
            return NitroCrypto.EncryptBundle(root, string.IsNullOrEmpty(options.Password) ? null : options.Password);
        }

        public static string ExportToNitroUri(List<VpnConfig> configs, NitroExportOptions options)
        {
            // Calls the full export again, so the bytes are produced afresh on each call.
            byte[] encryptedBundle = ExportToNitroBytes(configs, options);
            string base64 = System.Convert.ToBase64String(encryptedBundle);
            // This label differs from the root "name" for multi-config bundles: it carries the
            // count, e.g. "Nitro Bundle (3)".
            string bundleName = !string.IsNullOrEmpty(options.CustomName) ? options.CustomName
                              : configs.Count == 1 ? configs[0].Name
                              : $"Nitro Bundle ({configs.Count})";
            // The name is escaped so spaces and other reserved characters can't break the
            // fragment; Import discards everything after '#'.
            return SchemePrefix + base64 + "#" + System.Uri.EscapeDataString(bundleName);
        }

        public static string Export(List<VpnConfig> configs, NitroExportOptions options)
        {
            return ExportToNitroUri(configs, options);
        }

        // ── Importing and Decryption ────────────────────────────────────────────
        public static List<VpnConfig> ImportBytes(byte[] fileBytes, string password = null, string currentDeviceId = null)
        {
            var results = new List<VpnConfig>();
            // Null or empty input yields an empty list rather than an exception.
            if (fileBytes == null || fileBytes.Length == 0) return results;

            // Requires at least 8 bytes, but only the first six are compared to NITRO3; a match
            // skips text handling and decrypts directly.
            if (fileBytes.Length >= 8 &&
                fileBytes[0] == 'N' && fileBytes[1] == 'I' && fileBytes[2] == 'T' && fileBytes[3] == 'R' &&
                fileBytes[4] == 'O' && fileBytes[5] == '3')
            {
                var root = NitroCrypto.DecryptBundle(fileBytes, password);
                return ParseBundleDict(root, currentDeviceId);
            }

            // Any other input is taken as UTF-8 text and goes through the string import.
            string str = Encoding.UTF8.GetString(fileBytes);
            return Import(str, password, currentDeviceId);
        }

        public static List<VpnConfig> Import(string data, string password = null, string currentDeviceId = null)
        {
            var results = new List<VpnConfig>();
            if (string.IsNullOrEmpty(data)) return results;

            string trimmed = data.Trim();
            
            // Base64 decode if prefixed
            if (trimmed.StartsWith(SchemePrefix, System.StringComparison.OrdinalIgnoreCase))
            {
                // The fragment after '#' is only a display label and is cut off before decoding.
                trimmed = trimmed.Substring(SchemePrefix.Length).Trim();
                if (trimmed.Contains("#"))
                {
                    trimmed = trimmed.Substring(0, trimmed.IndexOf('#'));
                }

                // Invalid base64 here throws a FormatException to the caller; it isn't caught.
                byte[] decodedBytes = System.Convert.FromBase64String(trimmed);
                // Check if decoded is NITRO3
                if (decodedBytes.Length >= 8 &&
                    decodedBytes[0] == 'N' && decodedBytes[1] == 'I' && decodedBytes[2] == 'T' && decodedBytes[3] == 'R' &&
                    decodedBytes[4] == 'O' && decodedBytes[5] == '3')
                {
                    var root = NitroCrypto.DecryptBundle(decodedBytes, password);
                    return ParseBundleDict(root, currentDeviceId);
                }
                else
                {
                    // A decoded link that isn't NITRO3 binary is treated as JSON text and
                    // continues through the text path below.
                    trimmed = Encoding.UTF8.GetString(decodedBytes);
                }
            }

            if (trimmed.StartsWith(MagicHeader))
            {
                trimmed = trimmed.Substring(MagicHeader.Length).Trim();
            }

            // MaxJsonLength is raised to int.MaxValue so large bundles aren't rejected by the
            // serializer's default size limit.
            var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            Dictionary<string, object> bundle = null;
            try
            {
                // Malformed JSON is swallowed, leaving bundle null, so the method returns an empty
                // list instead of throwing.
                bundle = serializer.Deserialize<Dictionary<string, object>>(trimmed);
            }
            catch { }

            // Only objects carrying a "nitro" key count as bundles; other valid JSON also gives an
            // empty list.
            if (bundle == null || !bundle.ContainsKey("nitro"))
            {
                return results;
            }

            return ParseBundleDict(bundle, currentDeviceId, password);
        }

        public static List<VpnConfig> ParseBundleDict(Dictionary<string, object> root, string currentDeviceId = null, string password = null)
        {
            var results = new List<VpnConfig>();
            if (root == null) return results;

            // Entries come from one of two shapes: a plain "configs" array, or an "encrypted" root
            // with base64 "salt", "iv" and "ciphertext" fields. A plain array wins when both are
            // present.
            List<object> configsRaw = null;

            // Check encryption
            if (root.ContainsKey("configs") && root["configs"] is System.Collections.IEnumerable)
            {
                configsRaw = new List<object>();
                foreach (object o in (System.Collections.IEnumerable)root["configs"])
                {
                    configsRaw.Add(o);
                }
            }
            else if (root.ContainsKey("encrypted") && System.Convert.ToBoolean(root["encrypted"]))
            {
                if (string.IsNullOrEmpty(password))
                {
                    // Callers can match this exact message to prompt for a password and retry.
                    throw new System.InvalidOperationException("PASSWORD_REQUIRED");
                }
                // AES decryption
                byte[] salt = System.Convert.FromBase64String(root["salt"].ToString());
                byte[] iv = System.Convert.FromBase64String(root["iv"].ToString());
                byte[] ciphertext = System.Convert.FromBase64String(root["ciphertext"].ToString());
                
                // A 32-byte result is used as the AES key, so decryption runs AES-256 in CBC mode
                // with PKCS7 padding.
                byte[] key = NpvsDecoder.Pbkdf2HmacSha256(password, salt, 10000, 32);
                byte[] decryptedBytes;
                
                using (var aes = System.Security.Cryptography.Aes.Create())
                {
                    aes.Key = key;
                    aes.IV = iv;
                    aes.Mode = System.Security.Cryptography.CipherMode.CBC;
                    aes.Padding = System.Security.Cryptography.PaddingMode.PKCS7;
                    
                    using (var decryptor = aes.CreateDecryptor())
                    {
                        // A wrong password usually fails here with a CryptographicException from
                        // the padding check.
                        decryptedBytes = decryptor.TransformFinalBlock(ciphertext, 0, ciphertext.Length);
                    }
                }
                
                string configsJson = System.Text.Encoding.UTF8.GetString(decryptedBytes);
                var serializer = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                // The decrypted plaintext must be a JSON array of entry objects; it is
                // deserialized with the same size limit as above.
                configsRaw = serializer.Deserialize<List<object>>(configsJson);
            }

            if (configsRaw == null) return results;

            // Computed once before the loop. When no device id is passed, the local DeviceSecurity
            // id is fetched even if no entry targets a device.
            string activeDevId = !string.IsNullOrEmpty(currentDeviceId) ? currentDeviceId : DeviceSecurity.GetDeviceId();

            foreach (var item in configsRaw)
            {
                // Entries that are not JSON objects are skipped silently.
                if (!(item is Dictionary<string, object> d)) continue;

                // Device restriction validation
                if (d.ContainsKey("targetDeviceId") && d["targetDeviceId"] != null)
                {
                    string targetId = d["targetDeviceId"].ToString().Trim();
                    // An empty target means unrestricted; otherwise the comparison ignores
                    // surrounding spaces and letter case.
                    if (!string.IsNullOrEmpty(targetId) && !string.Equals(targetId, activeDevId, System.StringComparison.OrdinalIgnoreCase))
                    {
                        // A single mismatching entry aborts the whole import, discarding entries
                        // already parsed; the message carries the expected id after the colon.
                        throw new System.InvalidOperationException("DEVICE_ID_MISMATCH:" + targetId);
                    }
                }

                long expiresAt = 0;
                if (d.ContainsKey("expiresAt") && d["expiresAt"] != null)
                {
                    // An unparsable value, such as "1.5", leaves expiresAt at 0, the same as a
                    // missing field.
                    long.TryParse(d["expiresAt"].ToString(), out expiresAt);
                }

                var cfg = new VpnConfig();
                // A present key with a null value makes ToString throw; port, lock and mobile-only
                // fields instead become 0 or false through Convert on null.
                if (d.ContainsKey("name")) cfg.Name = d["name"].ToString();
                if (d.ContainsKey("protocol")) cfg.Protocol = d["protocol"].ToString();
                if (d.ContainsKey("server")) cfg.Server = d["server"].ToString();
                if (d.ContainsKey("port")) cfg.Port = System.Convert.ToInt32(d["port"]);
                if (d.ContainsKey("rawUrl")) cfg.RawUrl = d["rawUrl"].ToString();
                // The category is forced to "Nitro" whatever the entry says.
                cfg.Category = "Nitro";
                if (d.ContainsKey("message") && d["message"] != null) cfg.Message = d["message"].ToString();
                if (d.ContainsKey("isLocked")) cfg.IsLocked = System.Convert.ToBoolean(d["isLocked"]);
                cfg.ExpiresAt = expiresAt;
                if (d.ContainsKey("mobileOnly")) cfg.MobileOnly = System.Convert.ToBoolean(d["mobileOnly"]);
                if (d.ContainsKey("targetDeviceId") && d["targetDeviceId"] != null)
                {
                    cfg.TargetDeviceId = d["targetDeviceId"].ToString();
                }
                
                // Parse deep properties
                if (!string.IsNullOrEmpty(cfg.RawUrl))
                {
                    // The protocol test is case-sensitive. A successful deep parse replaces cfg,
                    // so server, port and other details come from the parser, while name and
                    // restriction fields are copied back from the entry.
                    if (cfg.Protocol == "OpenVPN")
                    {
                        var parsed = ConfigParser.ParseOpenVpn(cfg.RawUrl, cfg.Name);
                        if (parsed != null)
                        {
                            parsed.Name = cfg.Name;
                            parsed.Category = "Nitro";
                            parsed.Message = cfg.Message;
                            parsed.IsLocked = cfg.IsLocked;
                            parsed.ExpiresAt = cfg.ExpiresAt;
                            parsed.MobileOnly = cfg.MobileOnly;
                            parsed.TargetDeviceId = cfg.TargetDeviceId;
                            cfg = parsed;
                        }
                    }
                    else if (cfg.Protocol == "WireGuard" && (cfg.RawUrl.Contains("[Interface]") || cfg.RawUrl.Contains("[interface]")))
                    {
                        // Only WireGuard text containing an [Interface] header in either casing
                        // takes this path; WireGuard links fall through to the generic branch.
                        var parsed = ConfigParser.ParseWireguardConf(cfg.RawUrl, cfg.Name);
                        if (parsed != null)
                        {
                            parsed.Name = cfg.Name;
                            parsed.Category = "Nitro";
                            parsed.Message = cfg.Message;
                            parsed.IsLocked = cfg.IsLocked;
                            parsed.ExpiresAt = cfg.ExpiresAt;
                            parsed.MobileOnly = cfg.MobileOnly;
                            parsed.TargetDeviceId = cfg.TargetDeviceId;
                            cfg = parsed;
                        }
                    }
                    else if (cfg.RawUrl.Contains("://") || cfg.RawUrl.Trim().StartsWith("{"))
                    {
                        // Used for URL-style links or JSON objects; when any parser returns null,
                        // the shallow cfg built above is kept unchanged.
                        var parsed = ConfigParser.ParseSingle(cfg.RawUrl);
                        if (parsed != null)
                        {
                            parsed.Name = cfg.Name;
                            parsed.Category = "Nitro";
                            parsed.Message = cfg.Message;
                            parsed.IsLocked = cfg.IsLocked;
                            parsed.ExpiresAt = cfg.ExpiresAt;
                            parsed.MobileOnly = cfg.MobileOnly;
                            parsed.TargetDeviceId = cfg.TargetDeviceId;
                            cfg = parsed;
                        }
                    }
                }

                // Each object entry yields exactly one config, so the result preserves the
                // bundle's order.
                results.Add(cfg);
            }

            return results;
        }
    }
}
