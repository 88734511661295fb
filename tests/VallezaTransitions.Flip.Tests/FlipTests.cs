/*
 * Runs the shared transition tests for Flip with its parameter strings. It also checks that
 * SetParameters accepts zero step widths but stores them as positive values.
 */
using System.Reflection;
using Valleza.Transitions;
using Xunit;

public class FlipTests : TransitionJobs<Flip>
{
    protected override string AllKeys { get { return "StepWidth=0.2;StepWidthRampOut=0.05;Delay=5;EffectOption=Horizontal;RampOut=0.8"; } }

    protected override string Animation { get { return "Delay=50"; } }

    [Fact]
    public void StepsOfZeroStillMoveOn()
    {
        Flip flip = new Flip();
        Assert.True(flip.SetParameters("StepWidth=0.0;StepWidthRampOut=0.0"));
        foreach (string step in new[] { "StepWidth", "StepWidthRampOut" })
            Assert.True((float)typeof(Flip).GetField(step, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(flip) > 0, step);
    }
}
