/*
 * Byte-backed enums classify vehicle kinds and mission-item behaviors. Each member has an explicit
 * value, so a stored byte maps back to the same member.
 */
namespace RotateWaypointsPlugin1
{
	internal enum VisualMissionVehicleKind : byte
	{
		/// <summary>
		/// Auto is 0, so a new or zeroed field reads as Auto.
		/// </summary>
		Auto = 0,
		FixedWing = 1,
		Copter = 2,
		Helicopter = 3,
		Rover = 4,
		Boat = 5,
		Sub = 6,
		Tracker = 7,
		Vtol = 8,
		Generic = 9
	}

	internal enum VisualMissionBehavior : byte
	{
		Static = 0,
		Waypoint = 1,
		SplineWaypoint = 2,
		LoiterUnlimited = 3,
		LoiterTime = 4,
		LoiterTurns = 5,
		LoiterToAlt = 6,
		ReturnToLaunch = 7,
		Takeoff = 8,
		VtolTakeoff = 9,
		Land = 10,
		VtolLand = 11,
		PayloadPlace = 12,
		ContinueChangeAlt = 13,
		Delay = 14,
		ConditionDelay = 15,
		ConditionChangeAlt = 16,
		DoJump = 17,
		SpeedChange = 18,
		Roi = 19,
		Event = 20,
		AltitudeWait = 21,
		Orientation = 22,
		ReverseMode = 23,
		DoJumpTag = 24,
		/// <summary>
		/// AttitudeTime, at 25, is the highest value, well within the byte range of 0 to 255.
		/// </summary>
		AttitudeTime = 25,
	}
}
