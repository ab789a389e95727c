namespace ModularDriverWizard
{
    /// <summary>The step editor (<see cref="WindowSpecifyStepWithMask"/>) for the step that reads the PXIe geographical address.</summary>
    public class WindowSpecifyGeoAddrStep : WindowSpecifyStepWithMask
    {
        public WindowSpecifyGeoAddrStep(Window1 owner, StepType stepType, SequenceStep step)
            : base(owner, stepType, step)
        {
        }
    }
}
