namespace MissionPlanner.WaypointUndo
{
    /// <summary>
    /// The undo engine's state for grid edits. The operations act on the grid itself and carry
    /// their own before/after values, so the state holds nothing.
    /// </summary>
    public struct UnitState
    {
    }
}
