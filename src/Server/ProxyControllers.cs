/*
 * Contracts for proxying two remote task kinds on the server, video tasks and background removal.
 * Task records are keyed by a user key plus either a request or input key or a remote task id, so
 * they can be found or removed either way. Background removal prepares an image, submits it under
 * a client request id and app token, queries by task id, then downloads the output.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using AIDesktopTools.DataItems;
using AIDesktopTools.Utils;

namespace AIDesktopTools.Server;

internal interface IKlingVideoTaskStore
{
    KlingVideoTaskRecord Find(string userKey, string requestKey);

    KlingVideoTaskRecord FindByTaskId(string userKey, string taskId);

    KlingVideoTaskRecord FindLatestPending(string userKey);

    void Save(KlingVideoTaskRecord record);

    void Remove(string userKey, string requestKey);

    void RemoveByTaskId(string userKey, string taskId);
}

internal interface IRemoveBgTaskStore
{
    RemoveBgTaskRecord Find(string userKey, string inputKey);

    RemoveBgTaskRecord FindByTaskId(string userKey, string taskId);

    void Save(RemoveBgTaskRecord record);

    void Remove(string userKey, string inputKey);

    void RemoveByTaskId(string userKey, string taskId);
}

internal interface IRemoveBgImagePreprocessor
{
    PreparedRemoveBgImage Prepare(string imagePath);
}

internal interface IRemoveBgTransport
{
    Task<RemoveBgTransportResult> SubmitAsync(PreparedRemoveBgImage image, string clientRequestId, string appToken, CancellationToken cancellationToken);

    Task<RemoveBgTransportResult> QueryAsync(string taskId, string appToken, CancellationToken cancellationToken);

    /// <summary>
    /// Download takes only the output URL and no app token.
    /// </summary>
    Task<ResponseData> DownloadAsync(string outputUrl, CancellationToken cancellationToken);
}
