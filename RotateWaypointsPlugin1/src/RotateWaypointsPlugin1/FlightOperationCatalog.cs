/*
 * Enums select the route template, lateral side, sequence direction, figure-eight shape, planning
 * page and host API family.
 */
namespace RotateWaypointsPlugin1
{
	internal enum RouteTemplateKind
	{
		FigureEight,
		UniformScan,
		ShortSectionScan,
		Captured
	}

	internal enum RouteTemplateLateralSide
	{
		Left,
		Right
	}

	internal enum RouteSequenceDirection
	{
		Forward,
		Reverse
	}

	internal enum FigureEightTemplateShape
	{
		DoubleRectangle,
		Polygon,
		DoubleRectangleBottomLeft,
		DoubleRectangleBottomRight
	}

	internal enum MpApiFamily
	{
		/// <summary>
		/// The explicit values 0, 1, 2 and 99 stay fixed if members are reordered, and Unsupported
		/// sits apart from the others.
		/// </summary>
		Baseline1377 = 0,
		Modern1383 = 1,
		ModernCompatible = 2,
		Unsupported = 99
	}

	internal enum WaypointPlanningPage
	{
		Rotate,
		Shift,
		TakeoffLanding
	}
}
