/*
 * Effect node that only takes up time. Its duration is TimeDelayValue, or for RandomLinear a value
 * rolled once per initialization between 0 and TimeDelayValue. Start does nothing and stop
 * completes at once.
 */
namespace BrisaTec.Ccg
{
    public class TimeDelayFx : FxNode
    {
        public enum TimeDelayType
        {
            Fixed,
            RandomLinear
        }

        public TimeDelayType Type;
        public float TimeDelayValue;

        protected override bool OnInitializeNode()
        {
            if(Type == TimeDelayType.Fixed)
            {
                IntrinsicDuration = TimeDelayValue;
            }
            else if(Type == TimeDelayType.RandomLinear)
            {
                IntrinsicDuration = UnityEngine.Random.Range(0, TimeDelayValue);
            }

            return true;
        }

        protected override void OnStartFx()
        {
        }

        protected override bool OnStopFx(bool hardStop)
        {
            return true;
        }
    }
}
