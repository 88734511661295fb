/*
 * Supplies Zoom's parameter strings to the shared transition tests; the Animation string keeps
 * FullCycle on, as the long one also sets it.
 */
using Valleza.Transitions;

public class ZoomTests : TransitionJobs<Zoom>
{
    protected override string AllKeys { get { return "Centered=true;FullCycle=true;Fade=false;Reverse=false;StepWidth=0.1;StepWidthRampOut=0.01;Delay=5;EffectOption=Grow;StartScale=0.4;EndScale=1.0;RampOut=0.9;CLIP=0,0,800,480"; } }

    protected override string Animation { get { return "Delay=40;FullCycle=true"; } }
}
