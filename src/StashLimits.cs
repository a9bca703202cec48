using System;

namespace PeldeBex.TeamStash
{
    // The window's size: the ranges of the Width and Height settings, and the ones
    // Wire.TryDecodeGrant accepts.
    internal static class StashLimits
    {
        private const int MaxWidth = 8;
        private const int MaxHeight = 20;

        public static int ClampWidth(int width)
        {
            return Math.Max(1, Math.Min(MaxWidth, width));
        }

        public static int ClampHeight(int height)
        {
            return Math.Max(1, Math.Min(MaxHeight, height));
        }
    }
}
