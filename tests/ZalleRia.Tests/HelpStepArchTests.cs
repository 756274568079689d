/*
 * Drives a HelpStepArch through adding, stepping and deleting steps, and checks which step is
 * current and what text it holds.
 */
using System.Linq;
using Xunit;

namespace ZalleRia.Tests
{
    public class HelpStepArchTests
    {
        private static HelpStepArch ThreeSteps()
        {
            HelpStepArch steps = new HelpStepArch();
            steps.AddStep();
            steps.AddStep();
            steps.AddStep();
            return steps;
        }

        [Fact]
        public void AddStepMakesTheNewStepCurrent()
        {
            HelpStepArch steps = ThreeSteps();
            // Three steps take indexes 0 to 2, and the last one added is current with the default
            // text.
            Assert.Equal(2, steps.CurStepIndx);
            Assert.Equal("Enter Step text Here", steps.CurStepStr);
        }

        [Fact]
        public void NextAndPrevHoldAtTheEnds()
        {
            HelpStepArch steps = ThreeSteps();
            // NextStep at the last index stays at 2 and returns it, as PrevStep stays at 0.
            Assert.Equal(2, steps.NextStep());
            steps.CurStepIndx = 0;
            Assert.Equal(0, steps.PrevStep());
        }

        [Fact]
        public void DeleteMakesThePreviousStepCurrent()
        {
            HelpStepArch steps = ThreeSteps();
            steps.CurStepStr = "third";
            steps.PrevStep();
            steps.CurStepStr = "second";
            // Deleting index 1 leaves the first step and "third", with index 0 current.
            steps.DeleteCurStep();
            Assert.Equal(0, steps.CurStepIndx);
            Assert.Equal(new[] { "Enter Step text Here", "third" }, steps.StepStrs.Cast<string>());
            // With no step before index 0, index 0 stays current and now holds "third".
            steps.DeleteCurStep();
            Assert.Equal(0, steps.CurStepIndx);
            Assert.Equal("third", steps.CurStepStr);
        }

        [Fact]
        public void NoStepsReadsEmpty()
        {
            Assert.Equal("", new HelpStepArch().CurStepStr);
        }
    }
}
