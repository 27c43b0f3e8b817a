using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace EdgeDetection.Utils
{
    /// <summary>
    /// Canny edge detection: grey levels, Gaussian smoothing, Sobel gradients, non-maximum
    /// suppression along the gradient direction, then hysteresis between the two thresholds.
    /// </summary>
    class CannyEdgeDetection
    {
        /// <summary>
        /// Edge map indexed [x, y]: the gradient magnitude at edge pixels and 0 elsewhere.
        /// </summary>
        public float[,] GNH { get; private set; }

        public CannyEdgeDetection(Bitmap input, float highThreshold, float lowThreshold, int gaussianMaskSize, float sigma)
        {
            float[,] smoothed = Smooth(ReadGrey(input), gaussianMaskSize, sigma);
            int width = smoothed.GetLength(0);
            int height = smoothed.GetLength(1);

            float[,] gradientX = new float[width, height];
            float[,] gradientY = new float[width, height];
            float[,] magnitude = new float[width, height];
            for (int x = 0; x < width; x++)
            {
                for (int y = 0; y < height; y++)
                {
                    // Sobel masks on the smoothed grey levels, so the magnitude is in grey-level units.
                    gradientX[x, y] = At(smoothed, x + 1, y - 1) + 2 * At(smoothed, x + 1, y) + At(smoothed, x + 1, y + 1)
                        - At(smoothed, x - 1, y - 1) - 2 * At(smoothed, x - 1, y) - At(smoothed, x - 1, y + 1);
                    gradientY[x, y] = At(smoothed, x - 1, y + 1) + 2 * At(smoothed, x, y + 1) + At(smoothed, x + 1, y + 1)
                        - At(smoothed, x - 1, y - 1) - 2 * At(smoothed, x, y - 1) - At(smoothed, x + 1, y - 1);
                    magnitude[x, y] = (float)Math.Sqrt(gradientX[x, y] * gradientX[x, y] + gradientY[x, y] * gradientY[x, y]);
                }
            }

            float[,] suppressed = new float[width, height];
            for (int x = 0; x < width; x++)
            {
                for (int y = 0; y < height; y++)
                {
                    float gx = gradientX[x, y];
                    float gy = gradientY[x, y];
                    // The gradient direction rounded to the nearest of the 8 neighbours
                    // (tan 67.5 degrees = 2.4142).
                    int dx = Math.Abs(gy) > 2.4142f * Math.Abs(gx) ? 0 : 1;
                    int dy = Math.Abs(gx) > 2.4142f * Math.Abs(gy) ? 0 : (gx * gy < 0 ? -1 : 1);
                    if (magnitude[x, y] >= At(magnitude, x + dx, y + dy) && magnitude[x, y] >= At(magnitude, x - dx, y - dy))
                        suppressed[x, y] = magnitude[x, y];
                }
            }

            GNH = new float[width, height];
            Stack<Point> pending = new Stack<Point>();
            for (int x = 0; x < width; x++)
            {
                for (int y = 0; y < height; y++)
                {
                    if (suppressed[x, y] >= highThreshold)
                    {
                        GNH[x, y] = suppressed[x, y];
                        pending.Push(new Point(x, y));
                    }
                }
            }

            // A pixel that reaches the low threshold is an edge when it touches an edge pixel.
            while (pending.Count > 0)
            {
                Point edge = pending.Pop();
                for (int x = Math.Max(0, edge.X - 1); x <= Math.Min(width - 1, edge.X + 1); x++)
                {
                    for (int y = Math.Max(0, edge.Y - 1); y <= Math.Min(height - 1, edge.Y + 1); y++)
                    {
                        if (GNH[x, y] == 0 && suppressed[x, y] >= lowThreshold)
                        {
                            GNH[x, y] = suppressed[x, y];
                            pending.Push(new Point(x, y));
                        }
                    }
                }
            }
        }

        private static float[,] ReadGrey(Bitmap input)
        {
            BitmapData data = input.LockBits(new Rectangle(0, 0, input.Width, input.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            byte[] pixels = new byte[data.Stride * data.Height];
            Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);
            input.UnlockBits(data);

            float[,] grey = new float[input.Width, input.Height];
            for (int y = 0; y < input.Height; y++)
            {
                for (int x = 0; x < input.Width; x++)
                {
                    // 32bpp ARGB holds B, G, R at offsets 0 to 2.
                    int index = y * data.Stride + x * 4;
                    grey[x, y] = 0.114f * pixels[index] + 0.587f * pixels[index + 1] + 0.299f * pixels[index + 2];
                }
            }
            return grey;
        }

        private static float[,] Smooth(float[,] grey, int maskSize, float sigma)
        {
            int radius = maskSize / 2;
            float[] mask = new float[2 * radius + 1];
            float sum = 0;
            for (int k = -radius; k <= radius; k++)
                sum += mask[k + radius] = (float)Math.Exp(-k * k / (2 * sigma * sigma));
            for (int k = 0; k < mask.Length; k++)
                mask[k] /= sum;

            // The Gaussian is separable: one pass along the rows, then one along the columns.
            return Convolve(Convolve(grey, mask, 1, 0), mask, 0, 1);
        }

        private static float[,] Convolve(float[,] values, float[] mask, int stepX, int stepY)
        {
            int radius = mask.Length / 2;
            float[,] result = new float[values.GetLength(0), values.GetLength(1)];
            for (int x = 0; x < values.GetLength(0); x++)
            {
                for (int y = 0; y < values.GetLength(1); y++)
                {
                    for (int k = -radius; k <= radius; k++)
                        result[x, y] += mask[k + radius] * At(values, x + k * stepX, y + k * stepY);
                }
            }
            return result;
        }

        /// <summary>
        /// Reads a value with the coordinates clamped to the array, so the border repeats outward.
        /// </summary>
        private static float At(float[,] values, int x, int y)
        {
            x = Math.Max(0, Math.Min(values.GetLength(0) - 1, x));
            y = Math.Max(0, Math.Min(values.GetLength(1) - 1, y));
            return values[x, y];
        }
    }
}
