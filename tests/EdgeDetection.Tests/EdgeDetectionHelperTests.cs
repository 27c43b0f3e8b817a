using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using EdgeDetection.Utils;
using Xunit;

namespace EdgeDetection.Tests
{
    public class EdgeDetectionHelperTests
    {
        [Fact]
        public void CorrectFindsTheCornersOfATiltedDocument()
        {
            // A light page on a dark table, tilted so that its left and right borders lean right
            // going down, with a pen lying beside it; the corners are given in the order the
            // polygon takes them. The pen's edge is a straighter run than the tilted border's
            // steps, so the border's own run must count its diagonal steps as adjacent.
            PointF[] corners = { new PointF(250, 235), new PointF(930, 165), new PointF(1040, 1380), new PointF(360, 1420) };
            byte[] photo;
            using (Bitmap bitmap = new Bitmap(1200, 1600))
            using (Graphics g = Graphics.FromImage(bitmap))
            using (MemoryStream ms = new MemoryStream())
            {
                g.Clear(Color.FromArgb(40, 40, 40));
                g.FillPolygon(Brushes.WhiteSmoke, corners);
                g.FillRectangle(Brushes.LightGray, 80, 540, 20, 180);
                bitmap.Save(ms, ImageFormat.Jpeg);
                photo = ms.ToArray();
            }

            EdgeDetectionHelper ed = new EdgeDetectionHelper(photo);

            Assert.True(ed.IsCompleted);
            Assert.Equal(675, ed.ResizedWidth);
            Assert.Equal(900, ed.ResizedHeight);
            System.Windows.Point[] found = { ed.LeftUpper, ed.RightUpper, ed.RightLower, ed.LeftLower };
            for (int i = 0; i < 4; i++)
            {
                // The corners come in the 675x900 space the edges were found in.
                Assert.InRange(found[i].X, corners[i].X * 0.5625 - 4, corners[i].X * 0.5625 + 4);
                Assert.InRange(found[i].Y, corners[i].Y * 0.5625 - 4, corners[i].Y * 0.5625 + 4);
            }
        }

        [Fact]
        public void BytesThatAreNoImageLeaveTheDetectionIncomplete()
        {
            Assert.False(new EdgeDetectionHelper(new byte[] { 1, 2, 3 }).IsCompleted);
        }
    }
}
