/*
 * Holds kernel32 thread and debug-event interop declarations plus two helpers. IsSuspended opens a
 * process's first thread, reads its context only in a 32-bit process, and decides from the managed
 * thread state whether that thread is suspended. StartGuarded runs work on a new thread and logs
 * anything it throws, with a tag.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace AIDesktopTools.Utils
{
    public class ThreadUtils
    {
        [DllImport("kernel32.dll")]
        private static extern IntPtr OpenThread(ThreadAccess dwDesiredAccess, bool bInheritHandle,
            uint dwThreadId);

        [DllImport("kernel32.dll")]
        private static extern bool GetThreadContext(IntPtr hThread, ref CONTEXT lpContext);

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr hObject);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool WaitForDebugEvent(ref DEBUG_EVENT lpDebugEvent,
            uint dwMilliseconds);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool ContinueDebugEvent(uint dwProcessId, uint dwThreadId,
            uint dwContinueStatus);

        /// <summary>
        /// Matches the 32-bit x86 thread context; GetThreadContext fills only the parts selected by
        /// ContextFlags.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct CONTEXT
        {
            public uint ContextFlags;
            public uint Dr0, Dr1, Dr2, Dr3, Dr6, Dr7;
            public FLOATING_SAVE_AREA FloatSave;
            public uint SegGs, SegFs, SegEs, SegDs;
            public uint Edi, Esi, Ebx, Edx, Ecx, Eax;
            public uint Ebp, Eip, SegCs, EFlags, Esp, SegSs;

            /// <summary>
            /// The fixed 512-byte block at the end of the x86 context holds extended register
            /// state; SizeConst keeps the marshalled size equal to the native one.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 512)]
            public byte[] ExtendedRegisters;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct CREATE_PROCESS_DEBUG_INFO
        {
            public IntPtr hFile;
            public IntPtr hProcess;
            public IntPtr hThread;
            public IntPtr lpBaseOfImage;
            public uint dwDebugInfoFileOffset;
            public uint nDebugInfoSize;
            public IntPtr lpThreadLocalBase;
            public IntPtr lpStartAddress;
            public IntPtr lpImageName;
            public ushort fUnicode;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct CREATE_THREAD_DEBUG_INFO
        {
            public IntPtr hThread;
            public IntPtr lpThreadLocalBase;
            public IntPtr lpStartAddress;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct DEBUG_EVENT
        {
            public uint dwDebugEventCode;
            public uint dwProcessId;
            public uint dwThreadId;
            public DEBUG_EVENT_INFO u;
        }

        /// <summary>
        /// Placing every member at offset 0 reproduces the native union; only the member that
        /// matches dwDebugEventCode holds meaningful data.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        private struct DEBUG_EVENT_INFO
        {
            [FieldOffset(0)] public EXCEPTION_DEBUG_INFO Exception;
            [FieldOffset(0)] public CREATE_THREAD_DEBUG_INFO CreateThread;
            [FieldOffset(0)] public CREATE_PROCESS_DEBUG_INFO CreateProcessInfo;
            [FieldOffset(0)] public EXIT_THREAD_DEBUG_INFO ExitThread;
            [FieldOffset(0)] public EXIT_PROCESS_DEBUG_INFO ExitProcessInfo;
            [FieldOffset(0)] public LOAD_DLL_DEBUG_INFO LoadDll;
            [FieldOffset(0)] public UNLOAD_DLL_DEBUG_INFO UnloadDll;
            [FieldOffset(0)] public OUTPUT_DEBUG_STRING_INFO DebugString;
            [FieldOffset(0)] public RIP_INFO RipInfo;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct EXCEPTION_DEBUG_INFO
        {
            public EXCEPTION_RECORD ExceptionRecord;
            public uint dwFirstChance;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct EXCEPTION_RECORD
        {
            public uint ExceptionCode;
            public uint ExceptionFlags;
            public IntPtr ExceptionRecord;
            public IntPtr ExceptionAddress;
            public uint NumberParameters;

            /// <summary>
            /// 15 entries is the native maximum number of exception parameters, so the struct size
            /// matches the native record.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 15)]
            public uint[] ExceptionInformation;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct EXIT_PROCESS_DEBUG_INFO
        {
            public uint dwExitCode;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct EXIT_THREAD_DEBUG_INFO
        {
            public uint dwExitCode;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct FLOATING_SAVE_AREA
        {
            public uint ControlWord;
            public uint StatusWord;
            public uint TagWord;
            public uint ErrorOffset;
            public uint ErrorSelector;
            public uint DataOffset;
            public uint DataSelector;

            /// <summary>
            /// 80 bytes holds the eight 10-byte x87 registers.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 80)]
            public byte[] RegisterArea;

            public uint Cr0NpxState;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct LOAD_DLL_DEBUG_INFO
        {
            public IntPtr hFile;
            public IntPtr lpBaseOfDll;
            public uint dwDebugInfoFileOffset;
            public uint nDebugInfoSize;
            public IntPtr lpImageName;
            public ushort fUnicode;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct OUTPUT_DEBUG_STRING_INFO
        {
            public IntPtr lpDebugStringData;
            public ushort fUnicode;
            public ushort nDebugStringLength;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct RIP_INFO
        {
            public uint dwError;
            public uint dwType;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct UNLOAD_DLL_DEBUG_INFO
        {
            public IntPtr lpBaseOfDll;
        }

        /// <summary>
        /// Access rights passed to OpenThread; IsSuspended requests only the right to read the
        /// context.
        /// </summary>
        private enum ThreadAccess : uint
        {
            THREAD_GET_CONTEXT = 0x0008,
            THREAD_SUSPEND_RESUME = 0x0002,
            THREAD_ALL_ACCESS = 0x001F03FF
        }

        private const uint CONTEXT_INTEGER = 0x00010002;
        private const uint CONTEXT_CONTROL = 0x00010001;
        private const uint CONTEXT_FLOATING_POINT = 0x00010004;
        private const uint CONTEXT_DEBUG_REGISTERS = 0x00010005;
        /// <summary>
        /// Union of the control, integer and floating-point flags above: 0x00010001 | 0x00010002 |
        /// 0x00010004 = 0x00010007.
        /// </summary>
        private const uint CONTEXT_FULL = 0x00010007;
        private const uint STATUS_SINGLE_STEP = 0x00000100;
        private const uint STATUS_TIMEOUT = 0x00000102;

        /// <summary>
        /// 检查线程是否挂起
        /// </summary>
        /// <param name="process"></param>
        /// <returns></returns>
        public static bool IsSuspended(Process process)
        {
            // Only process.Threads[0] is examined; other threads are ignored. An empty Threads
            // collection throws on the index.
            IntPtr hThread = IntPtr.Zero;

            try
            {
                // 获取线程句柄
                hThread = OpenThread(ThreadAccess.THREAD_GET_CONTEXT, false,
                    (uint)process.Threads[0].Id);

                // A zero handle means OpenThread failed, for example because the thread exited or
                // access was denied; this is reported as not suspended.
                if (hThread == IntPtr.Zero)
                    return false;

                var context = new CONTEXT();
                context.ContextFlags = ThreadUtils.CONTEXT_FULL;

                // The context is read only in a 32-bit process, where the CONTEXT layout above
                // matches native. A 64-bit process skips straight to the state check. A failed
                // read returns false; the result itself comes from the managed thread state below.
                if (IntPtr.Size == 4 && !GetThreadContext(hThread, ref context))
                    return false;

                // True when the thread is waiting because it has been suspended.
                var thread = process.Threads[0];
                // Process caches thread information until Refresh is called, so this state
                // reflects when the collection was first read.
                return thread.ThreadState == System.Diagnostics.ThreadState.Wait &&
                       thread.WaitReason == ThreadWaitReason.Suspended;
            }
            finally
            {
                // The handle is closed in every path that opened it, including the early returns.
                if (hThread != IntPtr.Zero)
                    CloseHandle(hThread);
            }
        }

        /// <summary>
        /// Uses a new foreground thread, not the pool, so a long-running body keeps the process
        /// alive after the UI closes. An exception is logged with the tag and swallowed, so it does
        /// not end the process.
        /// </summary>
        public static void StartGuarded(Action body, string tag = null)
        {
            new Thread(() =>
            {
                try
                {
                    body();
                }
                catch (Exception ex)
                {
                    CrashLogger.Log("StartGuarded:" + tag, ex);
                }
            }).Start();
        }
    }
}
