using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace AIDesktopTools.Agent
{
    /// <summary>
    /// 专用 STA 线程，用于跨进程 COM 调用（如 Rhino.Interop）。
    /// 
    /// 为什么需要独立 STA 线程：
    /// 1. Rhino.Interop 底层使用 Windows COM 进行 RPC 通信
    /// 2. COM 对象要求在 STA（Single-Threaded Apartment）线程上活动
    /// 3. .NET ThreadPool 线程是 MTA（Multi-Threaded Apartment），跨进程 COM 调用会失败
    /// 
    /// 典型报错：
    /// - "An error occurred while accessing an interface on another process."
    /// - "The remote procedure call failed."
    /// 
    /// 使用方式：
    ///   await _staThread.RunAsync(() => dynamicRhino.SomeMethod());
    /// </summary>
    public sealed class StaComThread : IDisposable
    {
        private Thread _thread;
        private BlockingCollection<Action> _workQueue;
        private readonly ManualResetEventSlim _threadReady = new ManualResetEventSlim(false);
        private volatile bool _disposed = false;

        public bool IsRunning => _thread != null && _thread.IsAlive;

        /// <summary>
        /// 启动 STA 线程
        /// </summary>
        public void Start()
        {
            // Start only runs once. Calling it again, even after Dispose, does nothing.
            if (_thread != null) return;

            _workQueue = new BlockingCollection<Action>();
            _threadReady.Reset();

            _thread = new Thread(ThreadProc)
            {
                Name = "StaComThread",
                IsBackground = true
            };
            _thread.SetApartmentState(ApartmentState.STA);
            _thread.Start();

            // 等待线程启动完成
            _threadReady.Wait(TimeSpan.FromSeconds(5));
        }

        private void ThreadProc()
        {
            _threadReady.Set();

            while (!_disposed)
            {
                try
                {
                    // 带超时地等待工作项，以便定期检查是否已释放
                    if (_workQueue.TryTake(out var action, 50))
                    {
                        action();
                    }
                }
                catch (Exception ex)
                {
                    // 记录但不退出线程
                    System.Diagnostics.Trace.WriteLine($"[StaComThread] Work item error: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// 在 STA 线程上执行操作并返回结果
        /// </summary>
        public Task<T> RunAsync<T>(Func<T> func, int timeoutMs = 30000)
        {
            // After dispose, or before Start, this returns default(T) instead of failing, so
            // callers cannot tell that no work was run.
            if (_disposed || _workQueue == null) return Task.FromResult(default(T));

            var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            var cts = new CancellationTokenSource(timeoutMs);
            
            // The timeout only cancels the returned task. The queued work still runs later on the
            // STA thread, and its result is then discarded.
            cts.Token.Register(() => tcs.TrySetCanceled());

            // Work runs in the order queued, one item at a time, so one slow call delays
            // everything behind it.
            _workQueue.Add(() =>
            {
                try
                {
                    var result = func();
                    tcs.TrySetResult(result);
                }
                catch (Exception ex)
                {
                    tcs.TrySetException(ex);
                }
                finally
                {
                    cts.Dispose();
                }
            });

            return tcs.Task;
        }

        /// <summary>
        /// 在 STA 线程上执行操作（无返回值）
        /// </summary>
        public Task RunAsync(Action action, int timeoutMs = 30000)
        {
            return RunAsync(() => { action(); return 0; }, timeoutMs);
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;

            _workQueue?.CompleteAdding();
            // The join waits up to 3 seconds. The thread is a background thread, so it cannot keep
            // the process alive past that.
            _thread?.Join(3000);
            
            _workQueue?.Dispose();
            _threadReady?.Dispose();
        }
    }
}
