/*
 * A plain record of one saved host choice: folder, version, executable path and save time.
 */
using System;

namespace RotateWaypointsPlugin1
{
    internal sealed class MpHostSelection
    {
        internal string MissionPlannerDirectory;
        internal string MissionPlannerVersion;
        internal string MissionPlannerExePath;
        internal DateTime SavedUtc;
    }
}
