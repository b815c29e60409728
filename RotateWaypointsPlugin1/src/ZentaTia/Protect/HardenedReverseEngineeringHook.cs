using System;

namespace ZentaTia.Protect
{
    /// <summary>
    /// Reverse-engineering hook: once the debugger score of an intercepted operation reaches the
    /// level's threshold, the tapped buffer is wiped and replaced by an empty array, so an attached
    /// debugger sees no data. Mild uses the score at which device identity is refused (90).
    /// </summary>
    internal sealed class HardenedReverseEngineeringHook : ISaReverseEngineeringHook
    {
        internal enum Level
        {
            Mild,
            Normal,
            Aggressive
        }

        private readonly int _threshold;

        internal HardenedReverseEngineeringHook(Level level)
        {
            _threshold = level == Level.Mild ? 90 : level == Level.Aggressive ? 30 : 60;
        }

        public void OnIntercept(string op, int size, int dbgScore, ref byte[] buffer)
        {
            if (buffer == null || dbgScore < _threshold) return;
            Array.Clear(buffer, 0, buffer.Length);
            buffer = new byte[0];
        }
    }
}
