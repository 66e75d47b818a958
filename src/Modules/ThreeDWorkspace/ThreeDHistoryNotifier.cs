/*
 * Publishes finished 3D task results to in-process subscribers as a CLR event, wrapping each
 * result in an event-args object whose property can only be set inside that class.
 * NotifyResultAvailable calls the subscribers one at a time, so an exception from one is logged
 * and the rest still run.
 */
using System;
using System.Diagnostics;

namespace AIDesktopTools.Modules.ThreeDWorkspace
{
    /// <summary>Managed-code event carrying only an immutable success result.</summary>
    internal sealed class ThreeDResultEventArgs : EventArgs
    {
        public ThreeDResultEventArgs(ThreeDTaskResult result)
        {
            Result = result;
        }

        public ThreeDTaskResult Result { get; private set; }
    }

    /// <summary>Raises CLR events to each subscriber, isolating subscriber failures.</summary>
    internal sealed class ThreeDHistoryNotifier : IThreeDHistoryNotifier
    {
        public event EventHandler<ThreeDResultEventArgs> ResultAvailable;

        public void NotifyResultAvailable(ThreeDTaskResult result)
        {
            // Copying the event to a local keeps an unsubscribe on another thread from nulling it
            // between the check and the call.
            EventHandler<ThreeDResultEventArgs> handler = ResultAvailable;
            if (handler == null)
                return;

            ThreeDResultEventArgs args = new ThreeDResultEventArgs(result);
            // Every subscriber receives the same args instance.
            foreach (EventHandler<ThreeDResultEventArgs> subscriber in handler.GetInvocationList())
            {
                try
                {
                    subscriber(this, args);
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("3D History notification failed: " + ex.Message);
                }
            }
        }
    }
}
