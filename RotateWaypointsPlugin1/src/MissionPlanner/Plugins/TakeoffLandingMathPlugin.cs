/*
 * Enums choose between takeoff and landing, between uniform and per-point distances, and how the
 * point budget is set.
 */
using MissionPlanner;
using MissionPlanner.Plugin;
using MissionPlanner.Controls;
using MissionPlanner.Maps;
using MissionPlanner.Utilities;
using System.Windows.Forms;

namespace MissionPlanner.Plugins
{
	internal enum TakeoffLandingMathOperation
	{
		Takeoff,
		Landing
	}

	internal enum TakeoffLandingDistanceMode
	{
		Uniform,
		PerPoint
	}

	internal enum TakeoffLandingPointBudgetMode
	{
		Maximum,
		ExactUserDistancePointCount
	}
}
