/*
 * Builds a mirrored, fading reflection strip of square artwork from premultiplied BGRA pixels.
 * Create center-crops the source to a square, scales it to size pixels wide, flips it so the
 * bottom of the image comes first, fades it downward, rounds its top corners, and then passes it
 * to Soften for a one-pixel box blur.
 */
using System;

namespace SoundyNative.Services
{
    internal static class ReflectionPixels
    {
        internal static byte[] Create(byte[] source, int width, int height, int size, int reflectionHeight, double cornerRadius)
        {
            // reflectionHeight must be above 1 because the fade divides by reflectionHeight - 1.
            // The exception names size whichever check fails.
            if (width <= 0 || height <= 0 || size <= 0 || reflectionHeight <= 1 || reflectionHeight > size)
                throw new ArgumentOutOfRangeException(nameof(size));
            // checked makes oversized dimensions throw OverflowException instead of wrapping
            // around.
            if (source.Length != checked(width * height * 4))
                throw new ArgumentException("Expected premultiplied BGRA pixels.", nameof(source));

            int side = Math.Min(width, height);
            // For a 300x200 source, side is 200, left is 50 and top is 0, which crops the middle
            // square.
            int left = (width - side) / 2;
            int top = (height - side) / 2;
            double radius = Math.Clamp(cornerRadius, 0d, size / 2d);
            var output = new byte[checked(size * reflectionHeight * 4)];

            for (int y = 0; y < reflectionHeight; y++)
            {
                // Reads rows from the bottom up. With side 200 and size 100, output row 0 maps to
                // offset 1, giving source row 198.
                int sourceY = top + side - 1 - Math.Min(side - 1, (int)((y + 0.5) * side / size));
                double upward = y / (double)(reflectionHeight - 1);
                // Fade is 0.68 at the first row and falls to 0 at the last row, where the cosine
                // reaches zero.
                double fade = 0.68 * Math.Pow(Math.Cos(upward * Math.PI * 0.5), 1.65);

                for (int x = 0; x < size; x++)
                {
                    double cornerMask = 1d;
                    double distanceToSide = Math.Min(x + 0.5, size - x - 0.5);
                    // Only pixels inside the top-left and top-right radius squares are masked,
                    // which gives anti-aliased rounded top corners.
                    if (y + 0.5 < radius && distanceToSide < radius)
                    {
                        double dx = radius - distanceToSide;
                        double dy = radius - y - 0.5;
                        // With radius 8, the corner pixel (0,0) has dx and dy of 7.5, a distance
                        // of about 10.6 and a mask of 0. Pixels near the arc get partial coverage.
                        cornerMask = Math.Clamp(radius + 0.5 - Math.Sqrt(dx * dx + dy * dy), 0d, 1d);
                    }

                    int sourceX = left + Math.Min(side - 1, (int)((x + 0.5) * side / size));
                    int sourceOffset = (sourceY * width + sourceX) * 4;
                    int targetOffset = (y * size + x) * 4;
                    double alpha = fade * cornerMask;

                    // All four channels, alpha included, are scaled by the same factor, so the
                    // premultiplied form stays consistent.
                    for (int channel = 0; channel < 4; channel++)
                        output[targetOffset + channel] = (byte)Math.Round(source[sourceOffset + channel] * alpha);
                }
            }

            return Soften(output, size, reflectionHeight, radius: 1);
        }

        /// <summary>
        /// A separable box blur: a horizontal pass into a scratch buffer, then a vertical pass over
        /// it. Each pixel averages only the in-bounds samples.
        /// </summary>
        private static byte[] Soften(byte[] source, int width, int height, int radius)
        {
            var horizontal = new byte[source.Length];
            var output = new byte[source.Length];

            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    for (int channel = 0; channel < 4; channel++)
                    {
                        int sum = 0;
                        int count = 0;
                        for (int sample = -radius; sample <= radius; sample++)
                        {
                            int sampleX = x + sample;
                            // The unsigned cast rejects negative and too-large indices in one
                            // comparison. Edge pixels therefore average 2 samples instead of 3.
                            if ((uint)sampleX >= (uint)width)
                                continue;
                            sum += source[(y * width + sampleX) * 4 + channel];
                            count++;
                        }
                        // Integer division truncates, so 10, 20 and 40 average to 23.
                        horizontal[(y * width + x) * 4 + channel] = (byte)(sum / count);
                    }

            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    for (int channel = 0; channel < 4; channel++)
                    {
                        int sum = 0;
                        int count = 0;
                        for (int sample = -radius; sample <= radius; sample++)
                        {
                            int sampleY = y + sample;
                            if ((uint)sampleY >= (uint)height)
                                continue;
                            sum += horizontal[(sampleY * width + x) * 4 + channel];
                            count++;
                        }
                        output[(y * width + x) * 4 + channel] = (byte)(sum / count);
                    }

            return output;
        }
    }
}
