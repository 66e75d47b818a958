/*
 * Gives agent code a per-async-flow execution state through static members. Every property and
 * method forwards to an AgentExecutionState held in an AsyncLocal, so runs on separate flows see
 * their own task id, score, tool costs, cancellation token and attached images. The state is
 * created on first access or replaced by Reset. An AsyncLocal value assigned inside an awaited
 * callee does not flow back to its caller, while a value assigned earlier flows into every callee.
 */
using AIDesktopTools.DataItems;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace AIDesktopTools.Agent
{
    public static class AgentContext
    {
        private static readonly AsyncLocal<AgentExecutionState> _state =
            new AsyncLocal<AgentExecutionState>();

        /// <summary>
        /// Lazy creation assigns the AsyncLocal in the current flow only. Child flows share the
        /// same object by reference, so changes made through it are visible across awaits, even
        /// though reassigning it is not.
        /// </summary>
        private static AgentExecutionState State
        {
            get
            {
                if (_state.Value == null)
                    _state.Value = new AgentExecutionState();
                return _state.Value;
            }
        }

        public static string CurrentTaskId
        {
            get => State.CurrentTaskId;
            set => State.CurrentTaskId = value;
        }

        public static int UserScore
        {
            get => State.GetUserScore();
            set => State.SetUserScore(value);
        }

        public static ConcurrentDictionary<string, int> ToolCosts
        {
            get => State.ToolCosts;
            // Assigning null installs a fresh empty map whose keys ignore case, so the getter
            // never returns null.
            set => State.ToolCosts = value ?? CreateCostMap();
        }

        public static CancellationToken CancellationToken
        {
            get => State.CancellationToken;
            set => State.CancellationToken = value;
        }

        public static void Reset()
        {
            // The new object applies to this flow and to flows started afterwards; flows that
            // captured the old state keep using it.
            _state.Value = new AgentExecutionState();
        }

        public static void SetAttachedImages(
            IEnumerable<string> localPaths,
            IDictionary<string, string> remoteUrlToLocalPath)
        {
            State.SetAttachedImages(localPaths, remoteUrlToLocalPath);
        }

        public static string ResolveAttachedImagePath(string value)
        {
            return State.ResolveAttachedImagePath(value);
        }

        public static bool TryGetSingleAttachedImagePath(out string path)
        {
            return State.TryGetSingleAttachedImagePath(out path);
        }

        public static IReadOnlyList<string> GetAttachedImagePaths()
        {
            return State.GetAttachedImagePaths();
        }

        public static bool TryReserveToolCost(string toolName, out int currentScore, out int toolCost)
        {
            return State.TryReserveToolCost(toolName, out currentScore, out toolCost);
        }

        /// <summary>
        /// The overload lets the caller supply a cost that replaces the map's value; both overloads
        /// report the current score and the cost through their out parameters.
        /// </summary>
        public static bool TryReserveToolCost(
            string toolName,
            int? overrideCost,
            out int currentScore,
            out int toolCost)
        {
            return State.TryReserveToolCost(toolName, overrideCost, out currentScore, out toolCost);
        }

        private static ConcurrentDictionary<string, int> CreateCostMap()
        {
            return new ConcurrentDictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        }
    }
}
