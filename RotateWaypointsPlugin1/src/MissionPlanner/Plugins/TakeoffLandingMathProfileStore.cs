/*
 * Persists one takeoff/landing math profile as an XML file in the user's application data folder
 * and reads it back. Save validates the profile first. It then writes each scalar as a root
 * attribute and each constraint and section as a child element, formatting doubles with the
 * round-trip "R" format in invariant culture. LoadOrDefault reverses this through small Read
 * helpers, which use a per-field fallback for any absent or unparseable value. Both go through
 * GetPath, so they address the same file, and loading never throws: any problem yields a fresh
 * default profile.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;

namespace MissionPlanner.Plugins
{
    internal static class TakeoffLandingMathProfileStore
    {
        /// <summary>
        /// Resolves the file location, falling back to ApplicationData\MissionPlanner when the
        /// WinForms per-user data path is blank. CreateDirectory does nothing for an existing
        /// folder, so calling it on every load and save is harmless, and it means Save never fails
        /// for a missing directory.
        /// </summary>
        public static string GetPath()
        {
            string dir = Application.UserAppDataPath;
            if (string.IsNullOrWhiteSpace(dir))
            {
                dir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "MissionPlanner");
            }

            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "RotateWaypointsPlugin1.TakeoffLandingMathMode2.xml");
        }

        public static TakeoffLandingMathProfile LoadOrDefault()
        {
            try
            {
                string path = GetPath();
                // A first run has no file yet, so defaults are returned without parsing any XML.
                if (!File.Exists(path))
                    return TakeoffLandingMathProfile.CreateDefault();

                XElement root = XDocument.Load(path).Root;
                // The root name works as a format marker: a document with any other root gets
                // defaults instead of being partly read.
                if (root == null || root.Name != "TakeoffLandingMathMode2")
                    return TakeoffLandingMathProfile.CreateDefault();

                // Each scalar reads its attribute with its own fallback. For example, a missing
                // candidateAttempts yields 8, and a hasWind of "yes" fails bool parsing and yields
                // false.
                var profile = new TakeoffLandingMathProfile
                {
                    CandidateAttemptLimit = ReadInt(root.Attribute("candidateAttempts"), 8),
                    EnableHybridGpu = ReadBool(root.Attribute("enableHybridGpu"), true),
                    HybridCandidateBatchSize = ReadInt(root.Attribute("hybridCandidateBatchSize"), 512),
                    HasWind = ReadBool(root.Attribute("hasWind"), false),
                    WindDirectionDegrees = ReadDouble(root.Attribute("windDirectionDegrees"), 0),
                    TakeoffHeightMeters = ReadDouble(root.Attribute("takeoffHeightMeters"), 40),
                    LandingHeightMeters = ReadDouble(root.Attribute("landingHeightMeters"), 50),
                    LandingNearDistanceMeters = ReadDouble(root.Attribute("landingNearDistanceMeters"), 200),
                    PreserveLandingApproachAltitudeOnWriteback = ReadBool(
                        root.Attribute("preserveLandingApproachAltitudeOnWriteback"),
                        false),
                    TakeoffAirspace = ReadAirspace(root.Element("TakeoffAirspace")),
                    TakeoffAvoidance = ReadAvoidance(root.Element("TakeoffAvoidance")),
                    LandingAvoidance = ReadAvoidance(root.Element("LandingAvoidance"))
                };
                profile.Takeoff = ReadSection(root.Element("Takeoff"));
                profile.Landing = ReadSection(root.Element("Landing"));
                // The parsed profile is kept only if it passes the same validation that Save
                // enforces. The error text is discarded because a failed load simply falls back to
                // defaults.
                return profile.TryValidate(out _) ? profile : TakeoffLandingMathProfile.CreateDefault();
            }
            catch
            {
                // Any exception, such as malformed XML or an unreadable file, is swallowed here,
                // so callers never see a load failure and get defaults instead.
                return TakeoffLandingMathProfile.CreateDefault();
            }
        }

        public static void Save(TakeoffLandingMathProfile profile)
        {
            // A null profile is silently ignored, which leaves any existing file untouched.
            if (profile == null)
                return;

            // Unlike loading, an invalid profile is an error for the caller: the validation
            // message becomes the exception text and nothing is written.
            if (!profile.TryValidate(out string error))
                throw new InvalidOperationException(error);

            // "R" in invariant culture lets ReadDoubleValue parse back the identical value
            // whatever the machine's decimal separator. Bools and enums go through XAttribute,
            // which writes text such as "true" or an enum member name that ReadBool and ReadEnum
            // accept.
            var root = new XElement("TakeoffLandingMathMode2",
                new XAttribute("candidateAttempts", profile.CandidateAttemptLimit),
                new XAttribute("enableHybridGpu", profile.EnableHybridGpu),
                new XAttribute("hybridCandidateBatchSize", profile.HybridCandidateBatchSize),
                new XAttribute("hasWind", profile.HasWind),
                new XAttribute("windDirectionDegrees", profile.WindDirectionDegrees.ToString("R", CultureInfo.InvariantCulture)),
                new XAttribute("takeoffHeightMeters", profile.TakeoffHeightMeters.ToString("R", CultureInfo.InvariantCulture)),
                new XAttribute("landingHeightMeters", profile.LandingHeightMeters.ToString("R", CultureInfo.InvariantCulture)),
                new XAttribute("landingNearDistanceMeters", profile.LandingNearDistanceMeters.ToString("R", CultureInfo.InvariantCulture)),
                new XAttribute("preserveLandingApproachAltitudeOnWriteback", profile.PreserveLandingApproachAltitudeOnWriteback),
                WriteAirspace(profile.TakeoffAirspace),
                WriteAvoidance("TakeoffAvoidance", profile.TakeoffAvoidance),
                WriteAvoidance("LandingAvoidance", profile.LandingAvoidance),
                WriteSection("Takeoff", profile.Takeoff),
                WriteSection("Landing", profile.Landing)
            );

            // The whole file is replaced, so each save writes the complete profile, not just the
            // fields that changed.
            new XDocument(root).Save(GetPath());
        }

        private static XElement WriteAirspace(TakeoffLandingAirspaceConstraint constraint)
        {
            // A null constraint is written as a default-constructed one, so the TakeoffAirspace
            // element is always present in the file.
            constraint = constraint ?? new TakeoffLandingAirspaceConstraint();
            // The enabled attribute is written as false whatever the constraint's Enabled value
            // is.
            return new XElement("TakeoffAirspace",
                new XAttribute("enabled", false),
                new XAttribute("outboundBearingDegrees", constraint.OutboundBearingDegrees.ToString("R", CultureInfo.InvariantCulture)),
                new XAttribute("outboundDistanceMeters", constraint.OutboundDistanceMeters.ToString("R", CultureInfo.InvariantCulture)),
                new XAttribute("loiterTurns", constraint.LoiterTurns),
                new XAttribute("loiterRadiusMeters", constraint.LoiterRadiusMeters.ToString("R", CultureInfo.InvariantCulture)),
                new XAttribute("loiterClockwise", constraint.LoiterClockwise),
                new XAttribute("exitBearingDegrees", constraint.ExitBearingDegrees.ToString("R", CultureInfo.InvariantCulture)),
                new XAttribute("exitDistanceMeters", constraint.ExitDistanceMeters.ToString("R", CultureInfo.InvariantCulture))
            );
        }

        private static TakeoffLandingAirspaceConstraint ReadAirspace(XElement element)
        {
            var constraint = new TakeoffLandingAirspaceConstraint();
            if (element == null)
                return constraint;

            // Enabled is set false here and the stored enabled attribute is never read, so a
            // constraint loaded from an existing element is always disabled.
            constraint.Enabled = false;
            // These fallbacks apply only when the element exists but an attribute is absent or
            // unparseable. A missing element instead returns the values the constructor set.
            constraint.OutboundBearingDegrees = ReadDouble(element.Attribute("outboundBearingDegrees"), 135.0);
            constraint.OutboundDistanceMeters = ReadDouble(element.Attribute("outboundDistanceMeters"), 800.0);
            constraint.LoiterTurns = ReadInt(element.Attribute("loiterTurns"), 5);
            constraint.LoiterRadiusMeters = ReadDouble(element.Attribute("loiterRadiusMeters"), 120.0);
            constraint.LoiterClockwise = ReadBool(element.Attribute("loiterClockwise"), true);
            constraint.ExitBearingDegrees = ReadDouble(element.Attribute("exitBearingDegrees"), 270.0);
            constraint.ExitDistanceMeters = ReadDouble(element.Attribute("exitDistanceMeters"), 300.0);
            return constraint;
        }

        private static XElement WriteAvoidance(string name, TakeoffLandingAvoidancePointConstraint constraint)
        {
            // Same null handling as WriteAirspace: a missing constraint is saved as a default one,
            // with enabled written as false.
            constraint = constraint ?? new TakeoffLandingAvoidancePointConstraint();
            return new XElement(name,
                new XAttribute("enabled", false),
                new XAttribute("bearingDegrees", constraint.BearingDegrees.ToString("R", CultureInfo.InvariantCulture)),
                new XAttribute("distanceMeters", constraint.DistanceMeters.ToString("R", CultureInfo.InvariantCulture)),
                new XAttribute("altitudeMeters", constraint.AltitudeMeters.ToString("R", CultureInfo.InvariantCulture))
            );
        }

        private static TakeoffLandingAvoidancePointConstraint ReadAvoidance(XElement element)
        {
            var constraint = new TakeoffLandingAvoidancePointConstraint();
            if (element == null)
                return constraint;

            // As with the airspace constraint, Enabled is forced false on load and the stored
            // enabled attribute is ignored.
            constraint.Enabled = false;
            constraint.BearingDegrees = ReadDouble(element.Attribute("bearingDegrees"), 0.0);
            constraint.DistanceMeters = ReadDouble(element.Attribute("distanceMeters"), 500.0);
            constraint.AltitudeMeters = ReadDouble(element.Attribute("altitudeMeters"), 100.0);
            return constraint;
        }

        private static XElement WriteSection(string name, TakeoffLandingMathSection section)
        {
            // Each distance becomes a Distance child that carries its list position in an index
            // attribute. For example, [550, 600] is written as index 0 with text 550 and index 1
            // with text 600.
            return new XElement(name,
                new XAttribute("maxSlopePercent", section.MaxSlopePercent.ToString("R", CultureInfo.InvariantCulture)),
                new XAttribute("pointBudgetMode", section.PointBudgetMode),
                new XAttribute("userDistancePointCount", section.UserDistancePointCount),
                new XAttribute("repairPointLimit", section.RepairPointLimit),
                new XAttribute("distanceMode", section.DistanceMode),
                new XAttribute("uniformDistanceMeters", section.UniformDistanceMeters.ToString("R", CultureInfo.InvariantCulture)),
                new XElement("Distances",
                    section.DistancesMeters.Select((value, index) => new XElement("Distance",
                        new XAttribute("index", index),
                        value.ToString("R", CultureInfo.InvariantCulture)))));
        }

        private static TakeoffLandingMathSection ReadSection(XElement element)
        {
            var section = new TakeoffLandingMathSection();
            if (element == null)
                return section;

            section.MaxSlopePercent = ReadDouble(element.Attribute("maxSlopePercent"), 10.0);
            // ReadEnum matches member names case-insensitively, so "uniform" and "Uniform" both
            // parse.
            section.PointBudgetMode = ReadEnum(
                element.Attribute("pointBudgetMode"),
                TakeoffLandingPointBudgetMode.ExactUserDistancePointCount);
            section.UserDistancePointCount = ReadInt(element.Attribute("userDistancePointCount"), 5);
            section.RepairPointLimit = ReadInt(element.Attribute("repairPointLimit"), 0);
            section.DistanceMode = ReadEnum(element.Attribute("distanceMode"), TakeoffLandingDistanceMode.Uniform);
            section.UniformDistanceMeters = ReadDouble(element.Attribute("uniformDistanceMeters"), 550.0);

            // The list is cleared first so that entries the constructor may have added do not stay
            // in front of the stored ones.
            section.DistancesMeters.Clear();
            XElement distances = element.Element("Distances");
            if (distances != null)
            {
                // Entries are read in document order and the index attribute is not consulted. An
                // unparseable entry becomes 550 instead of being skipped, so the list length
                // always equals the number of Distance elements.
                foreach (XElement item in distances.Elements("Distance"))
                    section.DistancesMeters.Add(ReadDoubleValue(item.Value, 550.0));
            }

            return section;
        }

        private static bool ReadBool(XAttribute attribute, bool fallback)
        {
            // bool.TryParse ignores case and surrounding whitespace, so "True" and " false " both
            // parse. Anything else, such as "1", gives the fallback.
            return attribute != null && bool.TryParse(attribute.Value, out bool value) ? value : fallback;
        }

        private static double ReadDouble(XAttribute attribute, double fallback)
        {
            return attribute == null ? fallback : ReadDoubleValue(attribute.Value, fallback);
        }

        private static double ReadDoubleValue(string text, double fallback)
        {
            // NumberStyles.Float accepts a sign, a decimal point and an exponent such as "1E+20"
            // from the "R" format. It does not accept thousands separators, so "1,500" gives the
            // fallback.
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) ?
                value : fallback;
        }

        private static int ReadInt(XAttribute attribute, int fallback)
        {
            // NumberStyles.Integer rejects a decimal point, so "8.0" gives the fallback instead of
            // 8.
            return attribute != null
                && int.TryParse(attribute.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value)
                ? value : fallback;
        }

        private static T ReadEnum<T>(XAttribute attribute, T fallback) where T : struct
        {
            // Besides member names, Enum.TryParse also accepts numeric text such as "1" and
            // returns the enum value with that underlying number.
            return attribute != null && Enum.TryParse(attribute.Value, true, out T value) ? value : fallback;
        }
    }
}
