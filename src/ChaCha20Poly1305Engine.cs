using System;
using System.Security.Cryptography;

namespace GarraLio
{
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
                QuarterRound(ref workingState[0], ref workingState[4], ref workingState[8], ref workingState[12]);
                QuarterRound(ref workingState[1], ref workingState[5], ref workingState[9], ref workingState[13]);
                QuarterRound(ref workingState[2], ref workingState[6], ref workingState[10], ref workingState[14]);
                QuarterRound(ref workingState[3], ref workingState[7], ref workingState[11], ref workingState[15]);
                // Diagonal rounds
                QuarterRound(ref workingState[0], ref workingState[5], ref workingState[10], ref workingState[15]);
                QuarterRound(ref workingState[1], ref workingState[6], ref workingState[11], ref workingState[12]);
                QuarterRound(ref workingState[2], ref workingState[7], ref workingState[8], ref workingState[13]);
                QuarterRound(ref workingState[3], ref workingState[4], ref workingState[9], ref workingState[14]);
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

        private static void QuarterRound(ref uint a, ref uint b, ref uint c, ref uint d)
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
}
