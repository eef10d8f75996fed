/*
 * Packs a string-keyed dictionary into an encrypted binary bundle and reads it back. EncryptBundle
 * serializes the dictionary to JSON, zlib-compresses it and encrypts it with AES-CBC. The key
 * comes from PBKDF2 over the optional password joined with MasterSecret, and an HMAC-SHA256 tag is
 * written over header, salt, IV and ciphertext. DecryptBundle checks the header, recomputes that
 * tag before decrypting, then inflates and deserializes. Both sides must derive identical 64-byte
 * key material through NpvsDecoder.Pbkdf2HmacSha256 from the same passphrase and salt.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace GarraLio
{
    public static class NitroCrypto
    {
        /// <summary>
        /// Joined into every passphrase, with or without a password, so changing it makes every
        /// existing bundle fail the HMAC check.
        /// </summary>
        public const string MasterSecret = "MASTER_SECRET_PLACEHOLDER";
        /// <summary>
        /// Written at byte 6 of the header; DecryptBundle rejects any other value.
        /// </summary>
        public const byte Version = 3;
        public static readonly byte[] Magic = new byte[] { 0x4E, 0x49, 0x54, 0x52, 0x4F, 0x33 }; // "NITRO3"

        // --- Encryption ---
        public static byte[] EncryptBundle(Dictionary<string, object> payload, string password = null)
        {
            // Trimming makes " abc" and "abc" derive the same key, and a whitespace-only password
            // counts as no password.
            string pwd = (password != null) ? password.Trim() : null;
            bool hasPwd = !string.IsNullOrEmpty(pwd);
            // Bit 1 is always set because this method always compresses, so flags are 0x03 with a
            // password and 0x02 without.
            byte flags = (byte)((hasPwd ? 0x01 : 0x00) | 0x02); // Flags: bit0=Password, bit1=Compressed

            var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            string jsonStr = serializer.Serialize(payload);
            byte[] jsonBytes = Encoding.UTF8.GetBytes(jsonStr);
            byte[] compressedBytes = CompressZlib(jsonBytes);

            // Fresh salt and IV on every call, so encrypting the same payload twice gives
            // different bytes.
            byte[] salt = new byte[16];
            byte[] iv = new byte[16];
            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
            {
                rng.GetBytes(salt);
                rng.GetBytes(iv);
            }

            // Without a password the passphrase is a fixed prefix plus MasterSecret, so anyone
            // holding MasterSecret can open such bundles.
            string passphrase = hasPwd ? (pwd + ":" + MasterSecret) : ("NOPASS:" + MasterSecret);
            // 15000 iterations and 64 bytes: the first 32 become the AES-256 key and the last 32
            // the HMAC key. DecryptBundle must use the same count and split.
            byte[] derivedKeys = NpvsDecoder.Pbkdf2HmacSha256(passphrase, salt, 15000, 64);
            byte[] encKey = new byte[32];
            byte[] macKey = new byte[32];
            Buffer.BlockCopy(derivedKeys, 0, encKey, 0, 32);
            Buffer.BlockCopy(derivedKeys, 32, macKey, 0, 32);

            byte[] cipherText;
            using (Aes aes = Aes.Create())
            {
                aes.Key = encKey;
                aes.IV = iv;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                using (ICryptoTransform encryptor = aes.CreateEncryptor())
                {
                    cipherText = encryptor.TransformFinalBlock(compressedBytes, 0, compressedBytes.Length);
                }
            }

            byte[] header = new byte[] {
                Magic[0], Magic[1], Magic[2], Magic[3], Magic[4], Magic[5],
                Version, flags
            };

            // The tag covers the header too, so altering the version or flag bytes also
            // invalidates it.
            byte[] payloadToHmac;
            using (HMACSHA256 hmac = new HMACSHA256(macKey))
            using (MemoryStream stream = new MemoryStream())
            {
                stream.Write(header, 0, header.Length);
                stream.Write(salt, 0, salt.Length);
                stream.Write(iv, 0, iv.Length);
                stream.Write(cipherText, 0, cipherText.Length);
                payloadToHmac = hmac.ComputeHash(stream.ToArray());
            }

            // Output layout is header(8), salt(16), IV(16), tag(32), ciphertext, with the tag
            // placed before the ciphertext. A 10-byte compressed body pads to 16 ciphertext bytes,
            // giving 88 bytes in all.
            using (MemoryStream ms = new MemoryStream())
            {
                ms.Write(header, 0, header.Length);
                ms.Write(salt, 0, salt.Length);
                ms.Write(iv, 0, iv.Length);
                ms.Write(payloadToHmac, 0, payloadToHmac.Length);
                ms.Write(cipherText, 0, cipherText.Length);
                return ms.ToArray();
            }
        }

        public static Dictionary<string, object> DecryptBundle(byte[] data, string password = null)
        {
            // 72 is the fixed prefix: 8 + 16 + 16 + 32.
            if (data == null || data.Length < 72)
                throw new FormatException("File too short for .nitro format");

            for (int i = 0; i < 6; i++)
            {
                if (data[i] != Magic[i])
                    throw new FormatException("Invalid .nitro magic signature");
            }

            if (data[6] != Version)
                throw new FormatException("Unsupported .nitro version: " + data[6]);

            byte flags = data[7];
            bool hasPwd = (flags & 0x01) != 0;
            bool isCompressed = (flags & 0x02) != 0;

            // Only the presence of a password is checked here; a wrong one surfaces at the HMAC
            // comparison.
            if (hasPwd && string.IsNullOrEmpty(password))
                throw new InvalidOperationException("PASSWORD_REQUIRED");

            byte[] salt = new byte[16];
            byte[] iv = new byte[16];
            byte[] hmacTag = new byte[32];
            Buffer.BlockCopy(data, 8, salt, 0, 16);
            Buffer.BlockCopy(data, 24, iv, 0, 16);
            Buffer.BlockCopy(data, 40, hmacTag, 0, 32);

            // Everything after the tag is ciphertext; an 88-byte file yields 16 bytes.
            int cipherLen = data.Length - 72;
            byte[] cipherText = new byte[cipherLen];
            Buffer.BlockCopy(data, 72, cipherText, 0, cipherLen);

            string pwd = (password != null) ? password.Trim() : null;
            // Rebuilt exactly as in EncryptBundle, including the trim, so the derived keys match.
            string passphrase = hasPwd ? (pwd + ":" + MasterSecret) : ("NOPASS:" + MasterSecret);
            
            byte[] derivedKeys = NpvsDecoder.Pbkdf2HmacSha256(passphrase, salt, 15000, 64);
            byte[] encKey = new byte[32];
            byte[] macKey = new byte[32];
            Buffer.BlockCopy(derivedKeys, 0, encKey, 0, 32);
            Buffer.BlockCopy(derivedKeys, 32, macKey, 0, 32);

            byte[] header = new byte[8];
            Buffer.BlockCopy(data, 0, header, 0, 8);
            byte[] computedHmac;
            using (HMACSHA256 hmac = new HMACSHA256(macKey))
            using (MemoryStream stream = new MemoryStream())
            {
                stream.Write(header, 0, 8);
                stream.Write(salt, 0, 16);
                stream.Write(iv, 0, 16);
                stream.Write(cipherText, 0, cipherText.Length);
                computedHmac = hmac.ComputeHash(stream.ToArray());
            }

            // The tag is verified before decryption, so altered data never reaches AES or the
            // inflater. With the password flag set, a mismatch is reported as a wrong password,
            // since that produces the same mismatch.
            if (!ConstantTimeEquals(hmacTag, computedHmac))
            {
                if (hasPwd)
                    throw new InvalidOperationException("INVALID_PASSWORD");
                else
                    throw new CryptographicException("TAMPERED_OR_CORRUPTED_FILE");
            }

            byte[] decryptedCompressed;
            using (Aes aes = Aes.Create())
            {
                aes.Key = encKey;
                aes.IV = iv;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                {
                    decryptedCompressed = decryptor.TransformFinalBlock(cipherText, 0, cipherText.Length);
                }
            }

            // Honors the compressed flag, so a body with bit 1 clear is read as raw UTF-8 JSON.
            byte[] jsonBytes = isCompressed ? DecompressZlib(decryptedCompressed) : decryptedCompressed;
            string jsonStr = Encoding.UTF8.GetString(jsonBytes);
            var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            return serializer.Deserialize<Dictionary<string, object>>(jsonStr);
        }

        /// <summary>
        /// ORs every byte difference with no early exit, so the loop takes the same time wherever
        /// the first mismatch lies.
        /// </summary>
        private static bool ConstantTimeEquals(byte[] a, byte[] b)
        {
            if (a.Length != b.Length)
                return false;
            int diff = 0;
            for (int i = 0; i < a.Length; i++)
            {
                diff |= a[i] ^ b[i];
            }
            return diff == 0;
        }

        /// <summary>
        /// Adler-32 as used by zlib: a starts at 1, b accumulates a, both modulo 65521. For the
        /// single byte 0x41, a = 66 and b = 66, giving 0x00420042.
        /// </summary>
        private static uint Adler32(byte[] data)
        {
            uint a = 1, b = 0;
            for (int i = 0; i < data.Length; i++)
            {
                a = (a + data[i]) % 65521;
                b = (b + a) % 65521;
            }
            return (b << 16) | a;
        }

        /// <summary>
        /// Wraps raw deflate output in zlib framing: the two-byte header 0x78 0x9C, the deflate
        /// body, then the Adler-32 of the uncompressed input.
        /// </summary>
        private static byte[] CompressZlib(byte[] data)
        {
            using (MemoryStream outStream = new MemoryStream())
            {
                // Zlib header
                outStream.WriteByte(0x78);
                outStream.WriteByte(0x9C);

                // Deflate stream
                using (System.IO.Compression.DeflateStream deflate = new System.IO.Compression.DeflateStream(outStream, System.IO.Compression.CompressionMode.Compress, true))
                {
                    // The DeflateStream is opened with leaveOpen true, so disposing it flushes the
                    // final block without closing outStream, which still takes the checksum.
                    deflate.Write(data, 0, data.Length);
                }

                // Adler32 checksum
                uint adler = Adler32(data);
                // Checksum is written big-endian, high byte first, as zlib expects.
                outStream.WriteByte((byte)((adler >> 24) & 0xFF));
                outStream.WriteByte((byte)((adler >> 16) & 0xFF));
                outStream.WriteByte((byte)((adler >> 8) & 0xFF));
                outStream.WriteByte((byte)(adler & 0xFF));

                return outStream.ToArray();
            }
        }

        private static byte[] DecompressZlib(byte[] data)
        {
            // Null or empty input is returned unchanged.
            if (data == null || data.Length == 0)
                return data;

            int start = 0;
            int end = 0;
            // Framing is stripped only when the input starts with 0x78 and has room for header and
            // trailer. Otherwise the whole buffer is taken as raw deflate. The four trailer bytes
            // are dropped, not compared.
            if (data.Length >= 6 && data[0] == 0x78)
            {
                start = 2;
                end = 4;
            }

            using (MemoryStream inStream = new MemoryStream(data, start, data.Length - start - end))
            using (System.IO.Compression.DeflateStream deflate = new System.IO.Compression.DeflateStream(inStream, System.IO.Compression.CompressionMode.Decompress))
            using (MemoryStream outStream = new MemoryStream())
            {
                deflate.CopyTo(outStream);
                return outStream.ToArray();
            }
        }
    }
}
