using Valleza.Transitions;

public class FlipTests : TransitionJobs<Flip>
{
    protected override string AllKeys { get { return "StepWidth=0.2;StepWidthRampOut=0.05;Delay=5;EffectOption=Horizontal;RampOut=0.8"; } }

    protected override string Animation { get { return "Delay=50"; } }
}
