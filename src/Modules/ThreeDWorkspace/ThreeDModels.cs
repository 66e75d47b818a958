/*
 * Defines the immutable value types passed between the 3D workspace pieces: composite keys for a
 * job or a finalization, the viewer payload and finished task result, validation and submission
 * outcomes, the run context built before submission, and the progress updates sent while a run is
 * observed. Required strings pass through ThreeDGuard.Required, so a blank or whitespace-only id
 * fails with ArgumentException when the object is built. ThreeDRunContext.Create is the checked
 * entry point. It resolves the mode, validates the input and computes the cost, and the context it
 * returns is what the runners submit, store and attach to each ThreeDRunUpdate.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace AIDesktopTools.Modules.ThreeDWorkspace
{
    /// <summary>
    /// Identifies one generation within one account. Equality and hashing are ordinal and
    /// case-sensitive, so "A" and "a" are different keys. The constructor guarantees non-blank ids,
    /// but default(ThreeDJobKey) still has null ids, which Equals and GetHashCode tolerate.
    /// </summary>
    internal struct ThreeDJobKey : IEquatable<ThreeDJobKey>
    {
        public ThreeDJobKey(string accountId, string generationId)
        {
            AccountId = ThreeDGuard.Required(accountId, nameof(accountId));
            GenerationId = ThreeDGuard.Required(generationId, nameof(generationId));
        }

        public string AccountId { get; private set; }
        public string GenerationId { get; private set; }

        public bool Equals(ThreeDJobKey other)
        {
            return string.Equals(AccountId, other.AccountId, StringComparison.Ordinal) &&
                   string.Equals(GenerationId, other.GenerationId, StringComparison.Ordinal);
        }

        public override bool Equals(object obj)
        {
            return obj is ThreeDJobKey && Equals((ThreeDJobKey)obj);
        }

        /// <summary>
        /// Combines the two ordinal hashes with the multiplier 397, so swapped ids hash
        /// differently. If the account hash is 1 and the generation hash is 2, the result is
        /// (1*397)^2 = 399; swapped, it is (2*397)^1 = 795. unchecked lets the multiplication wrap
        /// instead of throwing in a checked context, and a null id counts as 0.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                return ((AccountId == null ? 0 : StringComparer.Ordinal.GetHashCode(AccountId)) * 397) ^
                       (GenerationId == null ? 0 : StringComparer.Ordinal.GetHashCode(GenerationId));
            }
        }

        /// <summary>
        /// Produces "account:generation", for example "a1:g7". A default key gives just ":" because
        /// Concat treats null as empty.
        /// </summary>
        public override string ToString()
        {
            return string.Concat(AccountId, ":", GenerationId);
        }
    }

    /// <summary>
    /// Identifies one finalization by account, mode and generation, so the same generation
    /// finalized under two modes gets two distinct keys.
    /// </summary>
    internal struct ThreeDFinalizationKey : IEquatable<ThreeDFinalizationKey>
    {
        public ThreeDFinalizationKey(string accountId, string modeId, string generationId)
        {
            AccountId = ThreeDGuard.Required(accountId, nameof(accountId));
            ModeId = ThreeDGuard.Required(modeId, nameof(modeId));
            GenerationId = ThreeDGuard.Required(generationId, nameof(generationId));
        }

        public string AccountId { get; private set; }
        public string ModeId { get; private set; }
        public string GenerationId { get; private set; }

        public bool Equals(ThreeDFinalizationKey other)
        {
            return string.Equals(AccountId, other.AccountId, StringComparison.Ordinal) &&
                   string.Equals(ModeId, other.ModeId, StringComparison.Ordinal) &&
                   string.Equals(GenerationId, other.GenerationId, StringComparison.Ordinal);
        }

        public override bool Equals(object obj)
        {
            return obj is ThreeDFinalizationKey && Equals((ThreeDFinalizationKey)obj);
        }

        /// <summary>
        /// Folds the three hashes from left to right as ((account*397)^mode)*397^generation.
        /// Multiplication binds tighter than XOR, so the generation hash is XORed in last.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                return (((AccountId == null ? 0 : StringComparer.Ordinal.GetHashCode(AccountId)) * 397) ^
                        (ModeId == null ? 0 : StringComparer.Ordinal.GetHashCode(ModeId))) * 397 ^
                       (GenerationId == null ? 0 : StringComparer.Ordinal.GetHashCode(GenerationId));
            }
        }
    }

    internal sealed class ThreeDViewerPart
    {
        public ThreeDViewerPart(int order, string remoteUrl, string localPath, string metadataJson = null)
        {
            Order = order;
            RemoteUrl = remoteUrl;
            LocalPath = localPath;
            MetadataJson = metadataJson;
        }

        public int Order { get; private set; }
        public string RemoteUrl { get; private set; }
        public string LocalPath { get; private set; }
        public string MetadataJson { get; private set; }
    }

    /// <summary>
    /// Describes what the viewer should load and can only be built through Single or Assembly,
    /// because the constructor is private. Parts is never null: a null sequence becomes an empty
    /// read-only list. The sequence is copied into an array, so later changes to the caller's
    /// collection do not show through.
    /// </summary>
    internal sealed class ThreeDViewerPayload
    {
        private ThreeDViewerPayload(ThreeDViewerPayloadKind kind, string primaryModelPath, string combinedFallbackPath,
            IEnumerable<ThreeDViewerPart> parts, string assemblyMetadataJson)
        {
            Kind = kind;
            PrimaryModelPath = primaryModelPath;
            CombinedFallbackPath = combinedFallbackPath;
            Parts = new ReadOnlyCollection<ThreeDViewerPart>((parts ?? Enumerable.Empty<ThreeDViewerPart>()).ToArray());
            AssemblyMetadataJson = assemblyMetadataJson;
        }

        public ThreeDViewerPayloadKind Kind { get; private set; }
        public string PrimaryModelPath { get; private set; }
        public string CombinedFallbackPath { get; private set; }
        public IReadOnlyList<ThreeDViewerPart> Parts { get; private set; }
        public string AssemblyMetadataJson { get; private set; }

        /// <summary>
        /// A single model needs a non-blank local path; the fallback, parts and metadata stay null
        /// or empty.
        /// </summary>
        public static ThreeDViewerPayload Single(string localModelPath)
        {
            return new ThreeDViewerPayload(
                ThreeDViewerPayloadKind.SingleModel,
                ThreeDGuard.Required(localModelPath, nameof(localModelPath)),
                null,
                null,
                null);
        }

        /// <summary>
        /// An assembly is accepted with parts alone, with a non-blank combined fallback alone, or
        /// with both. Zero parts together with a blank fallback throws. PrimaryModelPath is always
        /// null for this kind.
        /// </summary>
        public static ThreeDViewerPayload Assembly(IEnumerable<ThreeDViewerPart> parts, string combinedFallbackPath,
            string assemblyMetadataJson)
        {
            // The sequence is materialized once, so the emptiness check and the stored parts see
            // the same items.
            ThreeDViewerPart[] safeParts = (parts ?? Enumerable.Empty<ThreeDViewerPart>()).ToArray();
            if (safeParts.Length == 0 && string.IsNullOrWhiteSpace(combinedFallbackPath))
            {
                throw new ArgumentException("An assembly needs parts or a combined fallback.", nameof(parts));
            }
            return new ThreeDViewerPayload(
                ThreeDViewerPayloadKind.MultiObjectAssembly,
                null,
                combinedFallbackPath,
                safeParts,
                assemblyMetadataJson);
        }
    }

    /// <summary>
    /// Holds the finished output of one job: the mode and input snapshot it ran with, what the
    /// viewer loads, an optional preview image and the completion time. The mode, snapshot and
    /// payload are required; the preview path may be null.
    /// </summary>
    internal sealed class ThreeDTaskResult
    {
        public ThreeDTaskResult(ThreeDJobKey key, string modeId, ThreeDInputSnapshot inputSnapshot,
            ThreeDViewerPayload viewerPayload, string previewImagePath, DateTimeOffset completedAt)
        {
            Key = key;
            ModeId = ThreeDGuard.Required(modeId, nameof(modeId));
            InputSnapshot = inputSnapshot ?? throw new ArgumentNullException(nameof(inputSnapshot));
            ViewerPayload = viewerPayload ?? throw new ArgumentNullException(nameof(viewerPayload));
            PreviewImagePath = previewImagePath;
            CompletedAt = completedAt;
        }

        public ThreeDJobKey Key { get; private set; }
        public string ModeId { get; private set; }
        public ThreeDInputSnapshot InputSnapshot { get; private set; }
        public ThreeDViewerPayload ViewerPayload { get; private set; }
        public string PreviewImagePath { get; private set; }
        public DateTimeOffset CompletedAt { get; private set; }
    }

    /// <summary>
    /// Holds the account, mode and surface currently shown, plus the request id that was current
    /// when the selection was made. GenerationId is not checked and can be null, as when
    /// ThreeDWorkspaceStore.BindAccount selects the example surface.
    /// </summary>
    internal sealed class ThreeDViewSelection
    {
        public ThreeDViewSelection(string accountId, string selectedModeId, ThreeDViewSurface surface,
            string generationId, long viewerRequestId)
        {
            AccountId = ThreeDGuard.Required(accountId, nameof(accountId));
            SelectedModeId = ThreeDGuard.Required(selectedModeId, nameof(selectedModeId));
            Surface = surface;
            GenerationId = generationId;
            ViewerRequestId = viewerRequestId;
        }

        public string AccountId { get; private set; }
        public string SelectedModeId { get; private set; }
        public ThreeDViewSurface Surface { get; private set; }
        public string GenerationId { get; private set; }
        public long ViewerRequestId { get; private set; }
    }

    /// <summary>
    /// Valid results carry a null ErrorCode. Invalid results always carry a non-blank code, because
    /// Invalid passes it through the guard.
    /// </summary>
    internal sealed class ThreeDValidationResult
    {
        private ThreeDValidationResult(bool isValid, string errorCode)
        {
            IsValid = isValid;
            ErrorCode = errorCode;
        }

        public bool IsValid { get; private set; }
        public string ErrorCode { get; private set; }

        public static ThreeDValidationResult Valid()
        {
            return new ThreeDValidationResult(true, null);
        }

        public static ThreeDValidationResult Invalid(string errorCode)
        {
            return new ThreeDValidationResult(false, ThreeDGuard.Required(errorCode, nameof(errorCode)));
        }
    }

    /// <summary>
    /// The public constructor checks only the mode id and the snapshot; Create also checks the
    /// mode, the input and the observation version, and computes the cost. A null token is stored
    /// as an empty string, and the token getter is internal.
    /// </summary>
    internal sealed class ThreeDRunContext
    {
        public ThreeDRunContext(ThreeDJobKey key, string modeId, ThreeDInputSnapshot inputSnapshot, int cost,
            int observationVersion, string authenticationToken = null)
        {
            Key = key;
            ModeId = ThreeDGuard.Required(modeId, nameof(modeId));
            InputSnapshot = inputSnapshot ?? throw new ArgumentNullException(nameof(inputSnapshot));
            Cost = cost;
            ObservationVersion = observationVersion;
            AuthenticationToken = authenticationToken ?? string.Empty;
        }

        public ThreeDJobKey Key { get; private set; }
        public string ModeId { get; private set; }
        public ThreeDInputSnapshot InputSnapshot { get; private set; }
        public int Cost { get; private set; }
        public int ObservationVersion { get; private set; }
        internal string AuthenticationToken { get; private set; }

        /// <summary>
        /// Checks run in a fixed order: unknown mode, then invalid input (its ErrorCode becomes the
        /// exception message), then a non-positive observation version. Only after these is the key
        /// built, so a blank account or generation id is reported last. Cost comes from the mode
        /// descriptor for this snapshot, not from the caller.
        /// </summary>
        public static ThreeDRunContext Create(string accountId, string generationId, string modeId,
            ThreeDInputSnapshot inputSnapshot, int observationVersion, string authenticationToken = null)
        {
            ThreeDModeDescriptor descriptor = ThreeDModeRegistry.FindByModeId(modeId);
            if (descriptor == null)
            {
                throw new ArgumentOutOfRangeException(nameof(modeId), modeId, "Unknown 3D mode.");
            }
            ThreeDValidationResult validation = descriptor.ValidateInput(inputSnapshot);
            if (!validation.IsValid)
            {
                throw new ArgumentException(validation.ErrorCode, nameof(inputSnapshot));
            }
            if (observationVersion <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(observationVersion));
            }
            return new ThreeDRunContext(
                new ThreeDJobKey(accountId, generationId),
                modeId,
                inputSnapshot,
                descriptor.CalculateCost(inputSnapshot),
                observationVersion,
                authenticationToken);
        }
    }

    /// <summary>
    /// Accepted results have a non-blank RemoteTaskId and a null Error. Failures have a null
    /// RemoteTaskId and an Error that is never null, because a null message becomes an empty
    /// string.
    /// </summary>
    internal sealed class ThreeDSubmissionResult
    {
        private ThreeDSubmissionResult(bool accepted, string remoteTaskId, string error)
        {
            Accepted = accepted;
            RemoteTaskId = remoteTaskId;
            Error = error;
        }

        public bool Accepted { get; private set; }
        public string RemoteTaskId { get; private set; }
        public string Error { get; private set; }

        public static ThreeDSubmissionResult Success(string remoteTaskId)
        {
            return new ThreeDSubmissionResult(true, ThreeDGuard.Required(remoteTaskId, nameof(remoteTaskId)), null);
        }

        public static ThreeDSubmissionResult Failure(string error)
        {
            return new ThreeDSubmissionResult(false, null, error ?? string.Empty);
        }
    }

    /// <summary>
    /// Only the mode id is validated. Each optional field defaults to null or 0, so a plain status
    /// change needs only the key, mode, version and status.
    /// </summary>
    internal sealed class ThreeDRunUpdate
    {
        public ThreeDRunUpdate(ThreeDJobKey key, string modeId, int observationVersion, ThreeDJobStatus status,
            string remoteTaskId = null, string error = null, ThreeDTaskResult result = null,
            string errorCode = null, string remoteStatus = null, int queuePosition = 0, int elapsedSeconds = 0)
        {
            Key = key;
            ModeId = ThreeDGuard.Required(modeId, nameof(modeId));
            ObservationVersion = observationVersion;
            Status = status;
            RemoteTaskId = remoteTaskId;
            Error = error;
            Result = result;
            ErrorCode = errorCode;
            RemoteStatus = remoteStatus;
            QueuePosition = queuePosition;
            ElapsedSeconds = elapsedSeconds;
        }

        public ThreeDJobKey Key { get; private set; }
        public string ModeId { get; private set; }
        public int ObservationVersion { get; private set; }
        public ThreeDJobStatus Status { get; private set; }
        public string RemoteTaskId { get; private set; }
        public string Error { get; private set; }
        public ThreeDTaskResult Result { get; private set; }
        public string ErrorCode { get; private set; }
        public string RemoteStatus { get; private set; }
        public int QueuePosition { get; private set; }
        public int ElapsedSeconds { get; private set; }
    }

    /// <summary>
    /// Null, empty and whitespace-only values throw ArgumentException naming the parameter. Any
    /// other value is returned unchanged and untrimmed, which lets callers use the check inline in
    /// assignments.
    /// </summary>
    internal static class ThreeDGuard
    {
        public static string Required(string value, string parameterName)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                throw new ArgumentException("Value is required.", parameterName);
            }
            return value;
        }
    }
}
