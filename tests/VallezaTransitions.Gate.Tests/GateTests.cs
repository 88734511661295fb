/*
 * Supplies Gate's parameter strings to the shared transition tests: a long one with zoom, fade,
 * split and shadow keys, and a short Delay and StepWidth one as Animation.
 */
using Valleza.Transitions;

public class GateTests : TransitionJobs<Gate>
{
    protected override string AllKeys { get { return "Zoom=true;Fade=true;StepWidth=8;ZoomStart=80;StepWidthZoom=0.05;StepWidthZoomRampOut=0.01;StepWidthZoomRampIn=0.01;Delay=5;EffectOption=Vertical;RampOut=0.8;StartScale=0.05;Split=0.5;Reverse=false;Shadow=true;ShadowDepth=12;ShadowIntensity=80"; } }

    protected override string Animation { get { return "Delay=60;StepWidth=8"; } }
}
