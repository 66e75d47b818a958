using System;

namespace AIDesktopTools.Extends
{
    public enum MsgBroadcastAction
    {
        LogoutEvent,
        AuthExpiredEvent,
        UpdateScoreEvent,
        UpdateUserInfo,
        UpdateGeningStatus,
        GeningAbort,
        HttpStreamEvent,
        MD_MoreDetail_ShowGoEdit,
        MD_RegenToTop_AIRedraw,
        EditHistoryUpdated,
        RenderHistoryUpdated,
        UpdateAppVersion,
        SysTimeEvent,
        UpdateTheme
    }

    public class MsgBroadcastData
    {
        public MsgBroadcastAction Action { get; set; }
        /// <summary>
        /// The helpers below put their payload here: an api name, a version string or a bool. They
        /// never set StringData.
        /// </summary>
        public object ObjectData { get; set; }
        public string StringData { get; set; }
    }

    /// <summary>
    /// The program-wide message bus: modules send here and every subscriber of MsgReceived hears it.
    /// </summary>
    public static class MsgBroadcaster
    {
        public class MsgEventArgs : EventArgs
        {
            public MsgBroadcastData Data { get; set; }
        }

        public static event EventHandler<MsgEventArgs> MsgReceived;

        /// <summary>
        /// Only read and raised through Interlocked.
        /// </summary>
        private static long imageHistoryVersion;

        /// <summary>
        /// Raised with each edit or render history change, so a list loaded earlier can tell it is stale.
        /// </summary>
        public static long ImageHistoryVersion
        {
            // Interlocked.Read keeps the 64-bit read whole on a 32-bit process.
            get { return System.Threading.Interlocked.Read(ref imageHistoryVersion); }
        }

        public static void Broadcast(MsgBroadcastData data)
        {
            // Raised before the subscribers hear, so a handler reading ImageHistoryVersion already
            // sees the new value. data must not be null.
            if (data.Action == MsgBroadcastAction.EditHistoryUpdated || data.Action == MsgBroadcastAction.RenderHistoryUpdated)
            {
                System.Threading.Interlocked.Increment(ref imageHistoryVersion);
            }
            // Handlers run synchronously on the caller's thread with a null sender. An exception
            // in one stops the ones after it.
            MsgReceived?.Invoke(null, new MsgEventArgs { Data = data });
        }

        private static void Broadcast(MsgBroadcastAction action, object data = null)
        {
            Broadcast(new MsgBroadcastData { Action = action, ObjectData = data });
        }

        public static void UpdateGeningStatus(MsgBroadcastData data) { Broadcast(data); }
        public static void UpdateScoreEvent() { Broadcast(MsgBroadcastAction.UpdateScoreEvent); }
        public static void UpdateUserInfoEvent() { Broadcast(MsgBroadcastAction.UpdateUserInfo); }
        public static void GeningAbortEvent(string apiName) { Broadcast(MsgBroadcastAction.GeningAbort, apiName); }
        public static void UpdateAppVersion(string version) { Broadcast(MsgBroadcastAction.UpdateAppVersion, version); }
        public static void SysTimeEvent() { Broadcast(MsgBroadcastAction.SysTimeEvent); }
        public static void UpdateTheme() { Broadcast(MsgBroadcastAction.UpdateTheme); }
        public static void MD_MoreDetail_ShowGoEdit(bool show) { Broadcast(MsgBroadcastAction.MD_MoreDetail_ShowGoEdit, show); }
    }
}
