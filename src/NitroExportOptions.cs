namespace GarraLio
{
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
