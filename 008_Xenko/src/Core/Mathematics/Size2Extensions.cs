namespace Xenko.Core.Mathematics
{
    internal static class Size2Extensions
    {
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
