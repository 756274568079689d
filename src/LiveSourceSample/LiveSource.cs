/*
 * Holds a device source object and an error flag, and offers start, stop, dispose and snap calls
 * for the preview window.
 */
namespace LiveSourceSample
{
    internal class LiveSource
    {
        internal object deviceSource;
        internal bool error = true;

        internal LiveSource(object video, object audio)
        {
        }

        internal void Start()
        {
        }

        internal void Stop()
        {
        }

        internal void Dispose()
        {
        }

        internal void Snap()
        {
        }
    }
}
