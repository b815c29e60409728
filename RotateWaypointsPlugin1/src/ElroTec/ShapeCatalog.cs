/*
 * Defines shape categories and a result record for one classified shape. The record carries
 * several groups of data side by side: size and rotation, curvature statistics and turn counts,
 * direction clusters, and strip data.
 */
namespace ElroTec
{
    public enum ShapeCategory9
    {
        Unknown = 0,

        Line = 1,
        Triangle = 2,
        Rectangle = 3,
        Parallelogram = 4,

        GridPattern = 5,
        StripPattern = 6,

        // compatibility with earlier phases
        TriShape = Triangle,
        /// <summary>
        /// RectShape takes the same value as Rectangle (3), and TriShape the same as Triangle (2).
        /// Equality checks therefore treat each pair as one category, and a switch cannot list both
        /// names as separate cases.
        /// </summary>
        RectShape = Rectangle
    }

    public struct ShapeResult9
    {
        public ShapeCategory9 Category;

        public int VertexCount;
        public double RotationDeg;

        public double Width;
        public double Height;
        public bool IsClosed;

        public double TotalLength;
        public double MeanCurvature;
        public double MaxCurvature;
        public int StrongTurnCount;

        public int DirectionClusterCount;
        public double DominantDirectionDeg;

        public int StripCount;
        public double StripDirectionDeg;
    }
}
