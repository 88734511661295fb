/*
 * Supplies Gleam's parameter strings to the shared transition tests and overrides EndsOnNewImage
 * to false.
 */
using Valleza.Transitions;

public class GleamTests : TransitionJobs<Gleam>
{
    protected override string AllKeys { get { return "StepWidth=10;Delay=5;EffectOption=LeftToRight"; } }

    protected override string Animation { get { return "Delay=30;StepWidth=16"; } }

    protected override bool EndsOnNewImage { get { return false; } }
}
