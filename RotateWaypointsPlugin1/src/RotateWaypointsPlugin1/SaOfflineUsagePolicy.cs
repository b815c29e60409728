using System;
using System.Globalization;

namespace RotateWaypointsPlugin1
{
    /// <summary>How the offline allowance is shown to the user.</summary>
    internal static class SaOfflineUsagePolicy
    {
        /// <summary>
        /// Whole days, hours and minutes, largest unit first, zero units left out: 1 天 2 小时,
        /// 3 小时 5 分钟, 1 分钟. Under a minute (or negative) shows as 不足 1 分钟.
        /// </summary>
        internal static string FormatCountdown(TimeSpan remaining)
        {
            if (remaining < TimeSpan.FromMinutes(1)) return "不足 1 分钟";
            string text = string.Empty;
            if (remaining.Days > 0) text += remaining.Days.ToString(CultureInfo.InvariantCulture) + " 天 ";
            if (remaining.Hours > 0) text += remaining.Hours.ToString(CultureInfo.InvariantCulture) + " 小时 ";
            if (remaining.Days == 0 && remaining.Minutes > 0) text += remaining.Minutes.ToString(CultureInfo.InvariantCulture) + " 分钟";
            return text.Trim();
        }
    }
}
