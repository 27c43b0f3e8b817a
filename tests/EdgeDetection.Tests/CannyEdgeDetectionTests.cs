using System;
using System.Drawing;
using EdgeDetection.Utils;
using Xunit;

namespace EdgeDetection.Tests
{
    public class CannyEdgeDetectionTests
    {
        // Draws a grey-level picture and detects its edges with the parameters EdgeDetectionHelper passes.
        private static float[,] Detect(int width, int height, Func<int, int, int> grey)
        {
            using (Bitmap bitmap = new Bitmap(width, height))
            {
                for (int x = 0; x < width; x++)
                {
                    for (int y = 0; y < height; y++)
                    {
                        int level = grey(x, y);
                        bitmap.SetPixel(x, y, Color.FromArgb(level, level, level));
                    }
                }
                return new CannyEdgeDetection(bitmap, 20, 10, 5, 2).GNH;
            }
        }

        // Non-maximum suppression leaves a line one or two pixels thick across an edge.
        private static void AssertThinEdgeAcross(float[,] gnh, int x, int y, int dx, int dy)
        {
            int count = 0;
            for (int k = -4; k <= 4; k++)
            {
                if (gnh[x + k * dx, y + k * dy] != 0)
                    count++;
            }
            Assert.InRange(count, 1, 2);
        }

        [Fact]
        public void LightRectangleGivesEdgesOnItsFourSidesOnly()
        {
            float[,] gnh = Detect(100, 80, (x, y) => x >= 25 && x < 75 && y >= 20 && y < 60 ? 200 : 30);

            Assert.Equal(100, gnh.GetLength(0));
            AssertThinEdgeAcross(gnh, 25, 40, 1, 0);
            AssertThinEdgeAcross(gnh, 75, 40, 1, 0);
            AssertThinEdgeAcross(gnh, 50, 20, 0, 1);
            AssertThinEdgeAcross(gnh, 50, 60, 0, 1);
            for (int x = 0; x < 100; x++)
            {
                for (int y = 0; y < 80; y++)
                {
                    if ((x > 30 && x < 70 && y > 25 && y < 55) || x < 20 || x > 80 || y < 15 || y > 65)
                        Assert.Equal(0, gnh[x, y]);
                }
            }
        }

        [Fact]
        public void WeakEdgeIsKeptOnlyWhereItJoinsAStrongOne()
        {
            // Below y = 40 the contrast fades from 100 to a weak 8 grey levels along one straight
            // edge; above it a faint rectangle has the same weak contrast on every side.
            float[,] gnh = Detect(200, 80, (x, y) => y >= 40 ? Math.Max(108, 200 - x)
                : (x >= 60 && x < 140 && y >= 10 && y < 25 ? 108 : 100));

            AssertThinEdgeAcross(gnh, 20, 40, 0, 1);
            AssertThinEdgeAcross(gnh, 180, 40, 0, 1);
            Assert.InRange(Math.Max(gnh[180, 39], gnh[180, 40]), 10, 20);
            for (int x = 0; x < 200; x++)
            {
                for (int y = 0; y < 33; y++)
                    Assert.Equal(0, gnh[x, y]);
            }
        }
    }
}
