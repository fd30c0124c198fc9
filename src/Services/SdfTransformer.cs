using System;

namespace FontExtractor.Services;

/// <summary>
/// Computes an 8-bit distance field of a binary coverage image by propagating the
/// offset to the nearest covered pixel in two raster passes.
/// </summary>
public static class SdfTransformer
{
    /// <summary>
    /// Sentinel offset for pixels with no covered pixel found yet.
    /// </summary>
    private const int Inf = 9999;

    /// <summary>
    /// Covered pixels store 127; every other pixel falls off linearly with its distance
    /// to the nearest covered pixel, reaching 0 at the spread.
    /// </summary>
    public static byte[] Compute(
        byte[] source,
        int width,
        int height,
        int spread)
    {
        // The buffer must be exactly width×height bytes, one byte per pixel.
        if (source.Length != width * height)
            throw new ArgumentException("Source buffer size does not match dimensions.");

        // gx/gy hold the integer offset (dx, dy) from each pixel to the nearest covered pixel.
        var gx = new int[source.Length];
        var gy = new int[source.Length];
        for (int i = 0; i < source.Length; i++)
        {
            // Only values above 128 count as covered. A value of exactly 128 is uncovered.
            if (source[i] > 128)
            {
                gx[i] = 0;
                gy[i] = 0;
            }
            else
            {
                gx[i] = Inf;
                gy[i] = Inf;
            }
        }

        // First pass: top-down, pulling from the left neighbour and the row above,
        // then a right-to-left sweep over the same row.
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                Compare(gx, gy, width, height, x, y, -1, 0);
                Compare(gx, gy, width, height, x, y, 0, -1);
                Compare(gx, gy, width, height, x, y, -1, -1);
                Compare(gx, gy, width, height, x, y, 1, -1);
            }
            for (int xx = width - 1; xx >= 0; xx--)
            {
                Compare(gx, gy, width, height, xx, y, 1, 0);
            }
        }

        // Second pass: bottom-up, pulling from the right neighbour and the row below,
        // then a left-to-right sweep over the same row.
        for (int y = height - 1; y >= 0; y--)
        {
            for (int x = width - 1; x >= 0; x--)
            {
                Compare(gx, gy, width, height, x, y, 1, 0);
                Compare(gx, gy, width, height, x, y, 0, 1);
                Compare(gx, gy, width, height, x, y, -1, 1);
                Compare(gx, gy, width, height, x, y, 1, 1);
            }
            for (int xx = 0; xx < width; xx++)
            {
                Compare(gx, gy, width, height, xx, y, -1, 0);
            }
        }

        // The mapping works out to 0.5 − dist / (2·spread). For example, spread 8 and dist 4 give
        // 0.25, which stores 63. With spread 0 the gradient is infinite and every uncovered pixel
        // becomes 0.
        double gradient = 1.0 / (2.0 * spread);
        var result = new byte[source.Length];
        for (int i = 0; i < source.Length; i++)
        {
            // These are widened to long so the squares of sentinel offsets cannot overflow. An
            // image with no covered pixel comes out all zeros.
            long dx = gx[i];
            long dy = gy[i];
            if (dx == 0 && dy == 0)
            {
                // 127 is the value the ramp approaches at distance 0 (0.5 × 255 truncated), so the
                // field has no jump at the ink edge.
                result[i] = 127;
            }
            else
            {
                double dist = Math.Sqrt(dx * dx + dy * dy);
                double val = 1.0 - (dist + spread) * gradient;
                if (val <= 0)
                    result[i] = 0;
                else
                    result[i] = (byte)Math.Min((int)(val * 255.0), 255);
            }
        }
        return result;
    }

    /// <summary>
    /// Reduces the SDF by box-averaging whole ratio×ratio blocks. Trailing pixels that
    /// do not fill a whole block are dropped.
    /// </summary>
    public static byte[] Downscale(byte[] sdf, int width, int height, int ratio)
    {
        // A ratio of 1 or less, including zero or negative, returns a full-size copy rather than
        // the input array.
        if (ratio <= 1) return (byte[])sdf.Clone();
        // For example, 130×70 at ratio 4 gives 32×17. The last two columns and rows are ignored.
        int outWidth = width / ratio;
        int outHeight = height / ratio;
        var texture = new byte[outWidth * outHeight];
        int area = ratio * ratio;
        double inv = 1.0 / area;
        for (int oy = 0; oy < outHeight; oy++)
        {
            for (int ox = 0; ox < outWidth; ox++)
            {
                int sum = 0;
                int yBase = oy * ratio * width;
                int xBase = ox * ratio;
                for (int by = 0; by < ratio; by++)
                {
                    int row = yBase + by * width + xBase;
                    for (int bx = 0; bx < ratio; bx++)
                        sum += sdf[row + bx];
                }
                // The block average never exceeds 255, so the cast cannot wrap. Halves round up.
                texture[oy * outWidth + ox] = (byte)Math.Round(sum * inv, MidpointRounding.AwayFromZero);
            }
        }
        return texture;
    }

    /// <summary>Tests whether the candidate offset (ox, oy) is closer than the current best for (x, y), updating gx/gy if so.</summary>
    private static void Compare(int[] gx, int[] gy, int width, int height, int x, int y, int ox, int oy)
    {
        int x2 = x + ox;
        int y2 = y + oy;
        // Neighbours outside the image are never candidates.
        if (x2 < 0 || y2 < 0 || x2 >= width || y2 >= height) return;

        int i = y * width + x;
        int j = y2 * width + x2;
        int dx = gx[i];
        int dy = gy[i];
        long squaredDist = (long)dx * dx + (long)dy * dy;

        int newDx = gx[j] + ox;
        int newDy = gy[j] + oy;
        long newSquaredDist = (long)newDx * newDx + (long)newDy * newDy;

        // The comparison is strict, so on equal distances the offset already stored is kept.
        if (newSquaredDist < squaredDist)
        {
            gx[i] = newDx;
            gy[i] = newDy;
        }
    }
}
