using System;
using System.Collections.Generic;

namespace GarraLio
{
    public static class NpvsDecoder
    {
        public static bool NeedsPassword(byte[] data) { throw new NotImplementedException("issue 4"); }
        public static List<VpnConfig> Decode(byte[] data, string subId, string password) { throw new NotImplementedException("issue 4"); }
        public static List<VpnConfig> DecodeNpvt(byte[] data, string subId) { throw new NotImplementedException("issue 4"); }
        public static byte[] Pbkdf2HmacSha256(string password, byte[] salt, int iterations, int length) { throw new NotImplementedException("issue 4"); }
    }

    public static class Blake2s
    {
        public static byte[] Hash(byte[] data, byte[] key, int outLength) { throw new NotImplementedException("issue 4"); }
    }
}
