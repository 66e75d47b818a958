/*
 * A static, process-wide watchdog with one background thread. The UI thread writes _lastPongTicks
 * through the posted lambda and the watchdog thread reads it, both through Interlocked.
 * _frozenReported pairs each freeze report with one recovery line. Note can be called from
 * anywhere to set the scene name used in those lines. Start needs Application.Current to exist,
 * and Stop only clears _running, so the thread exits after its current sleep.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace AIDesktopTools.Utils
{
    /// <summary>
    /// UI 线程卡死自动采样探针（进程内）。
    /// 后台线程每秒向 UI Dispatcher 投递一次 lambda；若 UI 线程在 5s 内没有响应该 lambda，
    /// 即判定 UI 卡死，把当前时间戳 + 当下正在处理的场景名一起落入现有 CrashLogger。
    /// 同一次卡死只上报一次；UI 恢复后再打一行恢复日志。
    /// </summary>
    public static class UiFreezeWatchdog
    {
        private const int PingIntervalMs = 1000;
        private const int FreezeThresholdMs = 5000;

        private static Thread _thread;
        private static volatile bool _running = false;
        private static Dispatcher _dispatcher;
        private static long _lastPongTicks = 0;
        private static volatile bool _frozenReported = false;
        // 当前在做的场景：如"中心处理中"/"渲染更新中"/"工具层数据更新中"
        private static volatile string _context = "";

        /// <summary>
        /// 标记当前正在执行的 UI 工作（例如"中心处理中"/"渲染更新中"）。
        /// 卡死时该名字会出现在日志里。
        /// </summary>
        public static void Note(string context)
        {
            _context = context ?? "";
        }

        public static void Start()
        {
            try
            {
                // A second Start while the watchdog is running returns without creating another
                // thread.
                if (_running) return;
                _dispatcher = Application.Current != null ? Application.Current.Dispatcher : null;
                if (_dispatcher == null) return;
                _running = true;
                // This seeds the timestamp with the current time. Left at 0, the first check would
                // measure a stall since year 1 and report a freeze at once.
                Interlocked.Exchange(ref _lastPongTicks, DateTime.UtcNow.Ticks);
                // As a background thread it does not keep the process alive at exit.
                _thread = new Thread(Loop) { IsBackground = true, Name = "UiFreezeWatchdog" };
                _thread.Start();
            }
            catch { /* Watchdog 不影响主流程 */ }
        }

        public static void Stop()
        {
            _running = false;
        }

        private static void Loop()
        {
            while (_running)
            {
                try
                {
                    // Background priority runs only after higher-priority dispatcher work, so a
                    // busy UI delays the pong as well as a blocked one.
                    _dispatcher.BeginInvoke(new Action(() =>
                    {
                        Interlocked.Exchange(ref _lastPongTicks, DateTime.UtcNow.Ticks);
                    }), DispatcherPriority.Background);

                    // Read right after posting, so it mostly reflects earlier pings. If the UI
                    // blocks at t=0, pings at 1 to 5 s queue up, and a check near 5 s sees about
                    // 5000 ms and reports once. After the UI recovers, the queued lambdas refresh
                    // the timestamp and the next check logs recovery.
                    long lastPong = Interlocked.Read(ref _lastPongTicks);
                    double stalledMs = (DateTime.UtcNow - new DateTime(lastPong, DateTimeKind.Utc)).TotalMilliseconds;
                    if (stalledMs >= FreezeThresholdMs)
                    {
                        if (!_frozenReported)
                        {
                            _frozenReported = true;
                            ReportFreeze(stalledMs);
                        }
                    }
                    else if (_frozenReported)
                    {
                        _frozenReported = false;
                        CrashLogger.Log("[UI-FREEZE] UI 已恢复响应(场景: " + _context + ")");
                    }
                }
                catch { /* swallow */ }
                Thread.Sleep(PingIntervalMs);
            }
        }

        private static void ReportFreeze(double stalledMs)
        {
            try
            {
                var proc = Process.GetCurrentProcess();
                var sb = new StringBuilder();
                sb.Append("[UI-FREEZE] UI 线程无响应 ≥ ").Append((int)stalledMs).AppendLine(" ms");
                sb.Append("  场景/模块: ").AppendLine(_context);
                // Integer division to MB truncates; for example, 157,286,400 bytes prints as
                // 150MB.
                sb.Append("  线程数=").Append(proc.Threads.Count)
                  .Append("  工作集=").Append(proc.WorkingSet64 / (1024 * 1024)).Append("MB")
                  .Append("  GC堆=").Append(GC.GetTotalMemory(false) / (1024 * 1024)).AppendLine("MB");
                CrashLogger.Log(sb.ToString());
            }
            catch { /* swallow */ }
        }
    }
}
