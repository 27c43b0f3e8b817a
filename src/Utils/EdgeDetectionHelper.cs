#region Using directives

using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Windows.Media;
using System.Windows.Interop;
using System.Windows;

using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using Point = System.Windows.Point;

#endregion

namespace EdgeDetection.Utils
{
    class EdgeDetectionHelper
    {
        const float thresholdHigh = 20;
        const float thresholdLow = 10;
        const int gaussianMaskSize = 5;
        const float sigmaforGaussianKernel = 2;
        const int resizeDimens = 900;

        #region Public Properties

        public Point LeftUpper { get; set; }

        public Point LeftLower { get; set; }

        public Point RightUpper { get; set; }

        public Point RightLower { get; set; }

        public int ResizedWidth { get; set; }

        public int ResizedHeight { get; set; }

        public bool IsCompleted { get; set; }

        #endregion

        #region Constructor

        public EdgeDetectionHelper(byte[] byteArrayImage)
        {
            System.Drawing.Bitmap bitmap = null;
            System.Drawing.Bitmap resized = null;

            try
            {
                //Convert image to bitmap object
                bitmap = DrawingUtil.GetBitmap(byteArrayImage);
                // Scales the image to a height of about 900 pixels and keeps the aspect ratio. For
                // example, 1200x1600 gives a width of 675, and the height then works out to 900.
                ResizedWidth = (resizeDimens * bitmap.Width) / bitmap.Height;
                // Integer division can make the height come out slightly below 900.
                ResizedHeight = (ResizedWidth * bitmap.Height) / bitmap.Width;

                //Resize bitmap
                resized = ResizeBitmap(bitmap, ResizedWidth, ResizedHeight);

                //Create Canny Edge detection object
                CannyEdgeDetection cannyEdgeDetection = new CannyEdgeDetection(resized, thresholdHigh, thresholdLow, gaussianMaskSize, sigmaforGaussianKernel);

                //Set the boundary points          
                GetEdgePoints(cannyEdgeDetection.GNH);
                IsCompleted = true;
            }
            catch (Exception )
            {
                // Any failure, such as a zero-size image or a line-fitting index error, leaves
                // IsCompleted false and the corners at their defaults.
                IsCompleted = false;
            }
            finally
            {
                if (bitmap != null)
                    bitmap.Dispose();

                if (resized != null)
                    resized.Dispose();
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Function to get the boundary points
        /// </summary>
        /// <param name="matrix">pixel matrix</param>
        private void GetEdgePoints(float[,] matrix)
        {
            int width = matrix.GetLength(0);
            int height = matrix.GetLength(1);

            //Lists to store the boundary points
            List<System.Drawing.Point> lstPointsLeft = new List<System.Drawing.Point>();
            List<System.Drawing.Point> lstPointsRight = new List<System.Drawing.Point>();
            List<System.Drawing.Point> lstPointsUpper = new List<System.Drawing.Point>();
            List<System.Drawing.Point> lstPointsLower = new List<System.Drawing.Point>();

            //Loop through the pixels from left to right
            for (int j = 10; j < height; j++)
            {
                // Skips a 10-pixel margin and searches only the left half. For each row, it keeps
                // the first edge pixel found.
                for (int i = 10; i < width / 2; i++)
                {
                    if (matrix[i, j] != 0)
                    {
                        lstPointsLeft.Add(new System.Drawing.Point(i, j));

                        break;
                    }
                }
            }

            //Left Line
            var lineLeft = GetLineEquation(lstPointsLeft);

            //Loop through the pixels from right to left
            for (int j = 10; j < height; j++)
            {
                // Scans the right half from 10 pixels inside the right border, moving toward the
                // centre.
                for (int i = width - 10; i >= width / 2; i--)
                {
                    if (matrix[i, j] != 0)
                    {
                        lstPointsRight.Add(new System.Drawing.Point(i, j));
                        break;
                    }
                }
            }

            var lineRight = GetLineEquation(lstPointsRight);

            //Loop through the pixels from top to bottom
            for (int i = 10; i < width; i++)
            {
                for (int j = 10; j < height / 2; j++)
                {
                    if (matrix[i, j] != 0)
                    {
                        lstPointsUpper.Add(new System.Drawing.Point(i, j));
                        break;
                    }
                }
            }

            //Upper Line
            var lineUpper = GetLineEquation(lstPointsUpper);

            //Loop through the pixels from bottom to top
            for (int i = 10; i < width; i++)
            {
                for (int j = height - 10; j >= height / 2; j--)
                {
                    if (matrix[i, j] != 0)
                    {
                        lstPointsLower.Add(new System.Drawing.Point(i, j));

                        break;
                    }
                }
            }

            var lineLower = GetLineEquation(lstPointsLower);

            LeftUpper = GetIntersectionPoint(lineLeft, lineUpper);
            LeftLower = GetIntersectionPoint(lineLeft, lineLower);
            RightUpper = GetIntersectionPoint(lineRight, lineUpper);
            RightLower = GetIntersectionPoint(lineRight, lineLower);
        }

        /// <summary>
        /// Gets the intesection between two lines with given equations.
        /// </summary>
        /// <param name="firstLineEq"></param>
        /// <param name="secondLineEq"></param>
        /// <returns></returns>
        private Point GetIntersectionPoint(Tuple<double, double> firstLineEq, Tuple<double, double> secondLineEq)
        {
            //y-intercepts of line1 and line2 is the same (y = mx+c), substract both sides
            // m1x1+c1 = m2x1+c2
            // x1 (m1 - m2) = c2- c1
            //x1 = (c2- c1)/(m1-m2)
            double xPoint = (secondLineEq.Item2 - firstLineEq.Item2) / (firstLineEq.Item1 - secondLineEq.Item1);
            //y = m1x + c
            double yPoint = ((firstLineEq.Item1) * xPoint) + (firstLineEq.Item2);

            // The coordinates are truncated to whole pixels in the resized image's space, not the
            // original's.
            return new Point((int)xPoint, (int)yPoint);
        }

        /// <summary>
        /// Gets the equation of a line using least sum of squares method.
        /// </summary>
        /// <param name="lstLine"></param>
        /// <returns></returns>
        private Tuple<double, double> GetLineEquation(List<System.Drawing.Point> lstLine)
        {
            //Line starts from the minimum number of continuous pixels
            var firstPoint = GetMiddlePointForMaxCountinousElems(10, lstLine.Count / 2, lstLine);
            //Line end to the maximum number of continuous pixels
            var lastPoint = GetMiddlePointForMaxCountinousElems(lstLine.Count / 2, lstLine.Count - 10, lstLine);
            // Stops two picks with the same X from dividing by zero. For near-vertical left and
            // right borders, this gives a very steep slope.
            if (lastPoint.X == firstPoint.X)
                lastPoint.X -= 1;
            //Linear equation of the line
            //Substracting the x and y values
            double resultSlopeLine = (lastPoint.Y - firstPoint.Y) / (double)(lastPoint.X - firstPoint.X);
            //Intercept of the line
            double resultConstantLine = firstPoint.Y - resultSlopeLine * firstPoint.X;

            return new Tuple<double, double>(resultSlopeLine, resultConstantLine);
        }

        private System.Drawing.Point GetMiddlePointForMaxCountinousElems(int startIndex, int stopIndex, List<System.Drawing.Point> lstLine)
        {
            int index = startIndex, maxRunLength = 0, maxRunStart = 0;
            while (index < stopIndex)
            {
                int runLength = 0;
                int runStart = 0;
                while (index < stopIndex)
                {
                    // Two points count as adjacent when neither their X step nor their Y step is
                    // more than 1.
                    if (Math.Abs(lstLine[index].X - lstLine[index - 1].X) < 2 && Math.Abs(lstLine[index].Y - lstLine[index - 1].Y) < 2)
                    {
                        runLength++;
                        if (runStart == 0)
                            runStart = index - 1;
                        index++;
                    }
                    else
                    {
                        break;
                    }
                }
                if (runLength > maxRunLength)
                {
                    maxRunLength = runLength;
                    maxRunStart = runStart;
                }
                index++;
            }

            // Returns the middle element of the longest run. If no run is found, it returns the
            // element at index 0.
            return lstLine[maxRunStart + maxRunLength / 2];
        }

        /// <summary>
        /// Resize given bitmap and returns a new resized bitmap
        /// </summary>
        /// <param name="b"></param>
        /// <param name="nWidth"></param>
        /// <param name="nHeight"></param>
        /// <returns></returns>
        public System.Drawing.Bitmap ResizeBitmap(System.Drawing.Bitmap b, int nWidth, int nHeight)
        {
            // The new bitmap uses the default 32bpp ARGB format. The caller owns it and must
            // dispose of it.
            System.Drawing.Bitmap result = new System.Drawing.Bitmap(nWidth, nHeight);
            using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(result))
            {
                g.DrawImage(b, 0, 0, nWidth, nHeight);
            }
            return result;
        }

        #endregion

    }
}
