/*
 * Answers per-command parameter questions (slot labels, unit types, display multipliers and units,
 * whether a command is geographic) from Mission Planner's mavcmd.xml for the current firmware
 * family. Every public lookup normalizes the command name and goes through TryGetEntry, which
 * calls EnsureLoaded. EnsureLoaded rebuilds the table when the firmware section, file path or file
 * write time changes. The on-disk file is preferred, and the embedded mavcmd resource is used when
 * the file is absent or fails to parse. Unknown commands and out-of-range slots yield empty
 * strings, -1, 1.0 or false rather than exceptions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;
namespace RotateWaypointsPlugin1
{
    internal static class MpMissionSemanticRegistry
    {
        /// <summary>
        /// One command's parameters: up to seven label/unit pairs, filled in the order the XML
        /// lists them.
        /// </summary>
        private sealed class Entry
        {
            internal readonly String[] Labels = new String[7];
            internal readonly String[] UnitTypes = new String[7];
        }

        private static readonly Object Sync = new Object();
        /// <summary>
        /// Replaced as a whole on reload rather than edited, so a reader holding the old dictionary
        /// never sees it half-filled.
        /// </summary>
        private static Dictionary<String, Entry> _entries = new Dictionary<String, Entry>(StringComparer.Ordinal);
        /// <summary>
        /// Section, path and file write ticks of the data last loaded; it starts empty, so the
        /// first lookup always loads.
        /// </summary>
        private static String _cacheKey = String.Empty;

        /// <summary>
        /// Returns false only when the command is unknown. A known command is Geographic when slot
        /// 4's label contains "Lat" and slot 5's contains "Lon" or "Long", case-insensitively;
        /// otherwise it is NonGeographic.
        /// </summary>
        internal static Boolean TryClassifyGeographic(String rawCommand, out CommercialMissionCommandPolicy.Usage usage)
        {
            usage = CommercialMissionCommandPolicy.Usage.Unsupported;
            Entry entry;
            if (!TryGetEntry(NormalizeCommand(rawCommand), out entry)) return false;
            String lat = entry.Labels[4] ?? String.Empty;
            String lon = entry.Labels[5] ?? String.Empty;
            Boolean hasLat = lat.IndexOf("Lat", StringComparison.OrdinalIgnoreCase) >= 0 ||
                             lat.IndexOf("Latitude", StringComparison.OrdinalIgnoreCase) >= 0;
            Boolean hasLon = lon.IndexOf("Lon", StringComparison.OrdinalIgnoreCase) >= 0 ||
                             lon.IndexOf("Long", StringComparison.OrdinalIgnoreCase) >= 0 ||
                             lon.IndexOf("Longitude", StringComparison.OrdinalIgnoreCase) >= 0;
            usage = hasLat && hasLon
                ? CommercialMissionCommandPolicy.Usage.Geographic
                : CommercialMissionCommandPolicy.Usage.NonGeographic;
            return true;
        }

        internal static String GetLabel(String command, Int32 slot)
        {
            Entry entry;
            // Slots run 0..6; any other slot or an unknown command yields an empty string.
            return slot >= 0 && slot <= 6 && TryGetEntry(NormalizeCommand(command), out entry)
                ? entry.Labels[slot] ?? String.Empty
                : String.Empty;
        }

        internal static String GetUnitType(String command, Int32 slot)
        {
            Entry entry;
            if (slot < 0 || slot > 6 || !TryGetEntry(NormalizeCommand(command), out entry)) return String.Empty;
            String unit = entry.UnitTypes[slot] ?? String.Empty;
            // Slot 6 with no unitType but a label of exactly "Alt" (trimmed, any case) is treated
            // as an altitude.
            if (unit.Length == 0 && slot == 6 &&
                String.Equals((entry.Labels[slot] ?? String.Empty).Trim(), "Alt", StringComparison.OrdinalIgnoreCase))
            {
                unit = "alt";
            }
            return unit;
        }

        /// <summary>
        /// Multiplier from stored to display units for the slot's unit type. Unknown types, and
        /// failures reading the multiplier, give 1.0.
        /// </summary>
        internal static Double GetDisplayMultiplier(String command, Int32 slot)
        {
            String unit = GetUnitType(command, slot);
            try
            {
                if (String.Equals(unit, "alt", StringComparison.OrdinalIgnoreCase))
                    return MpUnitCompatibility.SafeAltitudeMultiplier();
                if (String.Equals(unit, "speed", StringComparison.OrdinalIgnoreCase))
                    return MpUnitCompatibility.SafeSpeedMultiplier();
                if (String.Equals(unit, "dist", StringComparison.OrdinalIgnoreCase))
                    return MpUnitCompatibility.SafeDistanceMultiplier();
            }
            catch { }
            return 1.0;
        }

        /// <summary>
        /// Display unit name from the current state for alt, speed or dist slots; any other slot
        /// returns fallback, with null turned into an empty string.
        /// </summary>
        internal static String GetDisplayUnit(String command, Int32 slot, String fallback)
        {
            String unit = GetUnitType(command, slot);
            try
            {
                if (String.Equals(unit, "alt", StringComparison.OrdinalIgnoreCase))
                    return MissionPlanner.CurrentState.AltUnit;
                if (String.Equals(unit, "speed", StringComparison.OrdinalIgnoreCase))
                    return MissionPlanner.CurrentState.SpeedUnit;
                if (String.Equals(unit, "dist", StringComparison.OrdinalIgnoreCase))
                    return MissionPlanner.CurrentState.DistanceUnit;
            }
            catch { }
            return fallback ?? String.Empty;
        }

        /// <summary>
        /// Divides by the display multiplier. Example: a multiplier of 2 turns 100 into 50. A NaN,
        /// infinite or near-zero multiplier returns false and leaves canonical equal to
        /// displayValue.
        /// </summary>
        internal static Boolean TryDisplayToCanonical(String command, Int32 slot, Double displayValue, out Double canonical)
        {
            canonical = displayValue;
            Double multiplier = GetDisplayMultiplier(command, slot);
            if (Double.IsNaN(multiplier) || Double.IsInfinity(multiplier) || Math.Abs(multiplier) < 0.000000000001) return false;
            canonical = displayValue / multiplier;
            return !double.IsNaN(canonical) && !double.IsInfinity(canonical);
        }

        /// <summary>
        /// Index of the first slot whose label contains token, case-insensitively; -1 for a blank
        /// token, an unknown command or no match.
        /// </summary>
        internal static Int32 FindSlotContaining(String command, String token)
        {
            if (String.IsNullOrWhiteSpace(token)) return -1;
            Entry entry;
            if (!TryGetEntry(NormalizeCommand(command), out entry)) return -1;
            for (Int32 i = 0; i < 7; i++)
            {
                if ((entry.Labels[i] ?? String.Empty).IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0)
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// True only when DO_CHANGE_SPEED's first parameter label lists all three of the "0:horiz",
        /// "2:up" and "3:down" options.
        /// </summary>
        internal static Boolean IsModernCopterSpeedSemantics()
        {
            String p1 = GetLabel("DO_CHANGE_SPEED", 0);
            return p1.IndexOf("0:horiz", StringComparison.OrdinalIgnoreCase) >= 0 &&
                   p1.IndexOf("2:up", StringComparison.OrdinalIgnoreCase) >= 0 &&
                   p1.IndexOf("3:down", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static Boolean TryGetEntry(String command, out Entry entry)
        {
            EnsureLoaded();
            return _entries.TryGetValue(command ?? String.Empty, out entry);
        }

        /// <summary>
        /// The key is built outside the lock so the common unchanged case costs no locking. It is
        /// checked again inside the lock so concurrent callers load only once. When the file is
        /// missing the stamp stays 0 and the embedded resource is read.
        /// </summary>
        private static void EnsureLoaded()
        {
            String section = CurrentFirmwareSection();
            String path = String.Empty;
            Int64 stamp = 0;
            try
            {
                path = MissionPlanner.Utilities.Settings.GetRunningDirectory() + "mavcmd.xml";
                if (File.Exists(path)) stamp = File.GetLastWriteTimeUtc(path).Ticks;
            }
            catch { path = String.Empty; }
            String key = section + "|" + path + "|" + stamp.ToString(CultureInfo.InvariantCulture);
            if (String.Equals(key, _cacheKey, StringComparison.Ordinal)) return;

            lock (Sync)
            {
                if (String.Equals(key, _cacheKey, StringComparison.Ordinal)) return;
                Dictionary<String, Entry> loaded = new Dictionary<String, Entry>(StringComparer.Ordinal);
                try
                {
                    if (!String.IsNullOrWhiteSpace(path) && File.Exists(path))
                    {
                        using (Stream stream = File.OpenRead(path))
                        {
                            Read(stream, section, loaded);
                        }
                    }
                    else
                    {
                        Read(MissionPlanner.Properties.Resources.mavcmd, section, loaded);
                    }
                }
                catch
                {
                    // A parse failure part way through the file may have left partial entries, so
                    // they are discarded before the embedded resource is read instead.
                    loaded.Clear();
                    try { Read(MissionPlanner.Properties.Resources.mavcmd, section, loaded); }
                    catch { }
                }
                _entries = loaded;
                _cacheKey = key;
            }
        }

        private static void Read(String xml, String section, Dictionary<String, Entry> result)
        {
            if (String.IsNullOrWhiteSpace(xml)) return;
            using (StringReader stringReader = new StringReader(xml))
            using (XmlReader reader = XmlReader.Create(stringReader))
            {
                Read(reader, section, result);
            }
        }

        private static void Read(Stream stream, String section, Dictionary<String, Entry> result)
        {
            if (stream == null) return;
            using (XmlReader reader = XmlReader.Create(stream))
            {
                Read(reader, section, result);
            }
        }

        /// <summary>
        /// Expects a CMD root, then reads only the first element named after the firmware section.
        /// If that section is missing, result stays empty and every lookup fails. Each child
        /// element is one command, and its child elements fill slots in order.
        /// </summary>
        private static void Read(XmlReader reader, String section, Dictionary<String, Entry> result)
        {
            reader.Read(); reader.ReadStartElement("CMD");
            if (!reader.ReadToFollowing(section)) return;
            using (XmlReader sectionReader = reader.ReadSubtree())
            {
                sectionReader.Read(); sectionReader.MoveToElement(); sectionReader.Read();
                while (sectionReader.Read())
                {
                    sectionReader.MoveToElement();
                    if (!sectionReader.IsStartElement()) continue;
                    String command = sectionReader.Name;
                    Entry entry = new Entry();
                    Int32 index = 0;
                    using (XmlReader commandReader = sectionReader.ReadSubtree())
                    {
                        commandReader.Read();
                        while (commandReader.Read())
                        {
                            commandReader.MoveToElement();
                            if (!commandReader.IsStartElement()) continue;
                            // Parameters past the seventh are counted but not stored.
                            if (index < 7)
                            {
                                entry.UnitTypes[index] = commandReader.GetAttribute("unitType") ?? String.Empty;
                                entry.Labels[index] = commandReader.ReadString() ?? String.Empty;
                            }
                            index++;
                        }
                    }
                    // A command listed twice keeps the later entry.
                    result[command] = entry;
                }
            }
        }

        /// <summary>
        /// Maps the connected vehicle's firmware to a mavcmd.xml section: ArduPlane and Ateryx give
        /// APM, ArduRover gives APRover, and anything else, including no connection, gives AC2.
        /// </summary>
        internal static String CurrentFirmwareSection()
        {
            String firmware = String.Empty;
            try
            {
                if (MissionPlanner.MainV2.comPort != null &&
                    MissionPlanner.MainV2.comPort.MAV != null &&
                    MissionPlanner.MainV2.comPort.MAV.cs != null)
                {
                    firmware = Convert.ToString(MissionPlanner.MainV2.comPort.MAV.cs.firmware) ?? String.Empty;
                }
            }
            catch { }
            if (String.Equals(firmware, "ArduPlane", StringComparison.Ordinal) ||
                String.Equals(firmware, "Ateryx", StringComparison.Ordinal)) return "APM";
            if (String.Equals(firmware, "ArduRover", StringComparison.Ordinal)) return "APRover";
            return "AC2";
        }

        /// <summary>
        /// Example: " mav_cmd_nav_waypoint " becomes "NAV_WAYPOINT"; blank input becomes an empty
        /// string, which matches no entry.
        /// </summary>
        private static String NormalizeCommand(String value)
        {
            if (String.IsNullOrWhiteSpace(value)) return String.Empty;
            String normalized = value.Trim();
            if (normalized.StartsWith("MAV_CMD_", StringComparison.OrdinalIgnoreCase))
                normalized = normalized.Substring("MAV_CMD_".Length);
            return normalized.ToUpperInvariant();
        }
    }
}
