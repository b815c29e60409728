using System;

namespace RotateWaypointsPlugin1
{
    /// <summary>
    /// After the server has allowed the device: whether the signed licence on disk should be
    /// renewed now. Renewal is planned when recovery is required, when no verified contract is
    /// held, when the server's session or device-binding generation has moved past the
    /// contract's, or when the signed expiry is within a day.
    /// </summary>
    internal static class SaAuthorizationRefreshArchitecture
    {
        private static readonly TimeSpan RenewBeforeExpiry = TimeSpan.FromHours(24);

        internal sealed class RefreshDecision
        {
            public bool ShouldRefresh;
            public string Reason = string.Empty;
            public bool Recovery;
        }

        internal static RefreshDecision Evaluate(
            SaLicenseClient.DeviceStatusResult status,
            SaAuthorizationIntegrityGuard.DurableAuthorizationContractSnapshot snapshot,
            bool recoveryRequired,
            DateTime utcNow)
        {
            if (recoveryRequired) return new RefreshDecision { ShouldRefresh = true, Reason = "recovery-required", Recovery = true };
            if (snapshot == null) return new RefreshDecision { ShouldRefresh = true, Reason = "no-durable-contract", Recovery = true };
            if (status != null &&
                (status.SessionGeneration > snapshot.SessionGeneration || status.DeviceBindingGeneration > snapshot.DeviceBindingGeneration))
                return new RefreshDecision { ShouldRefresh = true, Reason = "generation-advanced" };
            if (snapshot.AuthorizationExpiresAtUtc != DateTime.MinValue && snapshot.AuthorizationExpiresAtUtc - utcNow <= RenewBeforeExpiry)
                return new RefreshDecision { ShouldRefresh = true, Reason = "lease-renewal-due" };
            return new RefreshDecision { ShouldRefresh = false, Reason = "contract-current" };
        }
    }
}
