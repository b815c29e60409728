/*
 * Writes the Mission Planner home location (planned, current and tracker) under a lock, then reads
 * back what the planner state actually holds and restores the previous home when the readback does
 * not match. TryReadCurrentHome prefers a valid planned home and falls back to the current home.
 * Every TryWriteHome overload ends in the seven-argument version: it writes the request, accepts a
 * readback within two centimeters, syncs the Flight Planner footer text boxes, reads back again,
 * and then re-asserts the accepted point with the caller's altitude. TryWriteHomeExact instead
 * re-asserts the request and demands bit-identical coordinates. Both writers snapshot the old
 * planned and current home and the footer texts before writing, so a failed check can restore
 * them; planner exceptions are caught and reported as false.
 */
using System;
using System.Globalization;
using System.Windows.Forms;
using MissionPlanner;
using MissionPlanner.GCSViews;
using MissionPlanner.Utilities;

namespace RotateWaypointsPlugin1
{
    internal static class MpHomeSafetyGuard
    {
        /// <summary>
        /// Largest distance in meters, as measured by CommercialRigidShiftGeometry.DistanceMeters,
        /// between the requested coordinate and a readback for TryResolveCommittedHome to accept
        /// it; 0.02 m is two centimeters.
        /// </summary>
        internal const double NativeHomeWriteToleranceMeters = 0.02;

        /// <summary>
        /// Serializes TryWriteHome and TryWriteHomeExact so two writes cannot interleave their
        /// write, readback and rollback steps on the shared planner state.
        /// </summary>
        private static readonly object SyncRoot = new object();

        /// <summary>
        /// The bounds are inclusive, so 90.0 and -180.0 pass, while NaN and either infinity are
        /// rejected.
        /// </summary>
        public static bool IsValidLatLng(double lat, double lng)
        {
            if (double.IsNaN(lat) || double.IsNaN(lng)) return false;
            if (double.IsInfinity(lat) || double.IsInfinity(lng)) return false;
            if (lat < -90.0 || lat > 90.0) return false;
            if (lng < -180.0 || lng > 180.0) return false;
            return true;
        }

        /// <summary>
        /// Returns false with home null when there is no comPort, MAV or cs, when neither point has
        /// a valid lat/lng, or when any exception is thrown.
        /// </summary>
        public static bool TryReadCurrentHome(out PointLatLngAlt home)
        {
            home = null;
            try
            {
                var mav = MainV2.comPort != null ? MainV2.comPort.MAV : null;
                var cs = mav != null ? mav.cs : null;
                if (cs == null) return false;

                PointLatLngAlt planned = cs.PlannedHomeLocation;
                PointLatLngAlt current = cs.HomeLocation;

                if (planned != null && IsValidLatLng(planned.Lat, planned.Lng))
                {
                    // Only the planned point's lat/lng are kept here; its altitude can be replaced
                    // by the footer altitude box or by the current home's altitude.
                    double altitude = ResolveHomeAltitudeMeters(planned, current);
                    home = new PointLatLngAlt(
                        planned.Lat,
                        planned.Lng,
                        altitude,
                        "HOME");
                    return true;
                }

                // Fallback path: the current home's altitude is copied as is, without the NaN or
                // infinity screening that ResolveHomeAltitudeMeters applies.
                if (current != null && IsValidLatLng(current.Lat, current.Lng))
                {
                    home = new PointLatLngAlt(
                        current.Lat,
                        current.Lng,
                        current.Alt,
                        "HOME");
                    return true;
                }
            }
            catch { }

            return false;
        }

        // Prefer the Planner home altitude box, then the current home, then the planned home.
        private static double ResolveHomeAltitudeMeters(PointLatLngAlt planned, PointLatLngAlt current)
        {
            // Any exception from the Flight Planner UI falls through to the state-based fallbacks
            // below.
            try
            {
                FlightPlanner fp = FlightPlanner.instance;
                double boxAltitude;
                if (fp != null && fp.TXT_homealt != null
                    && MpUnitCompatibility.TryParseDisplayAltitudeMeters(fp.TXT_homealt.Text, out boxAltitude))
                    return boxAltitude;
            }
            catch { }

            // NaN and infinite altitudes are skipped, and 0.0 is returned only when neither point
            // offers a finite one.
            if (current != null && !double.IsNaN(current.Alt) && !double.IsInfinity(current.Alt))
                return current.Alt;

            if (planned != null && !double.IsNaN(planned.Alt) && !double.IsInfinity(planned.Alt))
                return planned.Alt;

            return 0.0;
        }

        /// <summary>
        /// G29 with the invariant culture keeps every significant digit of the decimal, and the
        /// text travels along so the footer can show those exact digits when they parse to the same
        /// double; the call fails if either text does not parse.
        /// </summary>
        public static bool TryWriteHome(decimal lat, decimal lng, double alt, int decimals)
        {
            string latText = lat.ToString("G29", CultureInfo.InvariantCulture);
            string lngText = lng.ToString("G29", CultureInfo.InvariantCulture);
            double parsedLat;
            double parsedLng;
            if (!CommercialHighPrecisionMath.TryParseCanonicalDouble(latText, out parsedLat)
                || !CommercialHighPrecisionMath.TryParseCanonicalDouble(lngText, out parsedLng))
                return false;

            return TryWriteHome(parsedLat, parsedLng, alt, decimals, latText, lngText);
        }

        /// <summary>
        /// With no caller text, the footer falls back to "R" formatting of the accepted readback
        /// values.
        /// </summary>
        public static bool TryWriteHome(double lat, double lng, double alt, int decimals)
        {
            return TryWriteHome(lat, lng, alt, decimals, null, null);
        }

        public static bool TryWriteHome(double lat, double lng, double alt, int decimals, string latitudeText, string longitudeText)
        {
            PointLatLngAlt ignoredCommittedHome;
            return TryWriteHome(lat, lng, alt, decimals, latitudeText, longitudeText, out ignoredCommittedHome);
        }

        /// <summary>
        /// Sequence: validate, snapshot the old home and footer, write the request, accept the
        /// readback nearest the request, sync the footer, read back again, then commit the accepted
        /// lat/lng with the caller's altitude.
        /// </summary>
        public static bool TryWriteHome(double lat, double lng, double alt, int decimals, string latitudeText, string longitudeText, out PointLatLngAlt committedHome)
        {
            committedHome = null;
            lock (SyncRoot)
            {
                if (!IsValidLatLng(lat, lng)) return false;
                if (lat > 90.0) lat = 90.0;
                else if (lat < -90.0) lat = -90.0;

                while (lng > 180.0) lng -= 360.0;
                while (lng < -180.0) lng += 360.0;

                CultureInfo inv = CultureInfo.InvariantCulture;
                double outLat = lat;
                double outLng = lng;

                PointLatLngAlt oldPlanned = null;
                PointLatLngAlt oldHome = null;
                PointLatLngAlt currentHome;
                // Read before anything is written; its only use is to stand in for a missing
                // altitude.
                bool hasCurrentHome = TryReadCurrentHome(out currentHome);

                // A NaN or infinite altitude becomes the current home's altitude, or 0.0 when
                // there is none.
                if (double.IsNaN(alt) || double.IsInfinity(alt))
                {
                    alt = hasCurrentHome && currentHome != null ? currentHome.Alt : 0.0;
                }

                try
                {
                    var mav = MainV2.comPort != null ? MainV2.comPort.MAV : null;
                    var cs = mav != null ? mav.cs : null;
                    // Returning here needs no rollback because nothing has been written yet.
                    if (cs == null) return false;

                    try { oldPlanned = cs.PlannedHomeLocation; } catch { }
                    try { oldHome = cs.HomeLocation; } catch { }
                    // May be null when there is no Flight Planner, which later makes
                    // TryRestoreHomeTexts do nothing.
                    string[] oldTexts = TryCaptureHomeTexts();

                    PointLatLngAlt requested = new PointLatLngAlt(outLat, outLng, alt, "HOME");
                    // The same point object is assigned to planned, home and tracker.
                    cs.PlannedHomeLocation = requested;
                    cs.HomeLocation = requested;
                    cs.TrackerLocation = requested;

                    // Do not trust the request coordinates. Read the planned and current home
                    // back, accept the one within tolerance of the request, then publish that
                    // actual readback to the footer text.
                    PointLatLngAlt plannedReadback = null;
                    PointLatLngAlt homeReadback = null;
                    try { plannedReadback = cs.PlannedHomeLocation; } catch { }
                    try { homeReadback = cs.HomeLocation; } catch { }

                    PointLatLngAlt actualHome;
                    // On failure at this step the footer has not been touched yet, so only the
                    // home points are rolled back.
                    if (!TryResolveCommittedHome(
                        plannedReadback,
                        homeReadback,
                        outLat,
                        outLng,
                        out actualHome))
                    {
                        TryRollbackHome(oldPlanned, oldHome);
                        return false;
                    }

                    // The footer shows the accepted readback's lat/lng and the caller's altitude;
                    // caller text is kept only when it parses to exactly the readback value.
                    TryUpdateHomeTextBoxes(
                        actualHome.Lat,
                        actualHome.Lng,
                        alt,
                        NormalizeExactCoordinateText(latitudeText, actualHome.Lat, "R", inv),
                        NormalizeExactCoordinateText(longitudeText, actualHome.Lng, "R", inv),
                        inv);

                    // Read back again after the text sync, keep the accepted lat/lng and
                    // enforce the caller-requested altitude once more.
                    PointLatLngAlt plannedAfterTextSync = null;
                    PointLatLngAlt homeAfterTextSync = null;
                    try { plannedAfterTextSync = cs.PlannedHomeLocation; } catch { }
                    try { homeAfterTextSync = cs.HomeLocation; } catch { }

                    PointLatLngAlt actualHomeAfterTextSync;
                    // Both passes are measured against the original request, not against the first
                    // readback, so each pass must be within tolerance of the request.
                    if (!TryResolveCommittedHome(
                        plannedAfterTextSync,
                        homeAfterTextSync,
                        outLat,
                        outLng,
                        out actualHomeAfterTextSync))
                    {
                        TryRestoreHomeTexts(oldTexts);
                        TryRollbackHome(oldPlanned, oldHome);
                        return false;
                    }

                    // The lat/lng come from the second readback, and the readback's altitude is
                    // replaced by the caller's.
                    PointLatLngAlt finalApplied = new PointLatLngAlt(
                        actualHomeAfterTextSync.Lat,
                        actualHomeAfterTextSync.Lng,
                        alt, "HOME");

                    cs.PlannedHomeLocation = finalApplied;
                    cs.HomeLocation = finalApplied;
                    cs.TrackerLocation = finalApplied;

                    committedHome = finalApplied;
                    // Refreshing the footer again keeps it matching finalApplied, which is also
                    // what the caller receives.
                    TryUpdateHomeTextBoxes(
                        finalApplied.Lat,
                        finalApplied.Lng,
                        alt,
                        NormalizeExactCoordinateText(latitudeText, finalApplied.Lat, "R", inv),
                        NormalizeExactCoordinateText(longitudeText, finalApplied.Lng, "R", inv),
                        inv);
                    return true;
                }
                catch
                {
                    // On this exception path the home points are rolled back but the footer texts
                    // are left as they are.
                    TryRollbackHome(oldPlanned, oldHome);
                    committedHome = null;
                    return false;
                }
            }
        }

        /// <summary>
        /// Picks whichever readback is closest to the request; unusable ones count as infinitely
        /// far and ties go to the planned readback. Example: planned 0.5 m away and home 0.01 m
        /// away selects home and passes, since 0.01 ≤ 0.02; if both are 0.03 m away, it returns
        /// false.
        /// </summary>
        private static bool TryResolveCommittedHome(PointLatLngAlt plannedReadback, PointLatLngAlt homeReadback, double requestedLatitude, double requestedLongitude, out PointLatLngAlt committedHome)
        {
            committedHome = null;

            bool plannedUsable = plannedReadback != null && IsValidLatLng(plannedReadback.Lat, plannedReadback.Lng);
            bool homeUsable = homeReadback != null && IsValidLatLng(homeReadback.Lat, homeReadback.Lng);
            if (!plannedUsable && !homeUsable)
                return false;

            double plannedDelta = plannedUsable
                ? CommercialRigidShiftGeometry.DistanceMeters(plannedReadback.Lat, plannedReadback.Lng, requestedLatitude, requestedLongitude)
                : double.PositiveInfinity;
            double homeDelta = homeUsable
                ? CommercialRigidShiftGeometry.DistanceMeters(homeReadback.Lat, homeReadback.Lng, requestedLatitude, requestedLongitude)
                : double.PositiveInfinity;

            PointLatLngAlt selected = plannedDelta <= homeDelta ? plannedReadback : homeReadback;
            double selectedDelta = Math.Min(plannedDelta, homeDelta);
            if (selected == null
                || selectedDelta > NativeHomeWriteToleranceMeters)
                return false;

            // Returns a fresh point carrying the selected readback's altitude; callers pass their
            // own altitude afterwards.
            committedHome = new PointLatLngAlt(
                selected.Lat,
                selected.Lng,
                selected.Alt,
                "HOME");
            return true;
        }

        /// <summary>
        /// Exact home commit. After MP writes and reads back the home, the exact requested
        /// coordinate bits must be identical; otherwise the previous home is restored.
        /// </summary>
        public static bool TryWriteHomeExact(double lat, double lng, double alt, string latitudeText, string longitudeText, out PointLatLngAlt committedHome)
        {
            committedHome = null;
            lock (SyncRoot)
            {
                // Out-of-range coordinates are rejected here, and nothing is clamped on this path.
                if (!IsValidLatLng(lat, lng)) return false;

                while (lng > 180.0) lng -= 360.0;
                while (lng < -180.0) lng += 360.0;
                // -0.0 == 0.0 is true, so these assignments turn negative zero into positive zero
                // before it is written and bit-compared.
                if (lat == 0.0) lat = 0.0;
                if (lng == 0.0) lng = 0.0;

                var mav = MainV2.comPort != null ? MainV2.comPort.MAV : null;
                var cs = mav != null ? mav.cs : null;
                if (cs == null) return false;

                PointLatLngAlt oldPlanned = null;
                PointLatLngAlt oldHome = null;
                try { oldPlanned = cs.PlannedHomeLocation; } catch { }
                try { oldHome = cs.HomeLocation; } catch { }
                string[] oldTexts = TryCaptureHomeTexts();

                // Same altitude substitution as TryWriteHome, done after the snapshot has been
                // taken.
                if (double.IsNaN(alt) || double.IsInfinity(alt))
                {
                    PointLatLngAlt current;
                    alt = TryReadCurrentHome(out current) && current != null ? current.Alt : 0.0;
                }

                try
                {
                    PointLatLngAlt requested = new PointLatLngAlt(lat, lng, alt, "HOME");
                    cs.PlannedHomeLocation = requested;
                    cs.HomeLocation = requested;
                    cs.TrackerLocation = requested;

                    // Non-blank caller text is written as given, without the round-trip check that
                    // TryWriteHome applies through NormalizeExactCoordinateText.
                    TryUpdateHomeTextBoxes(
                        lat,
                        lng,
                        alt,
                        string.IsNullOrWhiteSpace(latitudeText) ? lat.ToString("R", CultureInfo.InvariantCulture) : latitudeText,
                        string.IsNullOrWhiteSpace(longitudeText) ? lng.ToString("R", CultureInfo.InvariantCulture) : longitudeText,
                        CultureInfo.InvariantCulture);

                    // Re-assert the exact home once more after text sync, then read back
                    // and verify coordinate bits.
                    cs.PlannedHomeLocation = requested;
                    cs.HomeLocation = requested;
                    cs.TrackerLocation = requested;

                    PointLatLngAlt plannedReadback = null;
                    PointLatLngAlt homeReadback = null;
                    try { plannedReadback = cs.PlannedHomeLocation; } catch { }
                    try { homeReadback = cs.HomeLocation; } catch { }

                    // Both planned and current home must match bit for bit; TrackerLocation is not
                    // checked.
                    if (!SameCoordinateBits(plannedReadback, lat, lng)
                        || !SameCoordinateBits(homeReadback, lat, lng))
                    {
                        TryRestoreHomeTexts(oldTexts);
                        TryRollbackHome(oldPlanned, oldHome);
                        return false;
                    }

                    // The result is built from the requested values, which the check has shown to
                    // equal the readbacks.
                    committedHome = new PointLatLngAlt(lat, lng, alt, "HOME");
                    return true;
                }
                catch
                {
                    // As in TryWriteHome, the exception path restores only the home points and
                    // leaves the footer texts.
                    TryRollbackHome(oldPlanned, oldHome);
                    committedHome = null;
                    return false;
                }
            }
        }

        /// <summary>
        /// Null or invalid points fail. Longitudes are normalized on both sides, so 180.0 and
        /// -180.0 compare equal.
        /// </summary>
        private static bool SameCoordinateBits(PointLatLngAlt point, double latitude, double longitude)
        {
            if (point == null || !IsValidLatLng(point.Lat, point.Lng)) return false;
            return SameDoubleBits(point.Lat, latitude)
                && SameDoubleBits(NormalizeLongitudeForExactCompare(point.Lng), NormalizeLongitudeForExactCompare(longitude));
        }

        private static bool SameDoubleBits(double first, double second)
        {
            // +0.0 and -0.0 have different bit patterns, so the zero case is checked first to
            // treat them as equal.
            if (first == 0.0 && second == 0.0) return true;
            return BitConverter.DoubleToInt64Bits(first) == BitConverter.DoubleToInt64Bits(second);
        }

        /// <summary>
        /// Wraps into [-180, 180], then maps -180 to 180 and -0.0 to +0.0, giving each meridian a
        /// single bit pattern.
        /// </summary>
        private static double NormalizeLongitudeForExactCompare(double longitude)
        {
            while (longitude > 180.0) longitude -= 360.0;
            while (longitude < -180.0) longitude += 360.0;
            if (longitude == -180.0) longitude = 180.0;
            if (longitude == 0.0) longitude = 0.0;
            return longitude;
        }

        /// <summary>
        /// Copies a valid planned home into TrackerLocation and silently does nothing in every
        /// other case.
        /// </summary>
        public static void TrySyncTrackerToPlanned()
        {
            try
            {
                var mav = MainV2.comPort != null ? MainV2.comPort.MAV : null;
                var cs = mav != null ? mav.cs : null;
                if (cs == null) return;

                PointLatLngAlt planned = cs.PlannedHomeLocation;
                if (planned == null) return;
                if (!IsValidLatLng(planned.Lat, planned.Lng)) return;

                cs.TrackerLocation = planned;
            }
            catch { }
        }

        /// <summary>
        /// Each of planned and current is restored from its own snapshot, or from the other when
        /// its own is invalid; when both are invalid nothing changes. The tracker then follows
        /// whatever PlannedHomeLocation reads back.
        /// </summary>
        private static void TryRollbackHome(PointLatLngAlt oldPlanned, PointLatLngAlt oldHome)
        {
            try
            {
                var mav = MainV2.comPort != null ? MainV2.comPort.MAV : null;
                var cs = mav != null ? mav.cs : null;
                if (cs == null) return;

                bool hasOldPlanned = oldPlanned != null && IsValidLatLng(oldPlanned.Lat, oldPlanned.Lng);
                bool hasOldHome = oldHome != null && IsValidLatLng(oldHome.Lat, oldHome.Lng);

                if (hasOldPlanned)
                    cs.PlannedHomeLocation = oldPlanned;
                else if (hasOldHome)
                    cs.PlannedHomeLocation = oldHome;

                if (hasOldHome)
                    cs.HomeLocation = oldHome;
                else if (hasOldPlanned)
                    cs.HomeLocation = oldPlanned;

                PointLatLngAlt rollbackHome = cs.PlannedHomeLocation;
                if (rollbackHome != null && IsValidLatLng(rollbackHome.Lat, rollbackHome.Lng))
                    cs.TrackerLocation = rollbackHome;
            }
            catch { }
        }

        // Preserve exact original footer text for persisted decimal home snapshots.
        private static string NormalizeExactCoordinateText(string text, double value, string fallbackFormat, CultureInfo inv)
        {
            // Caller text is kept trimmed only if, with full-width and ASCII commas turned into
            // dots, it parses to exactly value's bits (or both are zero); e.g. "12.50" against
            // 12.5 is kept, while "12.51" falls back to value.ToString("R").
            string trimmed = (text ?? string.Empty).Trim();
            if (trimmed.Length > 0)
            {
                double parsed;
                if (CommercialHighPrecisionMath.TryParseCanonicalDouble(trimmed.Replace('，', '.').Replace(',', '.'), out parsed)
                    && ((parsed == 0.0 && value == 0.0)
                        || BitConverter.DoubleToInt64Bits(parsed) == BitConverter.DoubleToInt64Bits(value)))
                {
                    return trimmed;
                }
            }

            return value.ToString(fallbackFormat, inv);
        }

        /// <summary>
        /// Returns lat, lng and alt texts in that order, with a null entry for each missing box, or
        /// null when there is no Flight Planner or an error occurs.
        /// </summary>
        private static string[] TryCaptureHomeTexts()
        {
            try
            {
                FlightPlanner fp = FlightPlanner.instance;
                if (fp == null) return null;
                return new[]
                {
                    fp.TXT_homelat != null ? fp.TXT_homelat.Text : null,
                    fp.TXT_homelng != null ? fp.TXT_homelng.Text : null,
                    fp.TXT_homealt != null ? fp.TXT_homealt.Text : null
                };
            }
            catch { return null; }
        }

        private static void TryRestoreHomeTexts(string[] texts)
        {
            // A null snapshot or a null entry leaves the matching box unchanged.
            if (texts == null) return;
            try
            {
                FlightPlanner fp = FlightPlanner.instance;
                if (fp == null) return;
                if (fp.TXT_homelat != null && texts[0] != null) fp.TXT_homelat.Text = texts[0];
                if (fp.TXT_homelng != null && texts[1] != null) fp.TXT_homelng.Text = texts[1];
                if (fp.TXT_homealt != null && texts[2] != null) fp.TXT_homealt.Text = texts[2];
                var c = fp as Control;
                if (c != null)
                {
                    // Invalidate, Update and Refresh together force an immediate repaint rather
                    // than waiting for the message loop.
                    try { c.Invalidate(); c.Update(); c.Refresh(); } catch { }
                }
            }
            catch { }
        }

        private static void TryUpdateHomeTextBoxes(double lat, double lng, double alt, string latitudeText, string longitudeText, CultureInfo inv)
        {
            try
            {
                FlightPlanner fp = FlightPlanner.instance;
                if (fp == null) return;

                string latStr = latitudeText;
                string lngStr = longitudeText;

                // Altitude is converted from meters to display units before formatting, while the
                // lat/lng strings are written exactly as given.
                double altDisplay = MpUnitCompatibility.AltitudeMetersToDisplay(alt);
                string altStr = altDisplay.ToString("R", inv);

                if (fp.TXT_homelat != null) fp.TXT_homelat.Text = latStr;
                if (fp.TXT_homelng != null) fp.TXT_homelng.Text = lngStr;
                if (fp.TXT_homealt != null) fp.TXT_homealt.Text = altStr;

                // Repaint Planner home footer immediately after native home readback.
                var c = fp as Control;
                if (c != null)
                {
                    try { c.Invalidate(); c.Update(); c.Refresh(); } catch { }
                }
            }
            catch { }
        }
    }
}
