namespace RotateWaypointsPlugin1
{
    /// <summary>
    /// Structural index rules for the generated takeoff+approach corridor.
    ///
    /// A structured path needs at least six indices. A standard replan may add up
    /// to six extra points. Only intermediate points from index 4 through
    /// length-3 may be removed from the UI.
    ///
    /// This type is deliberately framework-neutral so the structural invariants
    /// can be tested independently of Mission Planner UI controls.
    /// </summary>
    public static class TakeoffApproachTopologyGuard
    {
        public const int MinimumStructuredPathLength = 6;
        public const int StandardReplanExtraPointBudget = 6;
        public const int FirstRemovableUiIntermediateIndex = 4;

        public static bool HasRequiredStructure(int pathLength)
        {
            return pathLength >= MinimumStructuredPathLength;
        }

        /// <summary>
        /// The path must be longer than the minimum, so it keeps at least six points after a
        /// removal. Length 8 allows indices 4 and 5; length 6 allows none.
        /// </summary>
        public static bool CanRemoveUiIntermediatePoint(int index, int pathLength)
        {
            return pathLength > MinimumStructuredPathLength &&
                   index >= FirstRemovableUiIntermediateIndex &&
                   index <= pathLength - 3;
        }
    }
}
