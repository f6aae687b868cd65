/*
 * One step yielded by a long job that BusyJob runs over frames: how far the job is, what it is
 * doing, and whether the runner may cancel here, must end the frame's slice, or must show the
 * label before the next (long, synchronous) step runs.
 */

namespace LiveryStudio
{
    public struct WorkStep
    {
        public float Fraction;
        public string Label;
        public bool CanCancel;
        public bool NextFrame;
        public bool MustShow;

        public WorkStep(float fraction, string label, bool canCancel = false, bool nextFrame = false)
        {
            Fraction = fraction;
            Label = label;
            CanCancel = canCancel;
            NextFrame = nextFrame;
            MustShow = false;
        }

        /// <summary>A step whose label is drawn before the long step that follows it blocks the frame.</summary>
        public static WorkStep Blocking(float fraction, string label)
        {
            WorkStep s = new WorkStep(fraction, label);
            s.MustShow = true;
            return s;
        }
    }
}
