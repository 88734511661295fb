/*
 * Supplies Slide's parameter strings to the shared transition tests, including the keys of its two
 * ramp-out stages.
 */
using Valleza.Transitions;

public class SlideTests : TransitionJobs<Slide>
{
    protected override string AllKeys { get { return "Overlay=true;Reverse=false;RampOut1=10;RampOut2=20;StepWidth=8;StepWidthRampOut1=1;StepWidthRampOut2=4;Delay=5;DelayRampOut1=20;EffectOption=LeftToRight"; } }

    protected override string Animation { get { return "Delay=40;DelayRampOut1=40"; } }
}
