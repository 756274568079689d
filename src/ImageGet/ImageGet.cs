using System;
using System.Linq;
using System.Windows.Media.Imaging;
using System.IO;

namespace ImageGet
{
    static class ImageGet
    {
        private static BitmapSource _theImage = null;
        /// <summary>
        /// Loaded lazily on first read. If the load returns null, it is retried on every read until
        /// an image is found or one is set.
        /// </summary>
        public static BitmapSource TheImage
        {
            get
            {
                if (_theImage == null)
                {
                    _theImage = LoadImage();
                }
                return _theImage;
            }
            set
            {
                _theImage = value;
            }
        }

        /// <summary>
        /// Loads a PhotoID JPEG and hands back a BitmapSource of it.  There is no basic lib supported routine for retrieving the
        /// number of frames in a .jpg and the Frames.Count property of BitmapSource (from ImageSource) is alwayrs 1.
        /// #1) If no path is supplied or the supplied path is not a valid image, the application default will be loaded
        /// #2) If the default image is not available, null will be returned from this routine.
        /// </summary>
        /// <param name="srcPath"></param>
        /// <returns></returns>
        public static BitmapSource LoadImage(string srcPath = null)
        {
            string selPath;
            if (srcPath == null)
                selPath = ZalleRia.Properties.Settings.Default.ImagePath + ZalleRia.Properties.Settings.Default.PhotoIDImage;
            else
                selPath = srcPath;

            // Fallback order: the requested path, then the configured default, then images/ next
            // to the executable. If none of them exists, null is returned.
            if (!File.Exists(selPath))
            {
                ZalleRia.iDSPLog.WriteLine($"ImageGet.LoadImage: requested image not found: {selPath}");
                string defaultPath = ZalleRia.Properties.Settings.Default.ImagePath + ZalleRia.Properties.Settings.Default.PhotoIDDefault;
                // Skip this step when the requested file already was the default, since it is
                // known to be missing.
                if (!string.Equals(selPath, defaultPath, StringComparison.OrdinalIgnoreCase) && File.Exists(defaultPath))
                {
                    ZalleRia.iDSPLog.WriteLine($"ImageGet.LoadImage: falling back to default PhotoID image: {defaultPath}");
                    // Changes the saved setting in memory only. It is persisted only if something
                    // else saves the settings.
                    ZalleRia.Properties.Settings.Default.PhotoIDImage = ZalleRia.Properties.Settings.Default.PhotoIDDefault;
                    selPath = defaultPath;
                }
                else
                {
                    // Last-resort fallback: the bundled default shipped
                    // alongside the executable.  If that's missing too, return null so the
                    // caller can decide whether to show a placeholder.
                    string bundledDefault = System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "images", ZalleRia.Properties.Settings.Default.PhotoIDDefault ?? "PhotoID_Stub.jpg");
                    if (File.Exists(bundledDefault))
                    {
                        ZalleRia.iDSPLog.WriteLine($"ImageGet.LoadImage: falling back to shipped default: {bundledDefault}");
                        selPath = bundledDefault;
                    }
                    else
                    {
                        ZalleRia.iDSPLog.WriteLine("ImageGet.LoadImage: no default PhotoID image available; returning null");
                        return null;
                    }
                }
            }

            Stream imageStreamSource;
            try
            {
                imageStreamSource = new FileStream(selPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            }
            catch (Exception ex)
            {
                ZalleRia.iDSPLog.WriteLine($"ImageGet.LoadImage: failed to open '{selPath}': {ex.Message}");
                return null;
            }

            try
            {
                // OnLoad reads the whole image now, so the stream is closed below and the file is
                // not left locked.
                JpegBitmapDecoder jpeg = new JpegBitmapDecoder(
                    imageStreamSource,
                    BitmapCreateOptions.PreservePixelFormat,
                    BitmapCacheOption.OnLoad);
                // A JPEG decodes to a single frame, so frame 0 is the whole image.
                return jpeg.Frames[0];
            }
            catch (Exception ex)
            {
                // Not a valid JPEG: the default is loaded instead, with its own fallback, and null
                // comes back when the image loaded for the default is not valid either.
                ZalleRia.iDSPLog.WriteLine($"ImageGet.LoadImage: '{selPath}' is not a valid image: {ex.Message}");
                string defaultPath = ZalleRia.Properties.Settings.Default.ImagePath + ZalleRia.Properties.Settings.Default.PhotoIDDefault;
                if (string.Equals(srcPath, defaultPath, StringComparison.OrdinalIgnoreCase))
                    return null;
                return LoadImage(defaultPath);
            }
            finally
            {
                imageStreamSource.Dispose();
            }
        }

        /// <summary>
        /// Copies a JPEG, dropping the APP0 to APP15 segments (FFE0 to FFEF) that follow the SOI
        /// marker. The output always begins with FF D8, even when the input did not start with it.
        /// </summary>
        public static Stream PatchAwayExif(Stream inStream, Stream outStream)
        {
            ZalleRia.iDSPLog.WriteLine("Stripping header metadata, EXIF from imported JPEG");
            byte[] twoCharBuffer = new byte[2];
            twoCharBuffer[0] = (byte)inStream.ReadByte();
            // ReadByte returns -1 at end of stream; cast to byte that becomes 0xFF, so a short
            // input is not detected here.
            twoCharBuffer[1] = (byte)inStream.ReadByte();

            if ((twoCharBuffer[0] == 0xff) && (twoCharBuffer[1] == 0xd8))
            {
                SkipAppHeaderSection(inStream);
            }

            outStream.WriteByte(0xff);
            outStream.WriteByte(0xd8);

            int bytesRead;
            byte[] buffer = new byte[4096];
            while ((bytesRead = inStream.Read(buffer, 0, buffer.Length)) > 0)
            {
                outStream.Write(buffer, 0, bytesRead);
            }
            
            return outStream;
        }

        private static void SkipAppHeaderSection(Stream inStream)
        {
            ZalleRia.iDSPLog.WriteLine("Jumping over header ... in JPG");
            byte[] twoCharBuffer = new byte[2];
            twoCharBuffer[0] = (byte)inStream.ReadByte();
            twoCharBuffer[1] = (byte)inStream.ReadByte();

            // Each APPn segment carries a big-endian length that counts its own two length bytes.
            // For example, length 0x0010 means 14 payload bytes follow.
            while ((twoCharBuffer[0] == 0xff) && twoCharBuffer[1] >= 0xe0 && twoCharBuffer[1] <= 0xef)
            {
                int segmentLength = inStream.ReadByte();
                segmentLength = segmentLength << 8;
                segmentLength = segmentLength | inStream.ReadByte();

                for (int i = 0; i < segmentLength - 2; i++)
                {
                    inStream.ReadByte();
                }
                
                twoCharBuffer[0] = (byte)inStream.ReadByte();
                twoCharBuffer[1] = (byte)inStream.ReadByte();
            }

            // Steps back over the first marker that is not APPn so the copy loop keeps it. This
            // needs a seekable input stream.
            inStream.Position -= 2;
        }

        /// <summary>
        /// Pulled the following from a StackOverView question that was labelled WPF but was actually C#WPF Imaging
        /// https://stackoverflow.com/questions/3505350/how-do-i-resize-a-bitmapframe-in-wpf-such-that-the-resized-image-is-of-high-qual
        /// Hopefully JPEG EXIF and PNG, are not indexed the same way.
        /// </summary>
        /// <param name="photo"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <param name="scalingMode"></param>
        /// <returns></returns>
        public static BitmapFrame Resize(BitmapFrame photo, int width, int height, System.Windows.Media.BitmapScalingMode scalingMode)
        {
            var group = new System.Windows.Media.DrawingGroup();
            System.Windows.Media.RenderOptions.SetBitmapScalingMode(group, scalingMode);
            group.Children.Add(new System.Windows.Media.ImageDrawing(photo, new System.Windows.Rect(0, 0, width, height)));
            var targetVisual = new System.Windows.Media.DrawingVisual();
            var targetContext = targetVisual.RenderOpen();
            targetContext.DrawDrawing(group);
            // Fixed at 96 DPI, so the pixel size matches the requested width and height. The
            // source image is stretched to fill it, and its aspect ratio is not kept.
            var target = new System.Windows.Media.Imaging.RenderTargetBitmap(width, height, 96, 96, System.Windows.Media.PixelFormats.Default);
            targetContext.Close();
            // The drawing context must be closed before Render, or the visual renders empty.
            target.Render(targetVisual);
            var targetFrame = System.Windows.Media.Imaging.BitmapFrame.Create(target);
            return targetFrame;
        }
    }
}
