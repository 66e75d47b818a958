// Stand-in for WindowsRuntimeHelpers (CoreMessagingHelper), written from the program's calls.
using System;
using System.Runtime.InteropServices;
using Windows.System;

namespace WindowsRuntimeHelpers
{
    public static class CoreMessagingHelper
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct DispatcherQueueOptions
        {
            public int dwSize;
            public int threadType;     // DQTYPE_THREAD_CURRENT = 2
            public int apartmentType;  // DQTAT_COM_STA = 2
        }

        [DllImport("CoreMessaging.dll")]
        private static extern int CreateDispatcherQueueController(DispatcherQueueOptions options, out IntPtr dispatcherQueueController);

        /// <summary>
        /// Creates a DispatcherQueue on the calling thread, which must pump messages (the WPF UI
        /// thread does). Throws the HRESULT's exception when the call fails.
        /// </summary>
        public static DispatcherQueueController CreateDispatcherQueueControllerForCurrentThread()
        {
            var options = new DispatcherQueueOptions
            {
                dwSize = Marshal.SizeOf<DispatcherQueueOptions>(),
                threadType = 2,
                apartmentType = 2
            };
            Marshal.ThrowExceptionForHR(CreateDispatcherQueueController(options, out IntPtr raw));
            try
            {
                return DispatcherQueueController.FromAbi(raw);
            }
            finally
            {
                Marshal.Release(raw);
            }
        }
    }
}
