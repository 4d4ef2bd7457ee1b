/*
 * Checks that each logged line keeps the Step value current when it was written, and how the log
 * trims once it grows past DebugLinesMaxCount.
 */
namespace templates.Tests
{
    public class StepDebuggerTests
    {
        [Fact]
        public void Lines_CarryTheCurrentStep()
        {
            var debugger = new StepDebugger { Step = 3 };
            debugger.Debug("a");
            debugger.Step = 4;
            debugger.Debug("b");

            Assert.Equal(new[] { "3 a", "4 b" }, debugger.Lines.Select(l => $"{l.Step} {l.Text}"));
        }

        [Fact]
        public void Log_IsCutBackToTheCap_OncePastItByATenth()
        {
            var debugger = new StepDebugger { DebugLinesMaxCount = 10 };
            for (var i = 0; i < 11; i++)
                debugger.Debug($"line {i}");
            // With a cap of 10, eleven lines are still all kept.
            Assert.Equal(11, debugger.Lines.Count());

            debugger.Debug("line 11");

            Assert.Equal(10, debugger.Lines.Count());
            Assert.Equal("line 2", debugger.Lines.First().Text);
        }
    }
}
