/*
 * Sets up a random-mutation effect: it fills the inherited mutation table with a fixed list of
 * abilities and hands activation to the base class's grantRandomMutation. In AI previews it
 * reports success without granting anything, so no mutation is picked while a preview is being
 * evaluated.
 */
namespace BrisaTec.Ccg
{
  //----------------------------------------------------------------------------
  public class SplicingLabEffect : GrantRandomMutationEffect
  {
    /// <summary>
    /// ToString returns this, so the effect prints under this name.
    /// </summary>
    public const string Name = @"SplicingLabEffect";

    //--------------------------------------------------------------------------
    public override string ToString()
    {
      return Name;
    }

    //--------------------------------------------------------------------------
    protected override void GenerateMutationTable()
    {
      // Each call adds one named ability, an integer and optional AbilityValue arguments. The four
      // AttackHealthModifier rows differ only in their two values: (1,1), (2,0), (0,2) and
      // (-1,-1). Across all 24 rows the integer arguments add up to 148, and these four rows
      // account for 74 of that.
      AddMutationToTable(false, -1, "AttackHealthModifier", 24, SCardAbility.Flags.None, new AbilityValue(1), new AbilityValue(1)); // +1/+1 Buff, default: 24
      AddMutationToTable(false, -1, "AttackHealthModifier", 16, SCardAbility.Flags.None, new AbilityValue(2), new AbilityValue(0)); // +2 Attack, default: 16
      AddMutationToTable(false, -1, "AttackHealthModifier", 16, SCardAbility.Flags.None, new AbilityValue(0), new AbilityValue(2)); // +2 Health, default: 16
      AddMutationToTable(false, -1, "AttackHealthModifier", 18, SCardAbility.Flags.None, new AbilityValue(-1), new AbilityValue(-1)); // -1/-1 Debuff, default: 18

      // From here on the first argument is true, except for Swift and SplicingLabTransform, which
      // pass false like the AttackHealthModifier rows.
      AddMutationToTable(true, -1, "Invulnerable", 2, SCardAbility.Flags.None); // Invulnerable (2)
      AddMutationToTable(true, -1, "Defender", 4, SCardAbility.Flags.None); // Defender (4)
      AddMutationToTable(true, -1, "Agile", 6, SCardAbility.Flags.None); // Agile (6)
      AddMutationToTable(true, -1, "Warded", 4, SCardAbility.Flags.None); // Ward (4)
      AddMutationToTable(true, -1, "DamageReduction", 2, SCardAbility.Flags.None, new AbilityValue(1)); // Damage Reduction (2)
      AddMutationToTable(true, -1, "Frailty", 4, SCardAbility.Flags.None, new AbilityValue(1)); // Frailty (4)

      AddMutationToTable(false, -1, "Swift", 4, SCardAbility.Flags.None); // Haste (4)
      AddMutationToTable(true, -1, "FirstStrike", 5, SCardAbility.Flags.None); // First Strike (5)
      AddMutationToTable(true, -1, "DoubleStrike", 2, SCardAbility.Flags.None); // Double Strike (2)
      AddMutationToTable(true, -1, "Overrun", 6, SCardAbility.Flags.None); // Overrun (6)
      AddMutationToTable(true, -1, "DeathTouch", 3, SCardAbility.Flags.None); // Deathtouch (3)
      AddMutationToTable(true, -1, "Piercing", 4, SCardAbility.Flags.None); // Pierce (4)
      AddMutationToTable(true, -1, "Regenerate", 6, SCardAbility.Flags.None, new AbilityValue(1)); // Regenerate (6)
      AddMutationToTable(true, -1, "Focused", 4, SCardAbility.Flags.None, new AbilityValue(1)); // Concentration (4)
      AddMutationToTable(true, -1, "Slayer", 4, SCardAbility.Flags.None, new AbilityValue(2)); // Scylla Hunter (4)

      AddMutationToTable(true, -1, "LifeLink", 4, SCardAbility.Flags.None); // Lifelink (4)
      AddMutationToTable(true, -1, "Teleport", 3, SCardAbility.Flags.None); // Teleport (3)
      AddMutationToTable(true, -1, "Immobile", 2, SCardAbility.Flags.None); // Immobile (2)
      AddMutationToTable(true, -1, "Blast", 4, SCardAbility.Flags.None, new AbilityValue(1)); // Blast (4)
      // This is the only row given a string AbilityValue rather than a number.
      AddMutationToTable(false, -1, "SplicingLabTransform", 1, SCardAbility.Flags.None, new AbilityValue("Grundlefly")); // Transform this creature into Grundlefly next turn
    }

    //--------------------------------------------------------------------------
    public override ActivationResult Activate(ref SActivationContext context, SCardAbility ability, int effectIndex)
    {
      // last effect chosen for AI previews - don't pick one to affect
      if (context.sgame.IsPreview)
      {
        // Returns a new success result without calling grantRandomMutation, so the target is left
        // unchanged.
        return new ActivationResult(ActivationResultType.Success);
      }

      // Outside previews, the whole activation is handed to the inherited grantRandomMutation.
      return grantRandomMutation(ref context, ability, effectIndex);
    }

  }
}
