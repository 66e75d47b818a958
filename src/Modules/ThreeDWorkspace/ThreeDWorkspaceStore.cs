/*
 * Keeps the 3D workspace state for one bound account at a time: drafts keyed by account and mode,
 * and the current view selection. Binding, selecting and unbinding each draw a number from a
 * counter that is never reset, so IsCurrentViewerRequest can reject viewer loads that started
 * under an earlier selection. Draft and job lookups always go through CurrentAccountId, so one
 * account's drafts and jobs are not returned while another account is bound.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace AIDesktopTools.Modules.ThreeDWorkspace
{
    internal sealed class ThreeDWorkspaceStore
    {
        private readonly Dictionary<DraftKey, ThreeDModeDraft> drafts = new Dictionary<DraftKey, ThreeDModeDraft>();
        /// <summary>
        /// Last issued viewer request id. It starts at 0 and only increases, so the first id handed
        /// out is 1.
        /// </summary>
        private long viewerRequestVersion;

        public string CurrentAccountId { get; private set; }
        public ThreeDViewSelection ViewSelection { get; private set; }

        /// <summary>
        /// Rebinding replaces the selection with the example surface, no generation and a new
        /// request id. Drafts of the previous account stay stored and reappear if that account is
        /// bound again.
        /// </summary>
        public void BindAccount(string accountId, string defaultModeId)
        {
            CurrentAccountId = ThreeDGuard.Required(accountId, nameof(accountId));
            ViewSelection = new ThreeDViewSelection(
                CurrentAccountId,
                ThreeDGuard.Required(defaultModeId, nameof(defaultModeId)),
                ThreeDViewSurface.Example,
                null,
                NextViewerRequestId());
        }

        /// <summary>
        /// Drafts are kept. While ViewSelection is null, IsCurrentViewerRequest returns false for
        /// every pending request until the next bind.
        /// </summary>
        public void UnbindAccount()
        {
            CurrentAccountId = null;
            ViewSelection = null;
            NextViewerRequestId();
        }

        /// <summary>
        /// Throws when no account is bound or the mode id is blank. A later save for the same
        /// account and mode overwrites the earlier draft.
        /// </summary>
        public void SaveDraft(string modeId, ThreeDInputSnapshot inputSnapshot, DateTimeOffset editedAt)
        {
            EnsureBoundAccount();
            modeId = ThreeDGuard.Required(modeId, nameof(modeId));
            var draft = new ThreeDModeDraft(CurrentAccountId, modeId, inputSnapshot, editedAt);
            drafts[new DraftKey(CurrentAccountId, modeId)] = draft;
        }

        /// <summary>
        /// Returns false without throwing when no account is bound or the mode id is null or empty.
        /// A whitespace mode id simply misses, since SaveDraft never stores one.
        /// </summary>
        public bool TryGetDraft(string modeId, out ThreeDModeDraft draft)
        {
            if (string.IsNullOrEmpty(CurrentAccountId) || string.IsNullOrEmpty(modeId))
            {
                draft = null;
                return false;
            }
            return drafts.TryGetValue(new DraftKey(CurrentAccountId, modeId), out draft);
        }

        public bool ClearDraft(string modeId)
        {
            if (string.IsNullOrEmpty(CurrentAccountId) || string.IsNullOrEmpty(modeId))
            {
                return false;
            }
            return drafts.Remove(new DraftKey(CurrentAccountId, modeId));
        }

        /// <summary>
        /// Every selection gets a new request id, even one that repeats the same mode, surface and
        /// generation. Example: binding yields id 1 and a later Select yields 2, so a viewer load
        /// started under id 1 that finishes afterwards is rejected.
        /// </summary>
        public void Select(string modeId, ThreeDViewSurface surface, string generationId = null)
        {
            EnsureBoundAccount();
            ViewSelection = new ThreeDViewSelection(
                CurrentAccountId,
                ThreeDGuard.Required(modeId, nameof(modeId)),
                surface,
                generationId,
                NextViewerRequestId());
        }

        /// <summary>
        /// True only when the account, mode, generation (null matches null) and request id all
        /// equal the current selection, and the surface shows a job or history result. The example
        /// surface never matches.
        /// </summary>
        public bool IsCurrentViewerRequest(string accountId, string modeId, string generationId, long viewerRequestId)
        {
            ThreeDViewSelection selection = ViewSelection;
            return selection != null &&
                   string.Equals(selection.AccountId, accountId, StringComparison.Ordinal) &&
                   string.Equals(selection.SelectedModeId, modeId, StringComparison.Ordinal) &&
                   string.Equals(selection.GenerationId, generationId, StringComparison.Ordinal) &&
                   selection.ViewerRequestId == viewerRequestId &&
                   (selection.Surface == ThreeDViewSurface.JobResult ||
                    selection.Surface == ThreeDViewSurface.HistoryResult);
        }

        /// <summary>
        /// Returns a snapshot array of the non-null jobs whose account id ordinally equals the
        /// bound account. When no account is bound or jobs is null, it returns an empty list.
        /// </summary>
        public IReadOnlyList<ThreeDJobState> ProjectJobs(IEnumerable<ThreeDJobState> jobs)
        {
            if (string.IsNullOrEmpty(CurrentAccountId) || jobs == null)
            {
                return new ReadOnlyCollection<ThreeDJobState>(new ThreeDJobState[0]);
            }
            return new ReadOnlyCollection<ThreeDJobState>(
                jobs.Where(job => job != null && string.Equals(job.AccountId, CurrentAccountId, StringComparison.Ordinal))
                    .ToArray());
        }

        private void EnsureBoundAccount()
        {
            if (string.IsNullOrEmpty(CurrentAccountId))
            {
                throw new InvalidOperationException("No 3D workspace account is bound.");
            }
        }

        private long NextViewerRequestId()
        {
            return ++viewerRequestVersion;
        }

        private struct DraftKey : IEquatable<DraftKey>
        {
            public DraftKey(string accountId, string modeId)
            {
                AccountId = accountId;
                ModeId = modeId;
            }

            public string AccountId { get; private set; }
            public string ModeId { get; private set; }

            public bool Equals(DraftKey other)
            {
                return string.Equals(AccountId, other.AccountId, StringComparison.Ordinal) &&
                       string.Equals(ModeId, other.ModeId, StringComparison.Ordinal);
            }

            public override bool Equals(object obj)
            {
                return obj is DraftKey && Equals((DraftKey)obj);
            }

            public override int GetHashCode()
            {
                unchecked
                {
                    return ((AccountId == null ? 0 : StringComparer.Ordinal.GetHashCode(AccountId)) * 397) ^
                           (ModeId == null ? 0 : StringComparer.Ordinal.GetHashCode(ModeId));
                }
            }
        }
    }
}
