/*
 * STAND-IN for Windows.UI.ViewManagement and Windows.UI.Core (a Windows-only host). A console run
 * has no window: the preferred launch size is empty and no thread has a CoreWindow.
 */
using Windows.Foundation;

namespace Windows.UI.ViewManagement
{
    public sealed class ApplicationView
    {
        public static Size PreferredLaunchViewSize { get; set; }
    }
}

namespace Windows.UI.Core
{
    public sealed class CoreWindow
    {
        public Rect Bounds { get; internal set; }

        public static CoreWindow GetForCurrentThread() => null;
    }
}
