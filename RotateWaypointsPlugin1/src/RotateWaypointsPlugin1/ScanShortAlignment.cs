/*
 * Right comes first, so it is the default value 0.
 */
namespace RotateWaypointsPlugin1
{
	internal enum ScanShortAlignment
	{
		Right,
		Left,
		Center
	}
}
