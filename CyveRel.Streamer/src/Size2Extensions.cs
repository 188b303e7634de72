/*
 * Shrinks sizes to a bounding size, a pixel budget or a rectangle while keeping the aspect ratio;
 * a size that already fits is returned unchanged.
 */
using Xenko.Core.Mathematics;

namespace CyveRel.Streamer;

internal static class Size2Extensions
{
    public static Size2 Fit(this Size2 source, Size2 destination)
    {
        if (source.Width > destination.Width || source.Height > destination.Height)
        {
            // The smaller of the two ratios bounds both sides. For 1920x1080 into 1280x1024 the
            // ratios are 0.667 and 0.948, so the result is 1280x720; truncation to int can shave
            // off a pixel.
            float scale = Math.Min((float)destination.Width / source.Width, (float)destination.Height / source.Height);

            return new Size2((int)(source.Width * scale), (int)(source.Height * scale));
        }

        return source; // no upscaling is allowed
    }

    public static Size2 Fit(this Size2 source, int maxPixelCount)
    {
        int pixels = source.Width * source.Height;

        if (pixels > maxPixelCount)
        {
            // Width and height are solved from width*height = budget and width/height = aspect.
            // For 2000x1000 with a budget of 500000, the aspect is 2, giving 1000x500 before
            // RoundToMultiple(2).
            double aspect = (double)source.Width / source.Height;

            return new Size2(((int)Math.Sqrt(maxPixelCount * aspect)).RoundToMultiple(2), ((int)Math.Sqrt(maxPixelCount / aspect)).RoundToMultiple(2));
        }

        return source; // no upscaling is allowed
    }

    /// <summary>
    /// Shrinks the size if needed, then centers it in the rectangle. For 800x600 in
    /// (0,0,1000,1000), X and Y become 100 and 200, giving (100,200,800,600).
    /// </summary>
    public static RectangleF Fit(this Size2 size, RectangleF rectangle)
    {
        if (size.Width > rectangle.Width || size.Height > rectangle.Height)
        {
            // The rectangle's float size is truncated to whole pixels before fitting.
            size = Fit(size, new Size2((int)rectangle.Width, (int)rectangle.Height));
        }

        rectangle.X += (rectangle.Width - size.Width) / 2;
        rectangle.Y += (rectangle.Height - size.Height) / 2;

        rectangle.Width = size.Width;
        rectangle.Height = size.Height;

        return rectangle;
    }
}
