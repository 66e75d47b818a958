/*
 * Application class that allows one running instance per user session through a named mutex and
 * sends unhandled exceptions from the dispatcher, AppDomain and task scheduler to CrashLogger. The
 * constructor wires these handlers before any window exists. OnStartup checks the mutex before it
 * initializes languages. OnExit releases the mutex only when this process owns it, so a second
 * instance never releases the first one's mutex.
 */
using System;
using System.Threading;
using System.Windows;
using AIDesktopTools.Utils;
using Windows.System;
using WindowsRuntimeHelpers;

namespace AIDesktopTools
{
    public partial class App : Application
    {
        /// <summary>
        /// The Local\ prefix puts the mutex in the per-session namespace, so instances in different
        /// user sessions do not block each other.
        /// </summary>
        private const string SingleInstanceMutexName = @"Local\DesignToolbox.MainApp";

        /// <summary>
        /// Created for the UI thread in the constructor and kept in a field so it stays referenced
        /// for the App's lifetime.
        /// </summary>
        private DispatcherQueueController _controller;
        private Mutex _singleInstanceMutex;
        /// <summary>
        /// True only when this process created the mutex; OnExit checks it before calling
        /// ReleaseMutex.
        /// </summary>
        private bool _ownsSingleInstanceMutex;

        public App()
        {
            //NODIFY BindingAsync渲染报错
            System.Windows.Media.RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.Default;

            _controller = CoreMessagingHelper.CreateDispatcherQueueControllerForCurrentThread();

            DispatcherUnhandledException += App_DispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += App_DomainUnhandledException;
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += App_UnobservedTaskException;
        }

        /// <summary>
        /// 非 UI 线程未处理异常兜底：从异常边界记录托盘/后台线程、Win32 回调等来源的完整堆栈。
        /// </summary>
        private void App_DomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject can be any thrown object, so a non-Exception value is wrapped by its
            // string and CrashLogger still receives an Exception.
            var ex = e.ExceptionObject as Exception;
            var title = "AppDomain.UnhandledException IsTerminating=" + e.IsTerminating;
            CrashLogger.Log(title, ex ?? new Exception(e.ExceptionObject?.ToString() ?? "unknown non-Exception throw"));
        }

        private void App_UnobservedTaskException(object sender, System.Threading.Tasks.UnobservedTaskExceptionEventArgs e)
        {
            CrashLogger.Log("TaskScheduler.UnobservedTaskException", e.Exception);
            // Marking the exception observed stops the runtime from escalating it after it has
            // been logged.
            e.SetObserved();
        }

        /// <summary>
        /// WPF Dispatcher 未处理异常捕获：记录日志 + 尝试恢复，防止闪退
        /// </summary>
        private void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            var ex = e.Exception;
            var msg = $"[App] 未处理异常: {ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}";
            if (ex.InnerException != null)
                msg += $"\n--- InnerException ---\n{ex.InnerException.GetType().Name}: {ex.InnerException.Message}\n{ex.InnerException.StackTrace}";
            System.Diagnostics.Trace.WriteLine(msg);
            CrashLogger.Log("DispatcherUnhandledException", ex);

            // 对于可恢复的异常（如跨线程 DependencySource 异常），标记为已处理防止闪退
            if (ex.Message.Contains("DependencySource") || 
                (ex.InnerException != null && ex.InnerException.Message.Contains("DependencySource")))
            {
                System.Diagnostics.Trace.WriteLine("[App] DependencySource 跨线程异常已捕获，不闪退");
                e.Handled = true;
            }
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            // Runs before base.OnStartup so a duplicate instance shuts down with exit code 0 and
            // never initializes languages.
            if (!TryAcquireSingleInstanceMutex())
            {
                Shutdown(0);
                return;
            }

            base.OnStartup(e);
            LanguageManager.Initialize();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            try
            {
                if (_ownsSingleInstanceMutex && _singleInstanceMutex != null)
                    _singleInstanceMutex.ReleaseMutex();
            }
            catch (ApplicationException ex)
            {
                System.Diagnostics.Trace.WriteLine("[App] Failed to release single-instance mutex: " + ex.Message);
            }
            finally
            {
                // Disposal runs even if the release threw, so the handle is closed on every exit
                // path.
                _singleInstanceMutex?.Dispose();
                _singleInstanceMutex = null;
                _ownsSingleInstanceMutex = false;
            }

            base.OnExit(e);
        }

        private bool TryAcquireSingleInstanceMutex()
        {
            try
            {
                // With initiallyOwned set to true, ownership is granted only when createdNew is
                // true; an existing mutex is opened without ownership and is disposed below.
                _singleInstanceMutex = new Mutex(true, SingleInstanceMutexName, out var createdNew);
                _ownsSingleInstanceMutex = createdNew;

                if (!createdNew)
                {
                    System.Diagnostics.Trace.WriteLine("[App] Another DesignToolbox instance is already running.");
                    _singleInstanceMutex.Dispose();
                    _singleInstanceMutex = null;
                    return false;
                }

                return true;
            }
            catch (UnauthorizedAccessException ex)
            {
                // The mutex exists but this process cannot open it, which is treated as another
                // instance already running.
                System.Diagnostics.Trace.WriteLine("[App] Single-instance mutex exists but cannot be opened: " + ex.Message);
                return false;
            }
            catch (Exception ex)
            {
                // Any other failure is logged and startup continues, so the app runs without the
                // single-instance guard.
                CrashLogger.Log("SingleInstanceMutex", ex);
                return true;
            }
        }
    }
}
