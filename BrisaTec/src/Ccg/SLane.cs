/*
 * Pairs a creature and a lane enchantment in one serializable value and forwards both
 * deserialization phases to them. Null slots are skipped, and each phase stops at the first part
 * that reports failure, so the enchantment is not processed when the creature fails.
 */
using System;

namespace BrisaTec.Ccg
{
    [Serializable]
    public struct SLane
    {
        public SCreature creature;

        public SLaneEnchantment enchantment;

        public SLane(SCreature creature, SLaneEnchantment enchantment)
        {
            this.creature = creature;
            this.enchantment = enchantment;
        }

        public bool OnAfterJsonDeserialize1Self(SGame sgame, SPlayer splayer)
        {
            if (creature != null && !creature.OnAfterJsonDeserialize1Self(sgame, splayer))
            {
                return false;
            }

            if (enchantment != null && !enchantment.OnAfterJsonDeserialize1Self(sgame, splayer))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Second phase keeps the first phase's order and short-circuit: creature, then
        /// enchantment.
        /// </summary>
        public bool OnAfterJsonDeserialize2Post(SGame sgame, SPlayer splayer)
        {
            if (creature != null && !creature.OnAfterJsonDeserialize2Post(sgame, splayer))
            {
                return false;
            }

            if (enchantment != null && !enchantment.OnAfterJsonDeserialize2Post(sgame, splayer))
            {
                return false;
            }

            return true;
        }
    }
}
