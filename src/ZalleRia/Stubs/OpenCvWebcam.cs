using System.Collections.Generic;
using OpenCvSharp;

namespace ZalleRia.Stubs
{
    /// <summary>
    /// Lists the cameras that OpenCV can open, by index from 0 up to the first index that does not
    /// open. OpenCV reports no device names, so Name stays null.
    /// </summary>
    public static class OpenCvWebcam
    {
        public class WebcamInfo
        {
            public string Name { get; set; }
            public int Index { get; set; }
        }

        public static List<WebcamInfo> GetAvailableDevices()
        {
            List<WebcamInfo> cameras = new List<WebcamInfo>();
            for (int index = 0; ; index++)
            {
                using (VideoCapture capture = new VideoCapture(index))
                {
                    if (!capture.IsOpened())
                    {
                        return cameras;
                    }
                }
                cameras.Add(new WebcamInfo() { Index = index });
            }
        }
    }
}
