/*
 * Grants a random gold amount bounded by Min and Max from the context's Rng. It adds the amount to
 * context.Gold and sends a reward message carrying the run id, node id and amount.
 */
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class CrucibleEventGold : CrucibleEventTableHandler
    {
        public int Min;
        public int Max;

        private CrucibleEventGold() : base(null) {}

        public CrucibleEventGold(CrucibleEventTableHandlerBaseArguments baseArgs, int min, int max) : base(baseArgs)
        {
            Min = min;
            Max = max;
        }

        public override void Evaluate(SCrucibleEventContext context)
        {
            int gold = context.Rng.GenerateInt(Min, Max);
            context.Gold += gold;

            context.SendMessage(new CrucibleEventRewardGold_FeCl(context.Id, context.NodeId, gold));
        }
    }
}
