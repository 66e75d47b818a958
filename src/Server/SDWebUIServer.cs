using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using AIDesktopTools.Utils;

namespace AIDesktopTools.Server
{
    /// <summary>
    /// The user's own Stable Diffusion web UI, a program outside this one: StartServer runs its
    /// launch script with the API on, and a worker keeps asking the API at baseUrl whether it answers.
    /// </summary>
    public class SDWebUIServer
    {
        public bool isConnected = false;
        /// <summary>Raised on the worker's thread when the web UI first answers, and again after it was lost.</summary>
        public event Action Connected;
        public readonly string baseUrl;
        private Process process;
        private volatile bool isWorkerExit;

        public SDWebUIServer(string baseUrl)
        {
            this.baseUrl = baseUrl;
        }

        /// <summary>
        /// A missing launch file starts nothing, for a web UI the user has running already.
        /// </summary>
        public void StartServer(string launchFile)
        {
            if (File.Exists(launchFile))
            {
                process = Process.Start(new ProcessStartInfo(launchFile, "--api") { WorkingDirectory = Path.GetDirectoryName(launchFile) });
            }
            isWorkerExit = false;
            HttpUtils http = new HttpUtils(baseUrl);
            new Thread(() =>
            {
                while (!isWorkerExit)
                {
                    http.Get("/sdapi/v1/progress", resp =>
                    {
                        bool wasConnected = isConnected;
                        isConnected = !resp.isError;
                        if (isConnected && !wasConnected)
                        {
                            Connected?.Invoke();
                        }
                    });
                    Thread.Sleep(2000);
                }
            }) { IsBackground = true }.Start();
        }

        public void StopWorker()
        {
            isWorkerExit = true;
        }

        /// <summary>
        /// Ends the web UI only when this program started it.
        /// </summary>
        public void CloseServer()
        {
            if (process != null && !process.HasExited)
            {
                process.Kill(true);
            }
        }
    }
}
