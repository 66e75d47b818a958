/*
 * Plain container for a subscription's state, with no logic or change notification; callers set
 * and read it only through its auto-properties.
 */
namespace AIDesktopTools.DataItems
{
    public sealed class SubscriptionStatusData
    {
        public bool HasSubscription { get; set; }
        public string Status { get; set; } = string.Empty;
        public string SubscriptionType { get; set; } = string.Empty;
        public bool CancelAtPeriodEnd { get; set; }
        public long CurrentPeriodEnd { get; set; }
        public int PlanScore { get; set; }
        public double PlanFee { get; set; }
        public bool CanCancel { get; set; }
        public bool CanResume { get; set; }
    }
}
