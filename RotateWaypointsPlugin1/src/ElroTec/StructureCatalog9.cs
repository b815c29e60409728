/*
 * Lists structure kinds as left and right pairs, and a template struct. The template holds a kind,
 * numeric factors, an obstacle flag, a shift count and two parity switches.
 */
namespace ElroTec
{
    public enum StructureKind9
    {
        Neutral = 0,
        LeftCutIn = 1,
        RightCutIn = 2,
        UpwindLeft = 3,
        UpwindRight = 4,
        ObstacleLeft = 5,
        ObstacleRight = 6
    }

    public struct StructureTemplate9
    {
        public StructureKind9 Kind;

        public double NormalSign;
        public double PushFactor;
        public double UpwindMix;

        public bool AvoidObstacle;

        public int ClockShiftTimes;
        public bool UseTimeParity;
        public bool UseStructParity;
    }
}
