using System;

namespace GarraLio
{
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
}
