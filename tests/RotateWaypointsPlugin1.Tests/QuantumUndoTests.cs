using QuantumUndo;
using Xunit;

namespace RotateWaypointsPlugin1.Tests
{
    public class QuantumUndoTests
    {
        private static LambdaOp<int> Add(int amount)
        {
            return new LambdaOp<int>("add " + amount, CoalesceKey.None,
                (ref int s) => s += amount,
                () => Add(-amount));
        }

        [Fact]
        public void StepRecordedUndoneAndRedone()
        {
            var engine = new QuantumUndoEngine<int>(16) { EnableCoalescing = false, EnableAnnihilation = false, EnableBraiding = false };
            int state = 0;

            engine.Apply(Add(5), ref state);
            Assert.Equal(5, state);
            Assert.Equal(new[] { "add 5" }, engine.PeekUndoLabels());

            Assert.True(engine.Undo(ref state));
            Assert.Equal(0, state);
            Assert.Equal(1, engine.RedoCount);

            Assert.True(engine.Redo(ref state));
            Assert.Equal(5, state);
            Assert.False(engine.Redo(ref state));
        }
    }
}
