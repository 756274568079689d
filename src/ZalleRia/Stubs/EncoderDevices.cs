/*
 * Lists capture devices by asking OpenCvWebcam for its available cameras and wrapping each as a
 * name plus index. Only the Video type is probed; Audio yields an empty collection.
 */
using System;
using System.Collections.ObjectModel;

namespace ZalleRia.Stubs
{
    public enum EncoderDeviceType
    {
        Video, Audio
    }
    public class EncoderDevice
    {
        public string Name { get; set; }
        public int DeviceIndex { get; set; }
        
        public override string ToString()
        {
            // A null name falls back to a label built from the index, so index 2 shows as "Camera
            // 2".
            return Name ?? $"Camera {DeviceIndex}";
        }
    }

    public static class EncoderDevices
    {
        public static Collection<EncoderDevice> FindDevices(EncoderDeviceType type)
        {
            var ret = new Collection<EncoderDevice>();
            if(type == EncoderDeviceType.Video)
            {
                // Any exception during the probe is swallowed, so the caller gets the devices
                // added before it, possibly none, instead of an error.
                try
                {
                    var cameras = OpenCvWebcam.GetAvailableDevices();
                    foreach(var cam in cameras)
                    {
                        ret.Add(new EncoderDevice()
                        {
                            Name = cam.Name,
                            DeviceIndex = cam.Index
                        });
                    }
                }
                catch(Exception) { }
            }
            return ret;
        }
    }
}
