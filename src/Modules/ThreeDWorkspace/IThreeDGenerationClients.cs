/*
 * Client contracts for a remote 3D generation service: a shared base queries a remote task by id
 * with an authentication token and downloads a result URL to a local path, while two derived
 * interfaces add submission of one image or of a list of images. Every call takes a cancellation
 * token.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace AIDesktopTools.Modules.ThreeDWorkspace
{
    internal interface IFalTrellisQueryDownloadClient
    {
        Task<TrellisQueryResponse> QueryAsync(
            string remoteTaskId,
            string authenticationToken,
            CancellationToken cancellationToken);

        Task<TrellisDownloadResponse> DownloadAsync(
            string remoteUrl,
            string destinationPath,
            CancellationToken cancellationToken);
    }

    internal interface IFalTrellisClient : IFalTrellisQueryDownloadClient
    {
        Task<TrellisSubmissionResponse> SubmitAsync(
            string imagePath,
            string authenticationToken,
            CancellationToken cancellationToken);
    }

    internal interface IFalTrellisMultiClient : IFalTrellisQueryDownloadClient
    {
        Task<TrellisSubmissionResponse> SubmitMultiAsync(
            IReadOnlyList<string> imagePaths,
            string authenticationToken,
            CancellationToken cancellationToken);
    }
}
