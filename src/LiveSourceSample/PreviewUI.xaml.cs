/*
 * Preview window wrapping a LiveSource built from the chosen video and audio devices. The
 * constructor shows an error message and closes the window when the source reports an error;
 * otherwise panel1 is sized to the requested size. The encode toggle starts and stops the source,
 * and closing the window stops and disposes it. Snap grabs the pixels shown over panel1 on screen
 * as a WPF BitmapSource.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media.Imaging;
using ZalleRia.Stubs;

namespace LiveSourceSample
{
    /// <summary>
    /// Interaction logic for PreviewUI.xaml
    /// </summary>
    public partial class PreviewUI : Window
    {
        private LiveSource source;

        /// <summary>
        /// Needed to free the GDI bitmap handle that GetHbitmap creates in BitmapToBitmapSource.
        /// </summary>
        [DllImport("gdi32.dll")]
        public static extern bool DeleteObject(IntPtr hObject);

        public PreviewUI(EncoderDevice video, EncoderDevice audio, System.Drawing.Size size)
        {
            InitializeComponent();
            source = new LiveSource(video, audio);
            // On error the constructor returns right after Close, so panel1 is never sized.
            if (source.error == true)
            {
                MessageBox.Show("No available Video capture devices detected.\r\nUse the Setup Tab to select a device", "Live Source Sample", MessageBoxButton.OK, MessageBoxImage.Error);
                this.Close();
                return;
            }
            panel1.Size = size;
        }

        private void OnClosing(object sender, CancelEventArgs e)
        {
            source.Stop();
            source.Dispose();
        }

        private void EncodeButton_Checked(object sender, RoutedEventArgs e)
        {
            source.Start();
        }

        private void EncodeButton_Unchecked(object sender, RoutedEventArgs e)
        {
            source.Stop();
        }

        // this one draws from SCREEN
        public BitmapSource Snap()
        {
            Rectangle r = panel1.ClientRectangle;

            // copy the panel's area from the screen
            Bitmap bmp = new Bitmap(r.Width, r.Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            // The copy reads whatever is on screen at the panel's position, so overlapping windows
            // are captured too and the panel must be visible; the bitmap matches the client area
            // size.
            System.Drawing.Point screen = panel1.PointToScreen(new System.Drawing.Point(panel1.ClientRectangle.X, panel1.ClientRectangle.Y));
            Graphics gp = Graphics.FromImage(bmp);
            gp.CopyFromScreen(screen, System.Drawing.Point.Empty, new System.Drawing.Size(panel1.ClientRectangle.Width, panel1.ClientRectangle.Height));
            gp.Dispose();
            BitmapSource img = BitmapToBitmapSource(bmp);
            bmp.Dispose();
            return(img);
        }

        private BitmapSource BitmapToBitmapSource(Bitmap bitmap)
        {
            // GetHbitmap makes a GDI bitmap that the garbage collector does not free. The finally
            // deletes it even when conversion throws, once the WPF source has been built from it.
            IntPtr hBitmap = bitmap.GetHbitmap();
            try
            {
                return System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
                    hBitmap, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            }
            finally
            {
                DeleteObject(hBitmap);
            }
        }
    }
}
