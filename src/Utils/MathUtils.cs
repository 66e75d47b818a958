using System;

namespace AIDesktopTools.Utils
{
    public static class MathUtils
    {
        /// <summary>
        /// value held within min..max.
        /// </summary>
        public static int Clamp(int value, int min, int max)
        {
            return Math.Min(Math.Max(value, min), max);
        }
    }
}
