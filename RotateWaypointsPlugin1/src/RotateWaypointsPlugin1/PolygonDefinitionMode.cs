/*
 * Chooses whether a polygon is defined by vertex count or by equivalent interior angle.
 */
namespace RotateWaypointsPlugin1
{
	internal enum PolygonDefinitionMode
	{
		VertexCount,
		EquivalentInteriorAngle
	}
}
