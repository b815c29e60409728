using System;
using System.Collections.Generic;

namespace RotateWaypointsPlugin1
{
    /// <summary>
    /// Offline-authorization diagnostics (device key, binding, offline ledger) in the black box,
    /// under the AuthOfflineDiag feature, with module, category, operation, reason and outcome.
    /// </summary>
    internal static class SaOfflineAuthBlackBox
    {
        internal static void Record(SaBinaryBlackBoxLog.Level level, string eventName, string module, string category, string operation, string reason, bool ok = false, params object[] fields)
        {
            SaBinaryBlackBoxLog.Record("AuthOfflineDiag", eventName, level, Build(module, category, operation, reason, ok, null, fields));
        }

        internal static void RecordException(SaBinaryBlackBoxLog.Level level, string eventName, string module, string category, string operation, string reason, Exception ex, bool ok = false, params object[] fields)
        {
            SaBinaryBlackBoxLog.Record("AuthOfflineDiag", eventName, level, Build(module, category, operation, reason, ok, ex, fields));
        }

        private static object[] Build(string module, string category, string operation, string reason, bool ok, Exception ex, object[] fields)
        {
            List<object> all = new List<object>();
            if (fields != null) all.AddRange(fields);
            all.AddRange(new object[] { "module", module ?? string.Empty, "category", category ?? string.Empty, "operation", operation ?? string.Empty, "reason", reason ?? string.Empty, "ok", ok });
            if (ex != null) all.AddRange(new object[] { "exceptionType", ex.GetType().FullName, "message", ex.Message });
            return all.ToArray();
        }
    }
}
