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
    /// <summary>
    /// Reads V2Box export JSON, which holds AES-GCM ciphertext, and turns its server entries into
    /// VpnConfig objects. AES-GCM is done through Windows CNG (bcrypt.dll) because .NET Framework
    /// 4.5 has no managed AES-GCM class.
    /// </summary>
    public static class V2BoxCrypto
    {
        // Hardcoded default static key
        private const string StaticKey = "PLACEHOLDER_V2BOX_STATIC_KEY_32B";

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

        [DllImport("bcrypt.dll", EntryPoint = "BCryptDecrypt")]
        private static extern int BCryptDecrypt(IntPtr hKey, byte[] pbInput, int cbInput, IntPtr pPaddingInfo, [In, Out] byte[] pbIV, int cbIV, byte[] pbOutput, int cbOutput, out int pcbResult, uint dwFlags);
        
        [DllImport("bcrypt.dll", EntryPoint = "BCryptEncrypt")]
        private static extern int BCryptEncrypt(IntPtr hKey, byte[] pbInput, int cbInput, IntPtr pPaddingInfo, [In, Out] byte[] pbIV, int cbIV, byte[] pbOutput, int cbOutput, out int pcbResult, uint dwFlags);

        /// <summary>
        /// The field order and sizes must match the native CNG structure exactly, because it is
        /// copied to unmanaged memory as it stands. Reordering or changing the type of any field
        /// breaks decryption.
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
            // The nonce and tag are pinned because the mode-info struct hands CNG their raw
            // addresses. Moving them during a GC would leave those pointers stale while
            // BCryptDecrypt runs.
            GCHandle nonceHandle = GCHandle.Alloc(nonce, GCHandleType.Pinned);
            GCHandle tagHandle = GCHandle.Alloc(tag, GCHandleType.Pinned);
            IntPtr pModeInfo = IntPtr.Zero;

            try
            {
                int status = BCryptOpenAlgorithmProvider(out hAlg, "AES", null, 0);
                if (status != 0) return null;

                // CNG expects the property value as a null-terminated UTF-16 string, so the
                // terminator is included in the byte count.
                byte[] modeGcm = Encoding.Unicode.GetBytes("ChainingModeGCM" + "\0");
                status = BCryptSetProperty(hAlg, "ChainingMode", modeGcm, modeGcm.Length, 0);
                if (status != 0) return null;

                // The algorithm accepts only 16, 24 or 32 byte AES keys. Any other length gives a
                // nonzero status and a null result.
                status = BCryptGenerateSymmetricKey(hAlg, out hKey, IntPtr.Zero, 0, key, key.Length, 0);
                if (status != 0) return null;

                var authInfo = new BCRYPT_AUTHENTICATED_CIPHER_MODE_INFO();
                authInfo.cbSize = Marshal.SizeOf(authInfo);
                authInfo.dwInfoVersion = 1;
                authInfo.pbNonce = nonceHandle.AddrOfPinnedObject();
                authInfo.cbNonce = nonce.Length;
                authInfo.pbTag = tagHandle.AddrOfPinnedObject();
                authInfo.cbTag = tag.Length;

                pModeInfo = Marshal.AllocHGlobal(authInfo.cbSize);
                Marshal.StructureToPtr(authInfo, pModeInfo, false);

                // GCM is a stream mode with no padding, so the plaintext is exactly as long as the
                // ciphertext.
                byte[] plaintext = new byte[ciphertext.Length];
                int cbResult = 0;

                // The IV argument is null because in GCM the nonce travels inside the mode-info
                // struct.
                status = BCryptDecrypt(hKey, ciphertext, ciphertext.Length, pModeInfo, null, 0, plaintext, plaintext.Length, out cbResult, 0);
                if (status != 0) return null;

                return plaintext;
            }
            catch
            {
                return null;
            }
            finally
            {
                // Resources are released in reverse order of acquisition. The key is destroyed
                // before its algorithm provider is closed.
                if (pModeInfo != IntPtr.Zero) Marshal.FreeHGlobal(pModeInfo);
                if (nonceHandle.IsAllocated) nonceHandle.Free();
                if (tagHandle.IsAllocated) tagHandle.Free();
                if (hKey != IntPtr.Zero) BCryptDestroyKey(hKey);
                if (hAlg != IntPtr.Zero) BCryptCloseAlgorithmProvider(hAlg, 0);
            }
        }

        /// <summary>
        /// Returns an empty list for input that is not a V2Box export, a missing password, failed
        /// decryption or malformed JSON. Because the catch surrounds the loop, entries parsed
        /// before an exception are still returned.
        /// </summary>
        public static List<VpnConfig> DecodeV2Box(string jsonText, string subId = null, string password = null)
        {
            var results = new List<VpnConfig>();
            try
            {
                var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                var wrapper = serializer.Deserialize<Dictionary<string, object>>(jsonText.Trim());

                if (wrapper == null || !wrapper.ContainsKey("magic") || Convert.ToString(wrapper["magic"]) != "v2box_export")
                    return results;

                // A password-protected export uses the SHA-256 of the UTF-8 password, which is
                // always 32 bytes. Otherwise it uses the fixed StaticKey bytes.
                bool isPasswordProtected = wrapper.ContainsKey("isPasswordProtected") && Convert.ToBoolean(wrapper["isPasswordProtected"]);
                byte[] nonce = Convert.FromBase64String(Convert.ToString(wrapper["nonce"]));
                byte[] tag = Convert.FromBase64String(Convert.ToString(wrapper["tag"]));
                byte[] ciphertext = Convert.FromBase64String(Convert.ToString(wrapper["ciphertext"]));

                byte[] aesKey;
                if (isPasswordProtected)
                {
                    if (string.IsNullOrEmpty(password)) return results;
                    using (var sha256 = SHA256.Create())
                        aesKey = sha256.ComputeHash(Encoding.UTF8.GetBytes(password));
                }
                else
                {
                    aesKey = Encoding.UTF8.GetBytes(StaticKey);
                }

                byte[] plainBytes = DecryptAesGcm(aesKey, nonce, tag, ciphertext);
                if (plainBytes == null) return results;

                string plainJson = Encoding.UTF8.GetString(plainBytes);
                var innerDict = serializer.Deserialize<Dictionary<string, object>>(plainJson);
                if (innerDict == null) return results;

                // raws maps a config id to its original share URI. A stored URI is preferred, and
                // rebuilding from fields only happens when none exists.
                var rawsDict = innerDict.ContainsKey("raws") ? innerDict["raws"] as Dictionary<string, object> : null;

                if (innerDict.ContainsKey("configs") && innerDict["configs"] is System.Collections.IEnumerable configsObj)
                {
                    foreach (object configObj in configsObj)
                    {
                        if (configObj is Dictionary<string, object> configDict)
                        {
                            string id = configDict.ContainsKey("id") ? Convert.ToString(configDict["id"]) : "";
                            string uri = rawsDict != null && rawsDict.ContainsKey(id) ? Convert.ToString(rawsDict[id]) : null;

                            if (string.IsNullOrEmpty(uri))
                            {
                                // An empty result here means the type is not supported, and the
                                // entry is then skipped.
                                uri = ReconstructV2BoxUri(configDict);
                            }

                            if (!string.IsNullOrEmpty(uri))
                            {
                                var cfg = ConfigParser.ParseSingle(uri);
                                if (cfg != null)
                                {
                                    // Every imported entry is labelled V2Ray and linked to the
                                    // caller's subscription id. The id may be null.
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

            // Optional query parameters are added only when they are non-empty, so no empty keys
            // such as sni= appear in the URI.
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
            return "";
        }
    }

    /// <summary>
    /// ChaCha20-Poly1305 AEAD decryption in managed code. The key is 32 bytes and the nonce is 12
    /// bytes, read as three little-endian words.
    /// </summary>
    public static class ChaCha20Poly1305Engine
    {
        public static byte[] Decrypt(byte[] key, byte[] nonce, byte[] ctTag, byte[] aad)
        {
            // The last 16 bytes of the input are the Poly1305 tag, and the rest is ciphertext.
            // Input of exactly 16 bytes decrypts to an empty array.
            if (ctTag.Length < 16) throw new ArgumentException("Ciphertext too short for tag");
            int ctLen = ctTag.Length - 16;
            byte[] ct = new byte[ctLen];
            byte[] tag = new byte[16];
            Buffer.BlockCopy(ctTag, 0, ct, 0, ctLen);
            Buffer.BlockCopy(ctTag, ctLen, tag, 0, 16);

            // The one-time Poly1305 key is the first 32 bytes of keystream block 0. Data
            // encryption therefore starts at counter 1, and the two counters must stay separate.
            byte[] block0 = new byte[64];
            ChaCha20Block(key, nonce, 0, block0);
            byte[] polyKey = new byte[32];
            Buffer.BlockCopy(block0, 0, polyKey, 0, 32);

            byte[] computedTag = Poly1305Tag(polyKey, aad, ct);
            // Authentication happens before decryption, so no plaintext from forged input is ever
            // produced.
            if (!ConstantTimeEquals(tag, computedTag))
                throw new CryptographicException("Poly1305 authentication failed!");

            return ChaCha20Process(key, nonce, 1, ct);
        }

        private static bool ConstantTimeEquals(byte[] a, byte[] b)
        {
            if (a.Length != b.Length) return false;
            int diff = 0;
            for (int i = 0; i < a.Length; i++) diff |= a[i] ^ b[i];
            return diff == 0;
        }

        private static byte[] ChaCha20Process(byte[] key, byte[] nonce, uint initialCounter, byte[] input)
        {
            byte[] output = new byte[input.Length];
            byte[] block = new byte[64];
            uint counter = initialCounter;
            for (int i = 0; i < input.Length; i += 64)
            {
                // The counter advances once for every 64-byte block. The last block may be shorter
                // and uses only part of the keystream.
                ChaCha20Block(key, nonce, counter++, block);
                int len = Math.Min(64, input.Length - i);
                for (int j = 0; j < len; j++)
                    output[i + j] = (byte)(input[i + j] ^ block[j]);
            }
            return output;
        }

        private static void ChaCha20Block(byte[] key, byte[] nonce, uint counter, byte[] output)
        {
            uint[] state = new uint[16];
            // The four constant words, the key, the counter and the nonce fill the 16-word state
            // in the order the ChaCha20 specification fixes.
            state[0] = 0x61707865;
            state[1] = 0x3320646e;
            state[2] = 0x79622d32;
            state[3] = 0x6b206574;
            for (int i = 0; i < 8; i++) state[4 + i] = ToUInt32LE(key, i * 4);
            state[12] = counter;
            for (int i = 0; i < 3; i++) state[13 + i] = ToUInt32LE(nonce, i * 4);

            uint[] workingState = (uint[])state.Clone();
            // Ten passes of one column round and one diagonal round give the 20 rounds of
            // ChaCha20.
            for (int i = 0; i < 10; i++)
            {
                // Column rounds
                QR(ref workingState[0], ref workingState[4], ref workingState[8], ref workingState[12]);
                QR(ref workingState[1], ref workingState[5], ref workingState[9], ref workingState[13]);
                QR(ref workingState[2], ref workingState[6], ref workingState[10], ref workingState[14]);
                QR(ref workingState[3], ref workingState[7], ref workingState[11], ref workingState[15]);
                // Diagonal rounds
                QR(ref workingState[0], ref workingState[5], ref workingState[10], ref workingState[15]);
                QR(ref workingState[1], ref workingState[6], ref workingState[11], ref workingState[12]);
                QR(ref workingState[2], ref workingState[7], ref workingState[8], ref workingState[13]);
                QR(ref workingState[3], ref workingState[4], ref workingState[9], ref workingState[14]);
            }

            for (int i = 0; i < 16; i++)
            {
                // Adding the input state back in makes the block function non-invertible. The
                // words are written out little-endian.
                uint val = workingState[i] + state[i];
                output[i * 4] = (byte)val;
                output[i * 4 + 1] = (byte)(val >> 8);
                output[i * 4 + 2] = (byte)(val >> 16);
                output[i * 4 + 3] = (byte)(val >> 24);
            }
        }

        private static void QR(ref uint a, ref uint b, ref uint c, ref uint d)
        {
            a += b; d ^= a; d = (d << 16) | (d >> 16);
            c += d; b ^= c; b = (b << 12) | (b >> 20);
            a += b; d ^= a; d = (d << 8) | (d >> 24);
            c += d; b ^= c; b = (b << 7) | (b >> 25);
        }

        private static uint ToUInt32LE(byte[] b, int off) { return (uint)(b[off] | (b[off + 1] << 8) | (b[off + 2] << 16) | (b[off + 3] << 24)); }

        private static byte[] Poly1305Tag(byte[] key, byte[] aad, byte[] ct)
        {
            // BigInteger reads little-endian two's complement, so a 17th zero byte keeps r and s
            // positive.
            byte[] rClamped = new byte[17];
            Buffer.BlockCopy(key, 0, rClamped, 0, 16);
            // These are the Poly1305 clamping masks: the top 4 bits of bytes 3, 7, 11 and 15 are
            // cleared, and the low 2 bits of bytes 4, 8 and 12 are cleared.
            rClamped[3] &= 15; rClamped[7] &= 15; rClamped[11] &= 15; rClamped[15] &= 15;
            rClamped[4] &= 252; rClamped[8] &= 252; rClamped[12] &= 252;
            rClamped[16] = 0;
            System.Numerics.BigInteger r = new System.Numerics.BigInteger(rClamped);

            byte[] sBuf = new byte[17];
            Buffer.BlockCopy(key, 16, sBuf, 0, 16);
            sBuf[16] = 0;
            System.Numerics.BigInteger s = new System.Numerics.BigInteger(sBuf);

            System.Numerics.BigInteger p = (System.Numerics.BigInteger.One << 130) - 5;
            System.Numerics.BigInteger acc = System.Numerics.BigInteger.Zero;

            using (var ms = new System.IO.MemoryStream())
            {
                if (aad != null && aad.Length > 0)
                {
                    ms.Write(aad, 0, aad.Length);
                    // The AAD and ciphertext are each zero-padded to a 16-byte boundary. For
                    // example, 5 bytes of AAD gets 11 bytes of padding and 16 bytes gets none.
                    int pad = (16 - (aad.Length % 16)) % 16;
                    if (pad > 0) ms.Write(new byte[pad], 0, pad);
                }
                if (ct != null && ct.Length > 0)
                {
                    ms.Write(ct, 0, ct.Length);
                    int pad = (16 - (ct.Length % 16)) % 16;
                    if (pad > 0) ms.Write(new byte[pad], 0, pad);
                }

                ulong aadLen = (ulong)(aad != null ? aad.Length : 0);
                ulong ctLen = (ulong)(ct != null ? ct.Length : 0);
                // The final block holds both lengths as 64-bit little-endian values, AAD length
                // first.
                byte[] lens = new byte[16];
                for (int i = 0; i < 8; i++) lens[i] = (byte)(aadLen >> (i * 8));
                for (int i = 0; i < 8; i++) lens[8 + i] = (byte)(ctLen >> (i * 8));
                ms.Write(lens, 0, 16);

                byte[] data = ms.ToArray();
                for (int i = 0; i < data.Length; i += 16)
                {
                    int len = Math.Min(16, data.Length - i);
                    byte[] block = new byte[len + 2];
                    Buffer.BlockCopy(data, i, block, 0, len);
                    // Appending 0x01 adds 2^128 to a full 16-byte block. The extra zero byte keeps
                    // the BigInteger non-negative.
                    block[len] = 0x01;
                    block[len + 1] = 0;
                    System.Numerics.BigInteger n = new System.Numerics.BigInteger(block);
                    acc = ((acc + n) * r) % p;
                }
            }

            // The tag is (acc + s) mod 2^128. ToByteArray may return 17 bytes (a sign byte) or
            // fewer than 16. Copying at most 16 bytes into a zeroed array yields exactly 16
            // little-endian bytes.
            acc = (acc + s) % (System.Numerics.BigInteger.One << 128);

            byte[] accBytes = acc.ToByteArray();
            byte[] finalTag = new byte[16];
            int copyLen = Math.Min(accBytes.Length, 16);
            Buffer.BlockCopy(accBytes, 0, finalTag, 0, copyLen);
            return finalTag;
        }
    }

    /// <summary>
    /// Produces a per-machine, per-user identifier in the form NTR-XXXX-XXXX-XXXX, computed once
    /// per process.
    /// </summary>
    public static class DeviceSecurity
    {
        private static string _cachedId = null;

        public static string GetDeviceId()
        {
            if (_cachedId != null) return _cachedId;
            try
            {
                // The seed is the machine name, the user name and, when readable, the Windows
                // MachineGuid. If the registry read fails, the id depends only on the names and
                // will differ from the id computed with the GUID.
                string seed = Environment.MachineName + "_" + Environment.UserName;
                try
                {
                    using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    {
                        if (key != null && key.GetValue("MachineGuid") != null)
                            seed += "_" + key.GetValue("MachineGuid").ToString();
                    }
                }
                catch { }

                using (var sha256 = System.Security.Cryptography.SHA256.Create())
                {
                    byte[] hash = sha256.ComputeHash(System.Text.Encoding.UTF8.GetBytes(seed));
                    string hex = BitConverter.ToString(hash).Replace("-", "").ToUpperInvariant();
                    // The id uses the first 12 uppercase hex characters of the SHA-256, split into
                    // three groups of four.
                    _cachedId = $"NTR-{hex.Substring(0, 4)}-{hex.Substring(4, 4)}-{hex.Substring(8, 4)}";
                }
            }
            catch
            {
                // If hashing fails, every such machine gets the same fixed id.
                _cachedId = "NTR-WIN0-BASE-0001";
            }
            return _cachedId;
        }
    }

    /// <summary>
    /// Settings for one export. The constructor fills every string with an empty string rather than
    /// null, so callers can test for empty without a null check.
    /// </summary>
    public class NitroExportOptions
    {
        public string CustomName { get; set; }
        public string Format { get; set; }
        public string Password { get; set; }
        public long ExpiresAt { get; set; }
        public bool IsLocked { get; set; }
        public bool MobileOnly { get; set; }
        public string Message { get; set; }
        public string TargetDeviceId { get; set; }

        public NitroExportOptions()
        {
            CustomName = "";
            Format = "nitro";
            Password = "";
            ExpiresAt = 0;
            IsLocked = false;
            MobileOnly = false;
            Message = "";
            TargetDeviceId = "";
        }
    }
}
