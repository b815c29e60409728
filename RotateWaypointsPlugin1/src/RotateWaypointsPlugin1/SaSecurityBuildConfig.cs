using System;

namespace RotateWaypointsPlugin1
{
    /// <summary>
    /// Offline/security transport policy used by both SA.cs and CF_sa.cs.
    /// Values are baked into the build.
    /// </summary>
    internal static class SaSecurityBuildConfig
    {
        internal const string ProductionServerBase = "http://203.0.113.10:5000";

        /// <summary>SHA-256 of the frozen offline root-CA certificate DER.</summary>
        internal const string ProductionLicenseRootSha256 = "a4ae2dfb6d8709d6fcf4f44bf4f29de0f0d15ddb231710ee2ba9f8e9a55e9bb6";

        internal const string PreviousProductionLicenseRootSha256 = "";

        /// <summary>
        /// Offline use rejects virtual machines while online authorization, below, does not.
        /// </summary>
        internal const bool RequireHardwareBackedKeyForOffline = false;

        internal const bool RejectVirtualizedOffline = true;

        /// <summary>Online authorization must remain usable inside normal virtual machines.</summary>
        internal const bool RejectVirtualizedAuthorization = false;

        /// <summary>Leave empty for single unsigned builds; fill with a production installer signer thumbprint.</summary>
        internal const string ProductionInstallerSignerThumbprint = "";
        internal const bool RejectDebuggerDuringAuthorization = true;
        internal const int DebuggerRejectScore = 90;

        internal const bool RequireHttpsTransport = true;

        internal const bool AllowExactLegacyProductionHttp = true;

        /// <summary>
        /// Units are in the names: seconds for ledger persistence, minutes for tolerated clock
        /// rollback.
        /// </summary>
        internal const int OfflineLedgerPersistMinimumSeconds = 15;
        internal const int OfflineClockRollbackToleranceMinutes = 2;

        /// <summary>
        /// A fresh installation must accept an offline root only when it exactly matches
        /// the build-pinned SHA-256 above. TOFU is disabled.
        /// </summary>
        internal static readonly bool RequirePinnedRootOnFreshInstall =
            !string.Equals(ProductionLicenseRootSha256, "", StringComparison.OrdinalIgnoreCase);
    }
}
