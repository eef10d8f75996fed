/*
 * Turns V2Box JSON exports into VpnConfig entries. DecodeV2Box reads a wrapper holding base64
 * nonce, tag and ciphertext. It picks an AES key, the SHA-256 of the password when the export is
 * marked protected and the UTF-8 bytes of StaticKey otherwise, and decrypts through DecryptAesGcm,
 * which calls Windows CNG in bcrypt.dll directly. Each decrypted config becomes a URI, taken from
 * the "raws" map by id or rebuilt by ReconstructV2BoxUri, and ConfigParser.ParseSingle then parses
 * it. Failures shorten or empty the result list instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows;

namespace GarraLio
{
    public static class V2BoxCrypto
    {
        // Hardcoded default static key
        private const string StaticKey = "PLACEHOLDER_V2BOX_STATIC_KEY_32B";

        /// <summary>
        /// Each CNG function returns an NTSTATUS where 0 means success, which is what DecryptAesGcm
        /// tests after every call.
        /// </summary>
        [DllImport("bcrypt.dll", CharSet = CharSet.Unicode)]
        private static extern int BCryptOpenAlgorithmProvider(out IntPtr phAlgorithm, [MarshalAs(UnmanagedType.LPWStr)] string pszAlgId, [MarshalAs(UnmanagedType.LPWStr)] string pszImplementation, uint dwFlags);

        [DllImport("bcrypt.dll")]
        private static extern int BCryptCloseAlgorithmProvider(IntPtr hAlgorithm, uint dwFlags);

        [DllImport("bcrypt.dll", CharSet = CharSet.Unicode)]
        private static extern int BCryptSetProperty(IntPtr hObject, [MarshalAs(UnmanagedType.LPWStr)] string pszProperty, byte[] pbInput, int cbInput, uint dwFlags);

        [DllImport("bcrypt.dll")]
        private static extern int BCryptGenerateSymmetricKey(IntPtr hAlgorithm, out IntPtr phKey, IntPtr pbKeyObject, int cbKeyObject, byte[] pbSecret, int cbSecret, uint dwFlags);

        [DllImport("bcrypt.dll")]
        private static extern int BCryptDestroyKey(IntPtr hKey);

        /// <summary>
        /// For GCM the IV argument is passed as null, because the nonce travels in the mode-info
        /// structure instead.
        /// </summary>
        [DllImport("bcrypt.dll", EntryPoint = "BCryptDecrypt")]
        private static extern int BCryptDecrypt(IntPtr hKey, byte[] pbInput, int cbInput, IntPtr pPaddingInfo, [In, Out] byte[] pbIV, int cbIV, byte[] pbOutput, int cbOutput, out int pcbResult, uint dwFlags);
        
        [DllImport("bcrypt.dll", EntryPoint = "BCryptEncrypt")]
        private static extern int BCryptEncrypt(IntPtr hKey, byte[] pbInput, int cbInput, IntPtr pPaddingInfo, [In, Out] byte[] pbIV, int cbIV, byte[] pbOutput, int cbOutput, out int pcbResult, uint dwFlags);

        /// <summary>
        /// Managed mirror of the native authenticated-cipher info structure. It is copied with
        /// StructureToPtr, so field order, types and sequential layout must match the native
        /// definition.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct BCRYPT_AUTHENTICATED_CIPHER_MODE_INFO
        {
            public int cbSize;
            public uint dwInfoVersion;
            public IntPtr pbNonce;
            public int cbNonce;
            public IntPtr pbAuthData;
            public int cbAuthData;
            public IntPtr pbTag;
            public int cbTag;
            public IntPtr pbMacContext;
            public int cbMacContext;
            public int cbAAD;
            public long cbData;
            public uint dwFlags;
        }

        /// <summary>
        /// AES-GCM decryption through bcrypt.dll
        /// </summary>
        public static byte[] DecryptAesGcm(byte[] key, byte[] nonce, byte[] tag, byte[] ciphertext)
        {
            IntPtr hAlg = IntPtr.Zero;
            IntPtr hKey = IntPtr.Zero;
            // Nonce and tag are pinned so the addresses stored in the mode-info structure stay
            // valid while the native call reads them; the finally block releases them.
            GCHandle nonceHandle = GCHandle.Alloc(nonce, GCHandleType.Pinned);
            GCHandle tagHandle = GCHandle.Alloc(tag, GCHandleType.Pinned);
            IntPtr pModeInfo = IntPtr.Zero;

            try
            {
                // Any nonzero status returns null at once, and the finally block releases whatever
                // handles already exist.
                int status = BCryptOpenAlgorithmProvider(out hAlg, "AES", null, 0);
                if (status != 0) return null;

                // CNG expects a null-terminated UTF-16 string here, hence Encoding.Unicode and the
                // explicit terminator included in the length.
                byte[] modeGcm = Encoding.Unicode.GetBytes("ChainingModeGCM" + "\0");
                status = BCryptSetProperty(hAlg, "ChainingMode", modeGcm, modeGcm.Length, 0);
                if (status != 0) return null;

                // Key length selects AES-128, 192 or 256 and must be 16, 24 or 32 bytes; a SHA-256
                // password hash is always 32.
                status = BCryptGenerateSymmetricKey(hAlg, out hKey, IntPtr.Zero, 0, key, key.Length, 0);
                if (status != 0) return null;

                var authInfo = new BCRYPT_AUTHENTICATED_CIPHER_MODE_INFO();
                authInfo.cbSize = Marshal.SizeOf(authInfo);
                authInfo.dwInfoVersion = 1;
                authInfo.pbNonce = nonceHandle.AddrOfPinnedObject();
                authInfo.cbNonce = nonce.Length;
                // The tag is an input: CNG compares it with the computed tag and fails the call on
                // mismatch, so a wrong key or altered data ends in null.
                authInfo.pbTag = tagHandle.AddrOfPinnedObject();
                authInfo.cbTag = tag.Length;

                // The structure is copied into unmanaged memory because BCryptDecrypt takes a
                // pointer to it; the copy is freed in finally.
                pModeInfo = Marshal.AllocHGlobal(authInfo.cbSize);
                Marshal.StructureToPtr(authInfo, pModeInfo, false);

                // GCM adds no padding, so plaintext has the same length as the ciphertext.
                byte[] plaintext = new byte[ciphertext.Length];
                int cbResult = 0;

                status = BCryptDecrypt(hKey, ciphertext, ciphertext.Length, pModeInfo, null, 0, plaintext, plaintext.Length, out cbResult, 0);
                if (status != 0) return null;

                return plaintext;
            }
            catch
            {
                // Managed exceptions also map to null, so callers see one failure signal.
                return null;
            }
            finally
            {
                // Cleanup frees the unmanaged block and pins, then destroys the key before closing
                // its algorithm provider.
                if (pModeInfo != IntPtr.Zero) Marshal.FreeHGlobal(pModeInfo);
                if (nonceHandle.IsAllocated) nonceHandle.Free();
                if (tagHandle.IsAllocated) tagHandle.Free();
                if (hKey != IntPtr.Zero) BCryptDestroyKey(hKey);
                if (hAlg != IntPtr.Zero) BCryptCloseAlgorithmProvider(hAlg, 0);
            }
        }

        public static List<VpnConfig> DecodeV2Box(string jsonText, string subId = null, string password = null)
        {
            var results = new List<VpnConfig>();
            // Any exception is swallowed below, and configs already added before the failure stay
            // in the returned list.
            try
            {
                var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                var wrapper = serializer.Deserialize<Dictionary<string, object>>(jsonText.Trim());

                // Text that is not a V2Box export returns an empty list rather than throwing.
                if (wrapper == null || !wrapper.ContainsKey("magic") || Convert.ToString(wrapper["magic"]) != "v2box_export")
                    return results;

                // A missing flag means the export is treated as unprotected.
                bool isPasswordProtected = wrapper.ContainsKey("isPasswordProtected") && Convert.ToBoolean(wrapper["isPasswordProtected"]);
                // A missing nonce, tag or ciphertext key throws, and the catch turns that into the
                // list gathered so far, here empty.
                byte[] nonce = Convert.FromBase64String(Convert.ToString(wrapper["nonce"]));
                byte[] tag = Convert.FromBase64String(Convert.ToString(wrapper["tag"]));
                byte[] ciphertext = Convert.FromBase64String(Convert.ToString(wrapper["ciphertext"]));

                byte[] aesKey;
                if (isPasswordProtected)
                {
                    // A protected export without a password yields nothing. The password is hashed
                    // untrimmed, so surrounding spaces change the key.
                    if (string.IsNullOrEmpty(password)) return results;
                    using (var sha256 = SHA256.Create())
                        aesKey = sha256.ComputeHash(Encoding.UTF8.GetBytes(password));
                }
                else
                {
                    aesKey = Encoding.UTF8.GetBytes(StaticKey);
                }

                // Null covers CNG errors and tag mismatches alike.
                byte[] plainBytes = DecryptAesGcm(aesKey, nonce, tag, ciphertext);
                if (plainBytes == null) return results;

                string plainJson = Encoding.UTF8.GetString(plainBytes);
                var innerDict = serializer.Deserialize<Dictionary<string, object>>(plainJson);
                if (innerDict == null) return results;

                // "raws" maps a config id to a stored share URI, which is preferred over
                // rebuilding one from fields.
                var rawsDict = innerDict.ContainsKey("raws") ? innerDict["raws"] as Dictionary<string, object> : null;

                // Entries that are not dictionaries are skipped.
                if (innerDict.ContainsKey("configs") && innerDict["configs"] is System.Collections.IEnumerable configsObj)
                {
                    foreach (object configObj in configsObj)
                    {
                        if (configObj is Dictionary<string, object> configDict)
                        {
                            // A missing id becomes an empty string, which then looks up the "" key
                            // in raws.
                            string id = configDict.ContainsKey("id") ? Convert.ToString(configDict["id"]) : "";
                            string uri = rawsDict != null && rawsDict.ContainsKey(id) ? Convert.ToString(rawsDict[id]) : null;

                            if (string.IsNullOrEmpty(uri))
                            {
                                uri = ReconstructV2BoxUri(configDict);
                            }

                            if (!string.IsNullOrEmpty(uri))
                            {
                                // URIs that ParseSingle rejects are dropped without notice.
                                var cfg = ConfigParser.ParseSingle(uri);
                                if (cfg != null)
                                {
                                    // Every entry is labelled V2Ray whatever its protocol and
                                    // given the caller's subscription id, which may be null.
                                    cfg.Category = "V2Ray";
                                    cfg.SubscriptionId = subId;
                                    results.Add(cfg);
                                }
                            }
                        }
                    }
                }
            }
            catch { }
            return results;
        }

        /// <summary>
        /// Builds a vless or trojan URI from exported fields, accepting either the type name or the
        /// numeric codes 5 and 4. Missing fields fall back to port 443, tcp and security none. Only
        /// the trojan password, path, host and the remarks fragment are percent-escaped.
        /// </summary>
        private static string ReconstructV2BoxUri(Dictionary<string, object> m)
        {
            string type = (m.ContainsKey("configType") ? Convert.ToString(m["configType"]) : "").ToUpperInvariant();
            string remarks = m.ContainsKey("remarks") ? Convert.ToString(m["remarks"]) : "V2Box Server";
            string address = m.ContainsKey("server") ? Convert.ToString(m["server"]) : "";
            string port = m.ContainsKey("serverPort") ? Convert.ToString(m["serverPort"]) : "443";
            string id = m.ContainsKey("password") ? Convert.ToString(m["password"]) : "";
            string network = m.ContainsKey("network") ? Convert.ToString(m["network"]) : "tcp";
            string security = m.ContainsKey("security") ? Convert.ToString(m["security"]) : "none";
            string sni = m.ContainsKey("sni") ? Convert.ToString(m["sni"]) : "";
            string pbk = m.ContainsKey("publicKey") ? Convert.ToString(m["publicKey"]) : "";
            string sid = m.ContainsKey("shortId") ? Convert.ToString(m["shortId"]) : "";
            string fp = m.ContainsKey("fingerPrint") ? Convert.ToString(m["fingerPrint"]) : "";
            string flow = m.ContainsKey("flow") ? Convert.ToString(m["flow"]) : "";
            string path = m.ContainsKey("path") ? Convert.ToString(m["path"]) : "";
            string hostStr = m.ContainsKey("host") ? Convert.ToString(m["host"]) : "";

            if (type == "VLESS" || type == "5")
            {
                string q = $"type={network}&security={security}";
                if (!string.IsNullOrEmpty(sni)) q += $"&sni={sni}";
                if (!string.IsNullOrEmpty(pbk)) q += $"&pbk={pbk}";
                if (!string.IsNullOrEmpty(sid)) q += $"&sid={sid}";
                if (!string.IsNullOrEmpty(fp)) q += $"&fp={fp}";
                if (!string.IsNullOrEmpty(flow)) q += $"&flow={flow}";
                if (!string.IsNullOrEmpty(path)) q += $"&path={Uri.EscapeDataString(path)}";
                if (!string.IsNullOrEmpty(hostStr)) q += $"&host={Uri.EscapeDataString(hostStr)}";
                // The vless id goes in unescaped, while the remarks become the percent-escaped
                // fragment.
                return $"vless://{id}@{address}:{port}?{q}#{Uri.EscapeDataString(remarks)}";
            }
            else if (type == "TROJAN" || type == "4")
            {
                string q = $"type={network}&security={security}";
                if (!string.IsNullOrEmpty(sni)) q += $"&sni={sni}";
                if (!string.IsNullOrEmpty(path)) q += $"&path={Uri.EscapeDataString(path)}";
                if (!string.IsNullOrEmpty(hostStr)) q += $"&host={Uri.EscapeDataString(hostStr)}";
                return $"trojan://{Uri.EscapeDataString(id)}@{address}:{port}?{q}#{Uri.EscapeDataString(remarks)}";
            }
            // Other types give an empty string, which DecodeV2Box treats as no URI and skips.
            return "";
        }
    }
}
