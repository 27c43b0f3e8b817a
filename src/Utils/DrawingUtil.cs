/*
 * Converts images between byte arrays, files, GDI+ Bitmaps and Images, and WPF ImageSources, and
 * resizes bitmaps or changes their pixel format. The byte-array, Bitmap and cropped-piece paths
 * all re-encode into a MemoryStream and pass it to the private stream overload of GetImageSource.
 * That overload decodes with OnLoad caching and freezes the result. ResizeImage and
 * ResizeImagePoorQuality draw onto a 24bpp canvas; for 1bpp sources they use ConvertToRGB before
 * drawing and ConvertToBitonal after, so the result stays 1bpp. All members are static and share
 * no state, and callers own and must dispose the Bitmaps returned.
 */
using System;
using System.Linq;
using System.Drawing;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using System.Windows.Interop;
using System.Windows;
using System.Runtime.InteropServices;
using System.IO;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using PixelFormat = System.Drawing.Imaging.PixelFormat;

namespace EdgeDetection.Utils
{
    /// <summary>
    /// Summary description for DrawingUtil.
    /// </summary>
    class DrawingUtil
    {
        /// <summary>
        /// Native GDI call that frees a GDI object handle; it returns false when the handle is not
        /// a valid GDI object.
        /// </summary>
        [DllImport("gdi32.dll")]
        public static extern bool DeleteObject(IntPtr hObject);

        /// <summary>
        /// Decodes encoded image bytes in any format GDI+ reads; a null array makes MemoryStream
        /// throw ArgumentNullException, and bytes that are not an image make Bitmap throw
        /// ArgumentException.
        /// </summary>
        public static Bitmap GetBitmap(byte[] bytes)
        {
            Bitmap bmp = null;
            // GDI+ reads from the stream for the whole life of the Bitmap, so the stream is left
            // open; it holds only the managed byte array.
            MemoryStream ms = new MemoryStream(bytes);
            bmp = new Bitmap(ms);

            return bmp;
        }

        /// <summary>
        /// Decodes at full size, because a width of zero leaves DecodePixelWidth unset.
        /// </summary>
        public static ImageSource GetImageSource(byte[] imageByteArray)
        {
            return GetImageSource(imageByteArray, 0);
        }

        /// <summary>
        /// A positive decodedPixelWidth downscales during decoding and keeps the aspect ratio
        /// because no height is set; for example, 200 turns a 1000x500 image into 200x100.
        /// </summary>
        public static ImageSource GetImageSource(byte[] imageByteArray, int decodedPixelWidth)
        {
            if (imageByteArray == null)
                return null;

            ImageSource si = null;

            // Disposing the stream here is fine because OnLoad caching has already read every
            // pixel during EndInit.
            using (MemoryStream ms = new MemoryStream(imageByteArray))
            {
                si = GetImageSource(ms, decodedPixelWidth);
            }

            return si;
        }

        /// <summary>
        /// Builds the source straight from the icon's native handle; Int32Rect.Empty takes the
        /// whole icon, and unlike the stream path the result is not frozen.
        /// </summary>
        public static ImageSource GetImageSource(Icon icon)
        {
            if (icon == null)
                return null;

            return System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(
                              icon.Handle,
                              Int32Rect.Empty,
                              System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
        }

        /// <summary>
        /// Re-encodes the bitmap into memory and decodes it back as a frozen WPF image.
        /// </summary>
        public static ImageSource GetImageSource(Bitmap bmp)
        {
            if (bmp == null)
                return null;

            ImageSource imgSource = null;
            using (MemoryStream memoryStream = new MemoryStream())
            {
                // An in-memory bitmap has no encoder for its RawFormat, so saving with that format
                // would fail; it is first redrawn onto a new ARGB bitmap and saved as PNG, which
                // keeps alpha.
                if (bmp.RawFormat.Equals(System.Drawing.Imaging.ImageFormat.MemoryBmp))
                {
                    Bitmap memBmp = new Bitmap(bmp.Width, bmp.Height);

                    using (Graphics g = Graphics.FromImage(memBmp))
                    {
                        g.DrawImage(bmp, 0, 0, bmp.Width, bmp.Height);
                        g.Save();
                    }

                    memBmp.Save(memoryStream, System.Drawing.Imaging.ImageFormat.Png);
                    memBmp.Dispose();
                }
                else
                    bmp.Save(memoryStream, bmp.RawFormat);

                memoryStream.Position = 0;
                imgSource = GetImageSource(memoryStream, 0);
            }

            return imgSource;
        }

        /// <summary>
        /// Copies the rectangle region of originalImage into a new bitmap of the region's size and
        /// returns it as an ImageSource; any exception along the way yields null.
        /// </summary>
        public static ImageSource ExtractImagePiece(Image originalImage, System.Drawing.Rectangle region)
        {
            if (originalImage == null)
                return null;

            Bitmap bitPiece = null;
            System.Drawing.Graphics imgGraphics = null;
            try
            {
                using (Bitmap blank = new Bitmap(region.Width, region.Height, originalImage.PixelFormat))
                    bitPiece = new Bitmap(blank);
                imgGraphics = Graphics.FromImage(bitPiece);

                // Draws at a 1:1 scale in pixels; for example, region (50,20,100,80) copies source
                // x 50..149 and y 20..99 into piece x 0..99 and y 0..79.
                imgGraphics.DrawImage
                (
                    originalImage, //our source image
                    new RectangleF(0, 0, region.Width, region.Height), // Section of the dest image to fill
                    new RectangleF(region.X, region.Y, region.Width, region.Height), // Section of source image to use
                    GraphicsUnit.Pixel
                );

                imgGraphics.Save();

                using (MemoryStream ms = new MemoryStream())
                {
                    // Encodes with the source's own format; for an in-memory source this Save
                    // throws, and the catch returns null.
                    bitPiece.Save(ms, originalImage.RawFormat);
                    ms.Position = 0;
                    // The finally block disposes bitPiece and the Graphics after this call
                    // returns, which works because the ImageSource has already copied the pixels.
                    return GetImageSource(ms, 0);
                }
            }
            catch
            {
                return null;
            }
            finally
            {
                if (bitPiece != null)
                    bitPiece.Dispose();

                if (imgGraphics != null)
                    imgGraphics.Dispose();
            }
        }

        private static ImageSource GetImageSource(MemoryStream imageStream, int decodedPixelWidth)
        {
            BitmapImage bitmapImage = null;
            try
            {
                if (imageStream == null)
                    return null;

                // Rewinds, since callers pass streams they have just written, which sit at their
                // end.
                imageStream.Position = 0;

                bitmapImage = new BitmapImage();
                bitmapImage.BeginInit();
                // OnLoad reads the whole image during EndInit, so callers can dispose the stream
                // afterwards.
                bitmapImage.CacheOption = BitmapCacheOption.OnLoad;

                if (decodedPixelWidth > 0)
                    bitmapImage.DecodePixelWidth = decodedPixelWidth;

                bitmapImage.StreamSource = imageStream;

                //Improve sizing the images
                RenderOptions.SetBitmapScalingMode(bitmapImage, BitmapScalingMode.LowQuality);
                bitmapImage.EndInit();

                // A frozen image is immutable and can be used from threads other than the one that
                // created it.
                if (bitmapImage.CanFreeze)
                    bitmapImage.Freeze();

                return bitmapImage;
            }
            catch
            {
                // On any decode failure, breaks into an attached debugger and then returns null;
                // without a debugger it returns null silently.
                if (System.Diagnostics.Debugger.IsAttached)
                    System.Diagnostics.Debugger.Break();
                return null;
            }
        }

        /// <summary>
        /// Stretches the image to exactly width by height with no aspect ratio kept; the result is
        /// 24bpp RGB, or 1bpp when the source is 1bpp.
        /// </summary>
        public static Bitmap ResizeImage(Image image, int width, int height)
        {
            Bitmap resizedImage = null;

            // Graphics cannot draw onto a 1bpp indexed bitmap, so a blank 1bpp bitmap of the
            // target size is turned into a drawable 24bpp canvas.
            if (image.PixelFormat == PixelFormat.Format1bppIndexed)
            {
                using (Bitmap bitonal = new Bitmap(width, height, PixelFormat.Format1bppIndexed))
                    resizedImage = ConvertToRGB(bitonal);
            }
            else
                resizedImage = new Bitmap(width, height, PixelFormat.Format24bppRgb);

            using (Graphics gr = Graphics.FromImage(resizedImage))
            {
                gr.CompositingQuality = CompositingQuality.HighQuality;
                gr.InterpolationMode = InterpolationMode.HighQualityBicubic;
                gr.SmoothingMode = SmoothingMode.HighQuality;
                gr.DrawImage(image, 0, 0, resizedImage.Width, resizedImage.Height);
            }

            // Thresholds the drawn 24bpp canvas back to 1bpp; the using disposes the intermediate
            // canvas.
            if (image.PixelFormat == PixelFormat.Format1bppIndexed)
                using (Bitmap rgb = resizedImage)
                    resizedImage = ConvertToBitonal(rgb);

            return resizedImage;
        }

        /// <summary>
        /// Same steps as ResizeImage, but with low-quality interpolation and speed-first
        /// compositing and smoothing, trading quality for time.
        /// </summary>
        public static Bitmap ResizeImagePoorQuality(Image image, int width, int height)
        {
            Bitmap resizedImage = null;
            // As in ResizeImage, a 1bpp image is drawn onto a 24bpp canvas and then thresholded
            // back to bitonal.
            if (image.PixelFormat == PixelFormat.Format1bppIndexed)
            {
                using (Bitmap bitonal = new Bitmap(width, height, PixelFormat.Format1bppIndexed))
                    resizedImage = ConvertToRGB(bitonal);
            }
            else
                resizedImage = new Bitmap(width, height, PixelFormat.Format24bppRgb);

            using (Graphics gr = Graphics.FromImage(resizedImage))
            {
                gr.CompositingQuality = CompositingQuality.HighSpeed;
                gr.InterpolationMode = InterpolationMode.Low;
                gr.SmoothingMode = SmoothingMode.HighSpeed;
                gr.DrawImage(image, 0, 0, resizedImage.Width, resizedImage.Height);
            }

            if (image.PixelFormat == PixelFormat.Format1bppIndexed)
                using (Bitmap rgb = resizedImage)
                    resizedImage = ConvertToBitonal(rgb);

            return resizedImage;
        }

        public static byte[] GetBytes(string filePath)
        {
            // A missing path is reported as ArgumentException naming the file, before any open is
            // tried.
            if (!File.Exists(filePath))
                throw new ArgumentException(string.Format("The file {0} does not exist", filePath));

            //We open a file stream to sequentially read the file. ReadAllBytes has memory leaks
            using (FileStream stream = File.OpenRead(filePath))
            {
                //Create the buffer we'll read into.
                byte[] fileBuffer = new byte[stream.Length];
                stream.Read(fileBuffer, 0, fileBuffer.Length);

                return fileBuffer;
            }
        }

        /// <summary>
        /// Any failure, such as a missing file or denied access, returns null instead of throwing;
        /// ToArray hands back a copy of the file bytes.
        /// </summary>
        public static byte[] GetBytesFromFile(string filePath)
        {
            MemoryStream ms = null;
            try
            {
                ms = new MemoryStream(File.ReadAllBytes(filePath));
                return ms.ToArray();
            }
            catch (Exception)
            {
                return null;
            }
            finally
            {
                if (ms != null)
                    ms.Dispose();
            }
        }

        /// <summary>
        /// Decodes bytes into an Image, taking the format from the data; bytes that are not an
        /// image throw ArgumentException.
        /// </summary>
        public static Image ByteArrayToImage(byte[] byteArrayIn)
        {
            // The stream stays open for the image's whole life, as GDI+ may read from it later.
            MemoryStream ms = new MemoryStream(byteArrayIn);
            Image returnImage = Image.FromStream(ms);
            return returnImage;
        }

        /// <summary>
        /// Always re-encodes as JPEG at the default encoder quality, so the bytes are lossy and
        /// lose alpha whatever the input format.
        /// </summary>
        public static byte[] ImageToByteArray(Image imageIn)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                imageIn.Save(ms, ImageFormat.Jpeg);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Linear, case-sensitive search of the installed encoders by MIME type, such as
        /// image/jpeg; returns null when none matches.
        /// </summary>
        public static ImageCodecInfo GetEncoderInfo(string mimeType)
        {
            int j;
            ImageCodecInfo[] encoders;
#pragma warning disable 0618
            encoders = ImageCodecInfo.GetImageEncoders();
            for (j = 0; j < encoders.Length; ++j)
#pragma warning restore 0618
            {
                if (encoders[j].MimeType == mimeType)
                    return encoders[j];
            }
            return null;
        }

        /// <summary>
        /// Convert an image to RGB.
        /// </summary>
        /// <param name="original">The original image.</param>
        /// <returns>The resulting RGB image.</returns>
        public static Bitmap ConvertToRGB(Bitmap original)
        {
            // create the new image
            Bitmap converted = new Bitmap(original.Width, original.Height, PixelFormat.Format24bppRgb);
            // set the resolution
            converted.SetResolution(original.HorizontalResolution, original.VerticalResolution);
            // draw the original image on the new image
            Graphics g = Graphics.FromImage(converted);
            // Because converted has the same DPI as original, the unscaled draw maps pixel for
            // pixel; with different DPI, GDI+ would scale by the DPI ratio.
            g.DrawImageUnscaled(original, 0, 0);
            g.Dispose();

            return converted;
        }

        /// <summary>
        /// Convert an image to a bitonal image.
        /// </summary>
        /// <param name="original">The original image.</param>
        /// <returns>The resulting bitonal image.</returns>
        public static Bitmap ConvertToBitonal(Bitmap original)
        {
            // source is a 32bpp ARGB view of original, so the loop below can assume four bytes per
            // pixel.
            Bitmap source = null;
            // If original bitmap is not already in 32 BPP, ARGB format, then convert
            if (original.PixelFormat != PixelFormat.Format32bppArgb)
            {
                source = new Bitmap(original.Width, original.Height, PixelFormat.Format32bppArgb);
                source.SetResolution(original.HorizontalResolution, original.VerticalResolution);
                using (Graphics g = Graphics.FromImage(source))
                {
                    g.DrawImageUnscaled(original, 0, 0);
                }
            }
            else
            {
                source = original;
            }
            // Lock source bitmap in memory
            BitmapData sourceData = source.LockBits(new Rectangle(0, 0, source.Width, source.Height),
                                     ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);

            // Copy image data to binary array
            int imageSize = sourceData.Stride * sourceData.Height;
            byte[] sourceBuffer = new byte[imageSize];
            // Copies the whole locked buffer, including any padding at the end of each row.
            Marshal.Copy(sourceData.Scan0, sourceBuffer, 0, imageSize);

            // Unlock source bitmap
            source.UnlockBits(sourceData);

            // Create destination bitmap
            Bitmap destination = new Bitmap(source.Width, source.Height, PixelFormat.Format1bppIndexed);
            destination.SetResolution(original.HorizontalResolution, original.VerticalResolution);

            // Lock destination bitmap in memory
            BitmapData destinationData = destination.LockBits(new Rectangle(0, 0, destination.Width, destination.Height),
                                     ImageLockMode.WriteOnly, PixelFormat.Format1bppIndexed);

            // Create destination buffer
            imageSize = destinationData.Stride * destinationData.Height;
            // The buffer starts zeroed, so any pixel that does not pass the threshold stays bit 0,
            // which is black in the default 1bpp palette.
            byte[] destinationBuffer = new byte[imageSize];

            int sourceIndex = 0;
            int destinationIndex = 0;
            int pixelTotal = 0;
            byte destinationValue = 0;
            // Bit mask for the current pixel within the output byte; it starts at 128, so the
            // leftmost pixel of each group of eight lands in the most significant bit.
            int pixelValue = 128;
            int height = source.Height;
            int width = source.Width;
            // Compared with R+G+B, whose maximum is 765; for example, (200,180,150) sums to 530
            // and becomes white, while (170,170,160) sums to 500 and stays black.
            int threshold = 500;

            // Iterate lines
            for (int y = 0; y < height; y++)
            {
                // Each row starts at its buffer's stride rather than at a computed width, since
                // strides include padding; the 1bpp stride is about width/8 rounded up to a
                // multiple of 4 bytes.
                sourceIndex = y * sourceData.Stride;
                destinationIndex = y * destinationData.Stride;
                destinationValue = 0;
                pixelValue = 128;

                // Iterate pixels
                for (int x = 0; x < width; x++)
                {
                    // Compute pixel brightness (i.e. total of Red, Green, and Blue values)
                    pixelTotal = sourceBuffer[sourceIndex] + sourceBuffer[sourceIndex + 1] + sourceBuffer[sourceIndex + 2];
                    // Only the first three bytes of each pixel, the colour channels, are summed,
                    // so alpha does not affect the result.
                    if (pixelTotal > threshold)
                    {
                        destinationValue += (byte)pixelValue;
                    }
                    // The mask reaches 1 after eight pixels, which means the byte is full; it is
                    // stored and the mask resets to 128.
                    if (pixelValue == 1)
                    {
                        destinationBuffer[destinationIndex] = destinationValue;
                        destinationIndex++;
                        destinationValue = 0;
                        pixelValue = 128;
                    }
                    else
                    {
                        pixelValue >>= 1;
                    }
                    // Steps four bytes, skipping the alpha byte.
                    sourceIndex += 4;
                }
                // Writes a partly filled last byte; for example, a width of 10 leaves the mask at
                // 32 after two extra pixels, and that byte's low six bits stay 0.
                if (pixelValue != 128)
                {
                    destinationBuffer[destinationIndex] = destinationValue;
                }
            }

            // Copy binary image data to destination bitmap
            Marshal.Copy(destinationBuffer, 0, destinationData.Scan0, imageSize);

            // Unlock destination bitmap
            destination.UnlockBits(destinationData);

            // Disposes only the temporary 32bpp copy; original remains owned by the caller.
            if (!ReferenceEquals(source, original))
            {
                source.Dispose();
            }

            // The caller owns the returned 1bpp bitmap and must dispose it.
            return destination;
        }
    }
}
