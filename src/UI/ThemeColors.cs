using System.Drawing;

namespace NestProxy.UI
{
    /// <summary>The dark theme's colours shared by the Modern controls and Form1.</summary>
    public static class ThemeColors
    {
        public static readonly Color Background = Color.FromArgb(24, 26, 38);
        public static readonly Color Surface = Color.FromArgb(36, 39, 56);
        public static readonly Color Border = Color.FromArgb(70, 75, 100);
        public static readonly Color TextPrimary = Color.FromArgb(230, 232, 240);
        public static readonly Color TextMuted = Color.FromArgb(140, 146, 170);
        public static readonly Color AccentPrimary = Color.FromArgb(99, 102, 241);
        public static readonly Color AccentSecondary = Color.FromArgb(168, 85, 247);
        public static readonly Color ButtonSecondary = Color.FromArgb(71, 85, 105);
        public static readonly Color ButtonNavy = Color.FromArgb(30, 64, 175);
        public static readonly Color ButtonDanger = Color.FromArgb(220, 38, 38);
        public static readonly Color ButtonSuccess = Color.FromArgb(22, 163, 74);
        public static readonly Color ButtonPurple = Color.FromArgb(126, 34, 206);
        public static readonly Color Error = Color.FromArgb(248, 113, 113);
        public static readonly Color Success = Color.FromArgb(74, 222, 128);
    }
}
