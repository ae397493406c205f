/*
 * Defines shared target flag combinations: distance limits, card zones, player relations and
 * redirect flags. Each preset is built during static initialization, in one of three ways: setting
 * a single distance value, listing individual TargetFlag values, or combining earlier presets with
 * the | operator. Static field initializers run in the order they appear in the file, so any
 * preset built from others must stay below them.
 */
namespace BrisaTec.Ccg
{
    public static class TargetFlagPreset
    {
        /// <summary>
        /// Each maximum distance preset sets one TargetFlags.MaxDistance value through Set();
        /// RangeUnlimited uses MaxDistance.None.
        /// </summary>
        public static TargetFlagSet RangeUnlimited = TargetFlags.MaxDistance.None.Set();
        public static TargetFlagSet Range0         = TargetFlags.MaxDistance.Zero.Set();
        public static TargetFlagSet Range1         = TargetFlags.MaxDistance.One .Set();
        public static TargetFlagSet Range2         = TargetFlags.MaxDistance.Two .Set();
        public static TargetFlagSet Range3         = TargetFlags.MaxDistance.Three.Set();
        public static TargetFlagSet Range4         = TargetFlags.MaxDistance.Four.Set();
        public static TargetFlagSet Range5         = TargetFlags.MaxDistance.Five.Set();
        public static TargetFlagSet Range6         = TargetFlags.MaxDistance.Six .Set();

        /// <summary>
        /// The minimum distance presets start at One; there is no zero minimum preset.
        /// </summary>
        public static TargetFlagSet MinRange1   = TargetFlags.MinDistance.One.Set();
        public static TargetFlagSet MinRange2   = TargetFlags.MinDistance.Two.Set();
        public static TargetFlagSet MinRange3   = TargetFlags.MinDistance.Three.Set();
        public static TargetFlagSet MinRange4   = TargetFlags.MinDistance.Four.Set();
        public static TargetFlagSet MinRange5   = TargetFlags.MinDistance.Five.Set();
        public static TargetFlagSet MinRange6   = TargetFlags.MinDistance.Six .Set();

        /// <summary>
        /// Built with no flags.
        /// </summary>
        public static TargetFlagSet None = new TargetFlagSet();

        /// <summary>
        /// Each zone set lists the same four card kinds for one zone: creature, spell, lane
        /// enchantment and player modifier.
        /// </summary>
        public static TargetFlagSet CardsInLibrary = new TargetFlagSet(
                                                     TargetFlag.CreatureInLibrary,
                                                     TargetFlag.SpellInLibrary,
                                                     TargetFlag.LaneEnchantmentInLibrary,
                                                     TargetFlag.PlayerModifierInLibrary);

        public static TargetFlagSet CardsInGraveyard = new TargetFlagSet(
                                                       TargetFlag.CreatureInGraveyard,
                                                       TargetFlag.LaneEnchantmentInGraveyard,
                                                       TargetFlag.SpellInGraveyard,
                                                       TargetFlag.PlayerModifierInGraveyard);

        public static TargetFlagSet CardsInHand = new TargetFlagSet(
                                                  TargetFlag.CreatureInHand,
                                                  TargetFlag.LaneEnchantmentInHand,
                                                  TargetFlag.SpellInHand,
                                                  TargetFlag.PlayerModifierInHand);

        /// <summary>
        /// This union must stay below the three zone sets it combines, or it would read them before
        /// they are initialized.
        /// </summary>
        public static TargetFlagSet CardsOutOfPlay = CardsInLibrary | CardsInGraveyard | CardsInHand;

        /// <summary>
        /// Each AnyZone set pairs an in-play flag with the same card kind in library, graveyard and
        /// hand.
        /// </summary>
        public static TargetFlagSet CreatureInAnyZone = new TargetFlagSet(
                                                        TargetFlag.Creature,
                                                        TargetFlag.CreatureInLibrary,
                                                        TargetFlag.CreatureInGraveyard,
                                                        TargetFlag.CreatureInHand);

        /// <summary>
        /// Here the in-play member is TargetFlag.Card rather than a flag specific to spells.
        /// </summary>
        public static TargetFlagSet SpellInAnyZone = new TargetFlagSet(
                                                     TargetFlag.Card,
                                                     TargetFlag.SpellInLibrary,
                                                     TargetFlag.SpellInGraveyard,
                                                     TargetFlag.SpellInHand);

        public static TargetFlagSet LaneEnchantmentInAnyZone = new TargetFlagSet(
                                                               TargetFlag.LaneEnchantment,
                                                               TargetFlag.LaneEnchantmentInLibrary,
                                                               TargetFlag.LaneEnchantmentInGraveyard,
                                                               TargetFlag.LaneEnchantmentInHand);

        public static TargetFlagSet PlayerModifierInAnyZone = new TargetFlagSet(
                                                              TargetFlag.PlayerModifier,
                                                              TargetFlag.PlayerModifierInLibrary,
                                                              TargetFlag.PlayerModifierInGraveyard,
                                                              TargetFlag.PlayerModifierInHand);

        /// <summary>
        /// Each preset holds one player relation flag.
        /// </summary>
        public static TargetFlagSet Owner         = new TargetFlagSet( TargetFlag.Owner );
        public static TargetFlagSet Ally          = new TargetFlagSet( TargetFlag.Ally );
        public static TargetFlagSet Opponent      = new TargetFlagSet( TargetFlag.Opponent );
        public static TargetFlagSet OpponentAlly  = new TargetFlagSet( TargetFlag.OpponentAlly );

        /// <summary>
        /// Friendly and Enemy each hold two of the four relation flags; AnyRelation holds all four.
        /// </summary>
        public static TargetFlagSet Friendly    = new TargetFlagSet( TargetFlag.Owner,         TargetFlag.Ally                );
        public static TargetFlagSet Enemy       = new TargetFlagSet( TargetFlag.Opponent,      TargetFlag.OpponentAlly        );
        public static TargetFlagSet AnyRelation = new TargetFlagSet( TargetFlag.Owner,         TargetFlag.Ally, TargetFlag.Opponent, TargetFlag.OpponentAlly);

        public static TargetFlagSet PlayerCard  = new TargetFlagSet( TargetFlag.InLibrary,     TargetFlag.InGraveyard,     TargetFlag.Card);

        /// <summary>
        /// AnyRelation combined with the single Player flag. Like AnyBeing below it, this preset
        /// depends on initialization order, because AnyBeing reads Being and AnyRelation.
        /// </summary>
        public static TargetFlagSet AnyPlayer   = AnyRelation | TargetFlag.Player;
        public static TargetFlagSet Being       = new TargetFlagSet( TargetFlag.Player,       TargetFlag.Creature);
        public static TargetFlagSet AnyBeing    = AnyRelation | Being;


        /// <summary>
        /// Collects eleven redirect-style flags into a single set.
        /// </summary>
        public static TargetFlagSet RedirectFlags = new TargetFlagSet(
                                                    TargetFlag.InheritTarget,
                                                    TargetFlag.EffectController,
                                                    TargetFlag.OpposingPlayer,
                                                    TargetFlag.Activator,
                                                    TargetFlag.AbilitySource,
                                                    TargetFlag.TargetController,
                                                    TargetFlag.TargetOpposingController,
                                                    TargetFlag.ActivatorLane,
                                                    TargetFlag.TargetLane,
                                                    TargetFlag.OccupyingCreature,
                                                    TargetFlag.OccupyingLaneEnchantment);

        /// <summary>
        /// Built from BitSet64.All, so every bit of the underlying 64-bit set is turned on instead
        /// of specific flags being listed.
        /// </summary>
        public static TargetFlagSet Any = new TargetFlagSet(Util.BitSet64.All);

    }
}
