using System;
using GMap.NET.WindowsForms;
using MissionPlanner.GCSViews;

namespace RotateWaypointsPlugin1
{
    /// <summary>
    /// The plug-in's own map layer for high-precision points. High-precision generation now goes
    /// through MP's own waypoint layer, so a layer left on the map by this plug-in is removed
    /// before MP redraws the mission.
    /// </summary>
    internal static class HighPrecisionMapOverlay
    {
        internal const string OverlayId = "RotateWaypointsPlugin1.HighPrecision";

        internal static void RemoveOwnOverlay(FlightPlanner fp)
        {
            if (fp == null || fp.MainMap == null || fp.MainMap.IsDisposed) return;
            for (int i = fp.MainMap.Overlays.Count - 1; i >= 0; i--)
            {
                GMapOverlay overlay = fp.MainMap.Overlays[i];
                if (overlay != null && string.Equals(overlay.Id, OverlayId, StringComparison.Ordinal))
                    fp.MainMap.Overlays.RemoveAt(i);
            }
        }
    }
}
