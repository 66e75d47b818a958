using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using AIDesktopTools.Server;

namespace AIDesktopTools.Modules.ThreeDWorkspace
{
    internal sealed class TrellisSubmissionResponse
    {
        public bool IsError { get; set; }
        public string Error { get; set; }
        public string TaskId { get; set; }
    }

    internal sealed class TrellisQueryResponse
    {
        public bool IsError { get; set; }
        public string Error { get; set; }
        public string Status { get; set; }
        public int QueuePosition { get; set; }
        public string ModelUrl { get; set; }
    }

    internal sealed class TrellisDownloadResponse
    {
        public bool IsError { get; set; }
        public string Error { get; set; }
    }

    /// <summary>
    /// Callback-to-task adapter for single-image jobs. As with the multi adapter, the cancellation
    /// token is not forwarded.
    /// </summary>
    internal sealed class FalTrellisClientAdapter : IFalTrellisClient, IFalTrellisQueryDownloadClient
    {
        private readonly FalTrellisAPI api;

        public FalTrellisClientAdapter(FalTrellisAPI api)
        {
            this.api = api ?? throw new ArgumentNullException(nameof(api));
        }

        public Task<TrellisSubmissionResponse> SubmitAsync(string imagePath, string authenticationToken,
            CancellationToken cancellationToken)
        {
            var completion = NewCompletion<TrellisSubmissionResponse>();
            api.run(imagePath, authenticationToken, response =>
            {
                completion.TrySetResult(new TrellisSubmissionResponse
                {
                    IsError = response == null || response.IsError(),
                    Error = response == null ? "Empty Trellis submission response." : response.GetErrorInfo(),
                    TaskId = response == null ? null : response.GetString("id")
                });
            });
            return completion.Task;
        }

        public Task<TrellisQueryResponse> QueryAsync(string remoteTaskId, string authenticationToken,
            CancellationToken cancellationToken)
        {
            var completion = NewCompletion<TrellisQueryResponse>();
            api.query(remoteTaskId, authenticationToken, response =>
            {
                completion.TrySetResult(new TrellisQueryResponse
                {
                    IsError = response == null || response.IsError(),
                    Error = response == null
                        ? "Empty Trellis query response."
                        : (response.IsError() ? response.GetErrorInfo() : response.GetString("error")),
                    Status = response == null ? null : response.GetString("status"),
                    QueuePosition = response == null ? 0 : response.GetInt("queue_position"),
                    ModelUrl = response == null ? null : response.GetString("glb_url")
                });
            });
            return completion.Task;
        }

        public Task<TrellisDownloadResponse> DownloadAsync(string remoteUrl, string destinationPath,
            CancellationToken cancellationToken)
        {
            var completion = NewCompletion<TrellisDownloadResponse>();
            api.downloadModel(remoteUrl, destinationPath, response =>
            {
                completion.TrySetResult(new TrellisDownloadResponse
                {
                    IsError = response == null || response.IsError(),
                    Error = response == null ? "Empty Trellis download response." : response.GetErrorInfo()
                });
            });
            return completion.Task;
        }

        private static TaskCompletionSource<T> NewCompletion<T>()
        {
            return new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        }
    }

    /// <summary>
    /// A prepared input file. It is deleted on dispose only when it was created as a temporary
    /// copy.
    /// </summary>
    internal sealed class PreparedThreeDInput : IDisposable
    {
        private readonly bool deleteOnDispose;

        public PreparedThreeDInput(string path, bool deleteOnDispose)
        {
            Path = ThreeDGuard.Required(path, nameof(path));
            this.deleteOnDispose = deleteOnDispose;
        }

        public string Path { get; private set; }

        public void Dispose()
        {
            // A file that is already gone is not an error, so disposing twice does nothing.
            if (!deleteOnDispose || !File.Exists(Path))
            {
                return;
            }

            try
            {
                File.Delete(Path);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Trellis temporary input cleanup failed: " + ex.Message);
            }
        }
    }
}
