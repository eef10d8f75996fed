using System.Windows.Media;

namespace GarraLio
{
    /// <summary>
    /// Supplies theme colours; IsDark selects between the light and dark palettes.
    /// </summary>
    public static class ThemeManager
    {
        /// <summary>
        /// Public mutable field. Changing it affects only brushes fetched afterwards; brushes
        /// already handed out keep their old colour.
        /// </summary>
        public static bool IsDark = false;

        public static readonly Color LightBg = Color.FromRgb(246, 248, 252);
        public static readonly Color LightCard = Color.FromRgb(255, 255, 255);
        public static readonly Color LightBorder = Color.FromRgb(226, 232, 240);
        public static readonly Color LightText = Color.FromRgb(15, 23, 42);
        public static readonly Color LightSubtext = Color.FromRgb(100, 116, 139);
        public static readonly Color LightControlBg = Color.FromRgb(241, 245, 249);
        public static readonly Color LightTrackOff = Color.FromRgb(203, 213, 225);

        public static readonly Color DarkBg = Color.FromRgb(15, 17, 26);
        public static readonly Color DarkCard = Color.FromRgb(26, 28, 43);
        public static readonly Color DarkBorder = Color.FromRgb(45, 48, 71);
        public static readonly Color DarkText = Color.FromRgb(248, 250, 252);
        public static readonly Color DarkSubtext = Color.FromRgb(148, 163, 184);
        public static readonly Color DarkControlBg = Color.FromRgb(33, 36, 56);
        public static readonly Color DarkTrackOff = Color.FromRgb(51, 65, 85);

        /// <summary>
        /// The accent colour is shared by both themes.
        /// </summary>
        public static readonly Color PrimaryPurple = Color.FromRgb(124, 77, 255);

        /// <summary>
        /// Every getter returns a new unfrozen brush, so callers can change one brush without
        /// affecting others, but nothing is cached.
        /// </summary>
        public static SolidColorBrush WindowBg => new SolidColorBrush(IsDark ? DarkBg : LightBg);
        public static SolidColorBrush CardBg => new SolidColorBrush(IsDark ? DarkCard : LightCard);
        public static SolidColorBrush CardBorder => new SolidColorBrush(IsDark ? DarkBorder : LightBorder);
        public static SolidColorBrush TextPrimary => new SolidColorBrush(IsDark ? DarkText : LightText);
        public static SolidColorBrush TextSecondary => new SolidColorBrush(IsDark ? DarkSubtext : LightSubtext);
        public static SolidColorBrush ControlBg => new SolidColorBrush(IsDark ? DarkControlBg : LightControlBg);
        public static SolidColorBrush TrackOff => new SolidColorBrush(IsDark ? DarkTrackOff : LightTrackOff);
        public static SolidColorBrush Primary => new SolidColorBrush(PrimaryPurple);
    }
}
