using System;

namespace Xenko.Core.Mathematics
{
    /// <summary>
    /// Provides extension methods for <see cref="Size2"/>.
    /// </summary>
    public static class Size2Extensions
    {
        /// <summary>
        /// Scales the first size so it fits into the second.
        /// </summary>
        /// <param name="size">The size to fit.</param>
        /// <param name="bounds">The size to fit into.</param>
        public static Size2 Fit(in Size2 size, in Size2 bounds)
        {
            // Sizes that already fit are returned unchanged; only shrinking happens here, never
            // enlarging.
            if (size.Width > bounds.Width || size.Height > bounds.Height)
            {
                // The smaller ratio keeps both sides within bounds, e.g. 400x200 into 100x100
                // gives factor 0.25, result 100x50.
                var factor = Math.Min((float)bounds.Width / size.Width, (float)bounds.Height / size.Height);
                return new Size2((int)Math.Round(size.Width * factor), (int)Math.Round(size.Height * factor));
            }

            return size;
        }

        /// <summary>
        /// Given a texture size, returns the maximum number of mip levels.
        /// </summary>
        /// <param name="size"></param>
        /// <returns></returns>
        public static int GetMaxMipLevels(this in Size2 size)
        {
            // The count is floor(log2(max(width, height))) + 1. Example: 1024x512 halves 10 times
            // and gives 11. A size of zero or a negative size gives 1.
            int mipLevels = 1;
            int width = size.Width;
            int height = size.Height;

            while (width > 1 || height > 1)
            {
                width >>= 1;
                height >>= 1;
                mipLevels++;
            }

            return mipLevels;
        }
    }
}
