using System;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Org.BouncyCastle.Crypto.Digests;

namespace GarraLio
{
    /// <summary>
    /// Reads Napsternet files, and derives the PBKDF2 keys that the Nitro formats use too.
    /// An NPVS file is laid out as:
    ///   bytes 0-3 "NPVS", byte 4 the version 0x05, byte 5 the flags (bit 0 set: sealed with the
    ///   sharer's password; clear: sealed with the program's own app key), bytes 6-21 the salt,
    ///   bytes 22-33 the nonce, then the ChaCha20-Poly1305 ciphertext followed by its 16-byte
    ///   tag. The associated data is bytes 0-5.
    /// The key is Pbkdf2HmacSha256(the password, or AppKey when bit 0 is clear, salt, 10000, 32).
    /// The plaintext is the NPV payload: UTF-8 JSON, as it is or as base64 (zlib or gzip
    /// compressed or not), either an object with "configs" or a bare array. Each entry is a share
    /// link or an object holding a core config ("V2rayConfig", an object or a string, or
    /// "outbounds") with an optional "name" or "remarks" and "message".
    /// </summary>
    public static class NpvsDecoder
    {
        // A placeholder, as NitroCrypto.MasterSecret and V2BoxCrypto's StaticKey are.
        private const string AppKey = "PLACEHOLDER_NPVS_APP_KEY";

        public static bool NeedsPassword(byte[] data)
        {
            return IsNpvs(data) && (data[5] & 0x01) != 0;
        }

        /// <summary>
        /// An empty list when the tag doesn't verify (a wrong password or a damaged file) or the
        /// payload holds no config.
        /// </summary>
        public static List<VpnConfig> Decode(byte[] data, string subId, string password)
        {
            // The fixed header, salt and nonce take 34 bytes and the tag 16 more.
            if (!IsNpvs(data) || data.Length < 50) return new List<VpnConfig>();
            bool withPassword = (data[5] & 0x01) != 0;
            if (withPassword && string.IsNullOrEmpty(password)) return new List<VpnConfig>();

            byte[] aad = new byte[6];
            byte[] salt = new byte[16];
            byte[] nonce = new byte[12];
            byte[] sealedData = new byte[data.Length - 34];
            Buffer.BlockCopy(data, 0, aad, 0, 6);
            Buffer.BlockCopy(data, 6, salt, 0, 16);
            Buffer.BlockCopy(data, 22, nonce, 0, 12);
            Buffer.BlockCopy(data, 34, sealedData, 0, sealedData.Length);

            byte[] key = Pbkdf2HmacSha256(withPassword ? password : AppKey, salt, 10000, 32);
            byte[] plain;
            try { plain = ChaCha20Poly1305Engine.Decrypt(key, nonce, sealedData, aad); }
            catch (CryptographicException) { return new List<VpnConfig>(); }
            return ParsePayload(Encoding.UTF8.GetString(plain), subId);
        }

        /// <summary>
        /// A text file that starts with NPVTSUB, NPVT or NPVO (a version digit may follow), then
        /// an optional ':' or white space, then the payload.
        /// </summary>
        public static List<VpnConfig> DecodeNpvt(byte[] data, string subId)
        {
            string text = Encoding.UTF8.GetString(data ?? new byte[0]).TrimStart('\uFEFF').Trim();
            Match header = Regex.Match(text, @"^(NPVTSUB|NPVT|NPVO)\d?:?\s*");
            if (!header.Success) return new List<VpnConfig>();
            return ParsePayload(text.Substring(header.Length), subId);
        }

        public static byte[] Pbkdf2HmacSha256(string password, byte[] salt, int iterations, int length)
        {
            using (Rfc2898DeriveBytes pbkdf2 = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(password ?? ""), salt, iterations, HashAlgorithmName.SHA256))
            {
                return pbkdf2.GetBytes(length);
            }
        }

        private static bool IsNpvs(byte[] data)
        {
            return data != null && data.Length >= 6 && data[0] == 'N' && data[1] == 'P' && data[2] == 'V' && data[3] == 'S' && data[4] == 0x05;
        }

        private static List<VpnConfig> ParsePayload(string payload, string subId)
        {
            List<VpnConfig> results = new List<VpnConfig>();
            string text = payload.Trim();
            if (!text.StartsWith("{") && !text.StartsWith("[")) text = ConfigParser.TryDecodeBase64AndDecompress(text).Trim();

            JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            object root;
            try { root = serializer.DeserializeObject(text); }
            catch { return results; }
            Dictionary<string, object> rootObj = root as Dictionary<string, object>;
            IEnumerable entries = rootObj != null ? (rootObj.ContainsKey("configs") ? rootObj["configs"] as IEnumerable : null) : root as IEnumerable;
            if (entries == null || entries is string) return results;

            foreach (object entry in entries)
            {
                VpnConfig cfg = null;
                Dictionary<string, object> e = entry as Dictionary<string, object>;
                if (entry is string link)
                {
                    cfg = ConfigParser.ParseSingle(link);
                }
                else if (e != null && (e.ContainsKey("V2rayConfig") || e.ContainsKey("outbounds")))
                {
                    object core = e.ContainsKey("V2rayConfig") ? e["V2rayConfig"] : e;
                    string coreJson = core as string ?? serializer.Serialize(core);
                    if (!coreJson.Trim().StartsWith("{")) coreJson = ConfigParser.TryDecodeBase64AndDecompress(coreJson);
                    // The pasted-config parser finds the first outbound that isn't freedom,
                    // blackhole or dns, which gives the server and port.
                    cfg = ConfigParser.ParseSingle(coreJson);
                    if (cfg != null)
                    {
                        string name = Convert.ToString(e.ContainsKey("name") ? e["name"] : (e.ContainsKey("remarks") ? e["remarks"] : null));
                        cfg.Protocol = "NPV";
                        cfg.Category = "Napsternet";
                        if (!string.IsNullOrEmpty(name)) cfg.Name = name;
                        cfg.Message = e.ContainsKey("message") ? Convert.ToString(e["message"]) : "";
                        // XrayConfigBuilder's NPV branch reads the entry back from this.
                        cfg.RawUrl = Convert.ToBase64String(Encoding.UTF8.GetBytes(serializer.Serialize(e)));
                    }
                }
                if (cfg == null) continue;
                cfg.SubscriptionId = subId;
                results.Add(cfg);
            }
            return results;
        }
    }

    /// <summary>
    /// BLAKE2s, which WireGuard uses for its mac1 key and mac1. A null or empty key gives the
    /// unkeyed hash.
    /// </summary>
    public static class Blake2s
    {
        public static byte[] Hash(byte[] data, byte[] key, int outLength)
        {
            Blake2sDigest digest = key != null && key.Length > 0 ? new Blake2sDigest(key, outLength, null, null) : new Blake2sDigest(outLength * 8);
            digest.BlockUpdate(data, 0, data.Length);
            byte[] output = new byte[outLength];
            digest.DoFinal(output, 0);
            return output;
        }
    }
}
