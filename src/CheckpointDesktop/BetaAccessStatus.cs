using System;

namespace CheckpointDesktop
{
    /// <summary>
    /// What BetaAccessStore reports: whether beta auto-save is allowed now, the message to show,
    /// the public account and the times the trial and the wallet check end.
    /// </summary>
    public sealed class BetaAccessStatus
    {
        public bool Allowed { get; internal set; }
        public string Message { get; internal set; }
        public string Account { get; internal set; }
        public DateTime TrialEndsUtc { get; internal set; }
        public DateTime FreshUntilUtc { get; internal set; }
    }
}
