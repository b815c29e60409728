/*
 * Adds six extra mission commands to Mission Planner's stored planner command catalog, then asks
 * the flight planner screen to reload its command parameters. EnsureInstalled runs the settings
 * merge under a lock, guarded by a flag, so a successful merge happens once per process. The merge
 * reads two JSON settings, parameter labels by command name and numeric ids by command name. It
 * adds only the names that are missing and writes both settings back only when something was
 * added. The screen refresh runs on every call, and exceptions in the merge and the refresh are
 * logged, not rethrown.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using MissionPlanner;
using MissionPlanner.Utilities;

namespace RotateWaypointsPlugin1
{
    internal static class MissionPlannerExtraCommandBridge
    {
        /// <summary>
        /// Holds one extra command: its name, its numeric command id and the labels for its
        /// parameter slots.
        /// </summary>
        private sealed class CommandSpec
        {
            public CommandSpec(string name, ushort id, params string[] parameters)
            {
                Name = name;
                Id = id;
                // A null array falls back to seven null slots, which NormalizeParameterArray turns
                // into empty strings before they are stored.
                Parameters = parameters ?? new string[7];
            }

            public string Name { get; private set; }
            public ushort Id { get; private set; }
            public string[] Parameters { get; private set; }
        }

        private static readonly object Sync = new object();
        /// <summary>
        /// Each entry supplies seven labels, matching the seven slots NormalizeParameterArray
        /// always produces.
        /// </summary>
        private static readonly CommandSpec[] ExtraCommands = new[]
        {
            new CommandSpec("CONTINUE_AND_CHANGE_ALT", 30, "Action", "", "", "", "", "", "Alt"),
            new CommandSpec("LOITER_TO_ALT", 31, "Heading Required", "Radius", "", "Xtrack Location", "Lat", "Long", "Alt"),
            new CommandSpec("ALTITUDE_WAIT", 83, "Altitude", "Descent Speed", "Wiggle Time", "", "", "", ""),
            new CommandSpec("VTOL_TAKEOFF", 84, "", "Transition Heading", "", "Yaw Angle", "Lat", "Long", "Alt"),
            new CommandSpec("VTOL_LAND", 85, "Land Options", "", "Approach Altitude", "Yaw", "Lat", "Long", "Alt"),
            new CommandSpec("DO_VTOL_TRANSITION", 3000, "State", "Immediate", "", "", "", "", "")
        };

        private const string CommandMetadataSetting = "PlannerExtraCommand";
        private const string CommandIdSetting = "PlannerExtraCommandIDs";
        /// <summary>
        /// Is 0 until a merge succeeds, then 1. It is reset to 0 on an exception so that the next
        /// call retries the merge.
        /// </summary>
        private static int _settingsInstalled;

        public static void EnsureInstalled()
        {
            // Stays false when the merge is skipped, so later calls log changed as 0.
            bool changed = false;
            lock (Sync)
            {
                try
                {
                    if (System.Threading.Volatile.Read(ref _settingsInstalled) == 0)
                    {
                        changed = MergeIntoMissionPlannerSettings();
                        System.Threading.Volatile.Write(ref _settingsInstalled, 1);
                    }
                }
                catch (Exception ex)
                {
                    System.Threading.Volatile.Write(ref _settingsInstalled, 0);
                    try { SaBinaryBlackBoxLog.RecordException("MissionCommands", "ExtraCatalog.SettingsMerge.Exception", ex); } catch { }
                }
            }

            // Runs outside the lock on every call, even when the merge was skipped or failed.
            TryRefreshFlightPlannerCommandList();
            try { SaBinaryBlackBoxLog.Record("MissionCommands", "ExtraCatalog.Ready", SaBinaryBlackBoxLog.Level.Info, "changed", changed ? "1" : "0", "count", ExtraCommands.Length.ToString()); } catch { }
        }

        /// <summary>
        /// Returns true only if at least one name or id was added. Entries already stored under the
        /// same name keep their stored labels and ids rather than the built-in ones.
        /// </summary>
        private static bool MergeIntoMissionPlannerSettings()
        {
            Settings settings = Settings.Instance;
            if (settings == null)
            {
                // Caught in EnsureInstalled, which clears the flag so that the merge is tried
                // again.
                throw new InvalidOperationException("Mission Planner Settings.Instance is unavailable.");
            }

            JavaScriptSerializer serializer = new JavaScriptSerializer();
            bool changed = false;
            Dictionary<string, string[]> metadata = ReadMetadataDictionary(serializer, settings[CommandMetadataSetting]);
            Dictionary<string, ushort> ids = ReadIdDictionary(serializer, settings[CommandIdSetting]);

            for (int i = 0; i < ExtraCommands.Length; i++)
            {
                CommandSpec spec = ExtraCommands[i];
                if (!metadata.ContainsKey(spec.Name))
                {
                    metadata.Add(spec.Name, NormalizeParameterArray(spec.Parameters));
                    changed = true;
                }

                if (!ids.ContainsKey(spec.Name))
                {
                    ids.Add(spec.Name, spec.Id);
                    changed = true;
                }
            }

            // Both settings are rewritten together. For example, if only an id was missing, the
            // metadata is still re-serialized in its normalized form.
            if (changed)
            {
                settings[CommandMetadataSetting] = serializer.Serialize(metadata);
                settings[CommandIdSetting] = serializer.Serialize(ids);
            }

            return changed;
        }

        private static Dictionary<string, string[]> ReadMetadataDictionary(JavaScriptSerializer serializer, string raw)
        {
            // Uses ordinal keys, so "VTOL_LAND" and "vtol_land" count as different commands.
            Dictionary<string, string[]> result = new Dictionary<string, string[]>(StringComparer.Ordinal);
            if (string.IsNullOrWhiteSpace(raw))
            {
                return result;
            }

            // If this throws, the exception reaches EnsureInstalled, so neither setting is
            // rewritten.
            Dictionary<string, string[]> parsed = serializer.Deserialize<Dictionary<string, string[]>>(raw);
            if (parsed == null)
            {
                return result;
            }

            foreach (KeyValuePair<string, string[]> pair in parsed)
            {
                // Blank names are dropped, so they disappear from the setting whenever it is
                // rewritten.
                if (string.IsNullOrWhiteSpace(pair.Key))
                {
                    continue;
                }

                result[pair.Key] = NormalizeParameterArray(pair.Value);
            }

            return result;
        }

        private static Dictionary<string, ushort> ReadIdDictionary(JavaScriptSerializer serializer, string raw)
        {
            Dictionary<string, ushort> result = new Dictionary<string, ushort>(StringComparer.Ordinal);
            if (string.IsNullOrWhiteSpace(raw))
            {
                return result;
            }

            Dictionary<string, ushort> parsed = serializer.Deserialize<Dictionary<string, ushort>>(raw);
            if (parsed == null)
            {
                return result;
            }

            foreach (KeyValuePair<string, ushort> pair in parsed)
            {
                if (string.IsNullOrWhiteSpace(pair.Key))
                {
                    continue;
                }

                result[pair.Key] = pair.Value;
            }

            return result;
        }

        /// <summary>
        /// Produces a seven-slot array. For example, {"A", null, "B"} becomes {"A", "", "B", "",
        /// "", "", ""}, and a nine-item array keeps only its first seven items. A null source
        /// returns seven null slots, not empty strings.
        /// </summary>
        private static string[] NormalizeParameterArray(string[] source)
        {
            string[] normalized = new string[7];
            if (source == null)
            {
                return normalized;
            }

            int count = Math.Min(normalized.Length, source.Length);
            for (int i = 0; i < count; i++)
            {
                normalized[i] = source[i] ?? string.Empty;
            }

            for (int i = count; i < normalized.Length; i++)
            {
                normalized[i] = string.Empty;
            }

            return normalized;
        }

        private static void TryRefreshFlightPlannerCommandList()
        {
            try
            {
                MainV2 main = MainV2.instance;
                if (main == null)
                {
                    return;
                }

                // Looks up a parameterless updateCMDParams method, public or not, by reflection.
                // If the method is not found, the refresh does nothing.
                Action refresh = delegate
                {
                    try
                    {
                        object planner = main.FlightPlanner;
                        if (planner == null)
                        {
                            return;
                        }

                        MethodInfo update = planner.GetType().GetMethod("updateCMDParams", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                        if (update != null)
                        {
                            update.Invoke(planner, null);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Exceptions raised inside the refresh are logged here, because when the
                        // refresh is queued they cannot reach the outer catch.
                        try { SaBinaryBlackBoxLog.RecordException("MissionCommands", "ExtraCatalog.UiRefresh.Exception", ex); } catch { }
                    }
                };

                Control control = main;
                // BeginInvoke queues the refresh on the UI thread without waiting for it. If the
                // handle does not exist yet, or the call is already on the UI thread, the refresh
                // runs inline.
                if (control != null && control.IsHandleCreated && control.InvokeRequired)
                {
                    control.BeginInvoke(refresh);
                }
                else
                {
                    refresh();
                }
            }
            catch (Exception ex)
            {
                // Catches failures in scheduling the refresh, such as an exception from
                // BeginInvoke.
                try { SaBinaryBlackBoxLog.RecordException("MissionCommands", "ExtraCatalog.UiRefresh.Schedule.Exception", ex); } catch { }
            }
        }
    }
}
