/*
 * Sorts mission command names into Geographic, NonGeographic or Unsupported. Classify first turns
 * free-form text into an upper-case, underscore-separated token and strips an optional MAV_CMD_
 * prefix. It then runs ordered checks: home-setting names are rejected, three named commands are
 * forced non-geographic, the semantic registry gets the next say, and substring heuristics decide
 * the rest. Because the checks run in sequence, an earlier match always wins over a later one.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using MissionPlanner;
using MissionPlanner.Utilities;

namespace RotateWaypointsPlugin1
{
    internal static class CommercialMissionCommandPolicy
    {
        /// <summary>
        /// The three results of Classify; Unsupported covers empty input, any name containing
        /// SET_HOME, and names that no rule matches.
        /// </summary>
        internal enum Usage
        {
            Geographic,
            NonGeographic,
            Unsupported
        }

        /// <summary>
        /// normalized comes back in canonical form with MAV_CMD_ removed but any NAV_ prefix kept.
        /// Example: "mav_cmd nav-waypoint" becomes "NAV_WAYPOINT" and, unless the registry answers
        /// first, is Geographic through the WAYPOINT test.
        /// </summary>
        public static Usage Classify(string rawCommand, out string normalized)
        {
            normalized = Normalize(rawCommand);
            if (normalized.Length == 0)
            {
                return Usage.Unsupported;
            }

            if (normalized.StartsWith("MAV_CMD_", StringComparison.Ordinal))
            {
                normalized = normalized.Substring("MAV_CMD_".Length);
            }

            // This runs before every other rule, so DO_SET_HOME is rejected rather than caught by
            // the DO_ or SET_ prefix tests further down.
            if (normalized.Contains("SET_HOME"))
            {
                return Usage.Unsupported;
            }

            // NAV_ is stripped only for this comparison, so NAV_VTOL_TAKEOFF and VTOL_TAKEOFF both
            // match here before the _TAKEOFF heuristic could make them Geographic; the registry
            // and later tests still see the NAV_ form.
            var fixedName = normalized.StartsWith("NAV_", StringComparison.Ordinal)
                ? normalized.Substring("NAV_".Length)
                : normalized;
            if (fixedName == "CONTINUE_AND_CHANGE_ALT" ||
                fixedName == "ALTITUDE_WAIT" ||
                fixedName == "VTOL_TAKEOFF")
            {
                return Usage.NonGeographic;
            }

            Usage registryUsage;
            // The registry is consulted with the full normalized name and, when it answers,
            // overrides every heuristic below.
            if (MpMissionSemanticRegistry.TryClassifyGeographic(normalized, out registryUsage))
            {
                return registryUsage;
            }

            // If the registry is silent, these geographic tests run before the non-geographic
            // group, so DO_SET_ROI is Geographic via SET_ROI despite its DO_ prefix. DO_LAND_START
            // misses both LAND tests here and is caught by LAND_START below.
            if (normalized.Contains("WAYPOINT") ||
                normalized.Contains("LOITER") ||
                normalized == "LAND" ||
                normalized.EndsWith("_LAND", StringComparison.Ordinal) ||
                normalized == "TAKEOFF" ||
                normalized.EndsWith("_TAKEOFF", StringComparison.Ordinal) ||
                normalized.Contains("SET_ROI") ||
                normalized == "ROI" ||
                normalized.EndsWith("_ROI", StringComparison.Ordinal) ||
                normalized.Contains("REPOSITION") ||
                normalized.Contains("PAYLOAD_PLACE") ||
                normalized.Contains("FOLLOW") ||
                normalized.Contains("RALLY_POINT") ||
                normalized.Contains("FENCE_RETURN_POINT") ||
                normalized.Contains("FENCE_POLYGON_VERTEX") ||
                normalized.Contains("FENCE_CIRCLE"))
            {
                return Usage.Geographic;
            }

            if (normalized.Contains("RETURN_TO_LAUNCH") ||
                normalized == "RTL" ||
                normalized.Contains("LAND_START") ||
                normalized.StartsWith("DO_", StringComparison.Ordinal) ||
                normalized.StartsWith("CONDITION_", StringComparison.Ordinal) ||
                normalized.StartsWith("SET_", StringComparison.Ordinal) ||
                normalized.Contains("DELAY") ||
                normalized.Contains("JUMP") ||
                normalized.Contains("SERVO") ||
                normalized.Contains("RELAY") ||
                normalized.Contains("SPEED") ||
                normalized.Contains("CAMERA") ||
                normalized.Contains("DIGICAM") ||
                normalized.Contains("MOUNT") ||
                normalized.Contains("FENCE") ||
                normalized.Contains("SCRIPT") ||
                normalized.Contains("GRIPPER") ||
                normalized.Contains("PARACHUTE") ||
                normalized.Contains("GUIDED_ENABLE") ||
                normalized.Contains("NAV_DELAY"))
            {
                return Usage.NonGeographic;
            }

            return Usage.Unsupported;
        }

        /// <summary>
        /// Upper-cases invariantly and turns every run of whitespace, '-', '/', '\\', '.' or '_'
        /// into one underscore, dropping leading and trailing ones. Example: "  nav. waypoint__ "
        /// becomes "NAV_WAYPOINT"; null or whitespace-only input becomes empty.
        /// </summary>
        private static string Normalize(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            var sb = new System.Text.StringBuilder(value.Length);
            bool lastWasSeparator = false;
            for (int i = 0; i < value.Length; i++)
            {
                var ch = char.ToUpperInvariant(value[i]);
                if (char.IsWhiteSpace(ch) || ch == '-' || ch == '/' || ch == '\\' || ch == '.')
                {
                    // The sb.Length check drops separators before the first real character, so no
                    // token starts with an underscore.
                    if (!lastWasSeparator && sb.Length > 0)
                    {
                        sb.Append('_');
                        lastWasSeparator = true;
                    }
                    continue;
                }
                if (ch == '_')
                {
                    if (!lastWasSeparator && sb.Length > 0)
                    {
                        sb.Append('_');
                        lastWasSeparator = true;
                    }
                    continue;
                }
                sb.Append(ch);
                lastWasSeparator = false;
            }
            while (sb.Length > 0 && sb[sb.Length - 1] == '_')
            {
                sb.Length--;
            }
            return sb.ToString();
        }
    }
}
