/*
 * Contract for a remote multi-object service run as submit, poll by remote task id, then download
 * a result URL to a local path.
 */
using System.Threading;
using System.Threading.Tasks;

namespace AIDesktopTools.Modules.ThreeDWorkspace;

internal interface IMultiObjectsClient
{
    Task<MultiObjectsSubmissionResponse> SubmitAsync(string imagePath, ThreeDInputSnapshot inputSnapshot, string authenticationToken, CancellationToken cancellationToken);
    Task<MultiObjectsQueryResponse> QueryAsync(string remoteTaskId, string authenticationToken, CancellationToken cancellationToken);
    /// <summary>
    /// Unlike submit and query, download takes no authentication token.
    /// </summary>
    Task<MultiObjectsDownloadResponse> DownloadAsync(string remoteUrl, string destinationPath, CancellationToken cancellationToken);
}
