/*
 * Adds either one permanent mana gem or an amount of temporary mana of a chosen type to a target
 * player, depending on the temp flag fixed at construction. The mana type comes from Values[0] and
 * the temporary amount from Values[1]. CanTarget and Activate both go through InternalActivate,
 * which runs every check in either mode and only changes the player and queues the mana bar
 * refresh when perform is true.
 */
using BrisaTec.Util;
namespace BrisaTec.Ccg
{
    public class GrantManaGem : CardEffect
    {
        bool temp = false;

        public GrantManaGem(bool temp)
        {
            this.temp = temp;
        }

        public override TargetFlagSet ValidTargetFlags { get { return TargetFlagPreset.AnyPlayer; } }

        public override bool CanTarget(SActivationContext context, SCardAbility ability, int effectIndex, bool evaluateForTriggerScheduling)
        {
            // Dry run: a non-null Error means Activate would fail with the same message.
            return InternalActivate(ref context, ability, effectIndex, perform: false).Error == null;
        }

        ActivationResult InternalActivate(ref SActivationContext context, SCardAbility ability, int effectIndex, bool perform)
        {
            SPlayer player = context.STarget as SPlayer;
            if (player == null)
            {
                return new ActivationResult(ActivationResultType.Error, "simulate GrantManaGem: invalid player");
            }

            // The general gem-capacity check applies only to permanent gems, and failing it
            // returns NoTargets rather than Error, unlike the type-specific checks further down.
            if (!temp && !player.CanAddManaGem)
            {
                return new ActivationResult(ActivationResultType.NoTargets, "simulate GrantManaGem: cannot add gems");
            }

            // Only indices 0 through 6 are cast to ManaType; for example 3 passes, while -1 or 7
            // are rejected before the cast.
            long manaIndex = ability.Values[0].EvaluateLong(ref context);
            if (manaIndex < 0 || manaIndex >= 7)
            {
                return new ActivationResult(ActivationResultType.Error, "simulate GrantManaGem: Unknown mana type");
            }

            ManaType manaType = (ManaType)manaIndex;

            int count = ability.Values[1].EvaluateInteger(ref context);

            ActivationResult ret;
            if (temp)
            {
                // Zero or negative amounts are rejected for temporary mana, so a count of 0 fails
                // even a dry run.
                if (count <= 0)
                {
                    return new ActivationResult(ActivationResultType.Error, "simulate GrantManaGem: invalid mana count");
                }

                if (!player.CanAddTempManaOfType(manaType, count))
                {
                    return new ActivationResult(ActivationResultType.Error, "simulate GrantManaGem: cannot add temp mana");
                }

                ret = InitializeAndTryRevealStealthAndPresent(context.sgame, context.sactor, ability, context.STarget, null, perform);

                if (perform)
                {
                    player.AddTempMana(manaType, count);
                }
			}
			else
			{
                // A permanent grant always adds exactly one gem; the evaluated count plays no part
                // in this branch.
                if (!player.CanAddManaGemOfType(manaType))
                {
                    return new ActivationResult(ActivationResultType.Error, "simulate GrantManaGem: cannot add typed mana gem");
                }

                ret = InitializeAndTryRevealStealthAndPresent(context.sgame, context.sactor, ability, context.STarget, null, perform);

                if (perform)
                {
                    player.AddManaGem(manaType);
                }
            }

            if (perform && context.sgame.IsPresentation)
            {
                using (Presentation presentation = new Presentation("GrantManaGem"))
                {
			        int[] cmana;
			        int[] cmanaTemporary;
			        int[] cmanaGems;

                    int playerIndex = player.Index;
				    // The mana arrays are captured after the grant so the delegate, which runs
				    // later, refreshes the bar with the post-grant totals; the player index is
				    // copied into a local for the same reason.
				    player.CaptureMana(out cmanaGems, out cmana, out cmanaTemporary);
                    presentation.Sequence(
                        player.Iid, PresentationChannel.ManaBar, 0f, delegate
                    {
                        Player presPlayer = GameController.GetPlayer(playerIndex);
                        if (XDebug.Verify(presPlayer != null))
                        {
                            presPlayer.UpdateMana(ManaBarBase.RefreshCause.AddGems, cmana, cmanaTemporary, cmanaGems);
                        }
                    });
                }
            }

            // Once every check has passed, Success is forced on the returned result regardless of
            // what the stealth reveal step set.
            ret.Success = true;
            return ret;
        }

        public override ActivationResult Activate(ref SActivationContext context, SCardAbility ability, int effectIndex)
        {
            return InternalActivate(ref context, ability, effectIndex, perform: true);
        }
    }
}
