/*
 * Holds the outcome of a card effect activation as a set of ActivationResultType bit flags plus an
 * optional error message. Each boolean property reads or writes one flag through HasFlag and
 * SetFlag. Several outcomes, such as NoTargets together with Success, can therefore be combined in
 * one value while an effect passes it by ref from target to target.
 */
using System;
using BrisaTec.Ccg;

namespace BrisaTec.Ccg
{
	public struct ActivationResult
	{
		public ActivationResultType Type;
		public string Error;

		public ActivationResult(ActivationResultType type, string error = null)
		{
			Type = type;
			Error = error;
		}

		/// <summary>
		/// True when any bit of flag is set in Type, so for a flag made of several bits a single
		/// matching bit is enough.
		/// </summary>
		private bool HasFlag(ActivationResultType flag)
		{
			return ( Type & flag ) != 0;
		}

		private void SetFlag(ActivationResultType flag, bool value)
		{
			if ( value )
				Type |= flag;
			else
				Type = Type & ~flag;
		}

		public bool HadStealth { get { return HasFlag( ActivationResultType.HasStealth ); } set { SetFlag( ActivationResultType.HasStealth, value ); } }
		public bool NoTargets { get { return HasFlag( ActivationResultType.NoTargets ); } set { SetFlag( ActivationResultType.NoTargets, value ); } }
		public bool CantTarget { get { return HasFlag( ActivationResultType.CantTarget ); } set { SetFlag( ActivationResultType.CantTarget, value ); } }
		public bool Invulnerable { get { return HasFlag( ActivationResultType.Invulnerable ); } set { SetFlag( ActivationResultType.Invulnerable, value ); } }
		public bool Zero { get { return HasFlag( ActivationResultType.Zero ); } set { SetFlag( ActivationResultType.Zero, value ); } }
		public bool Warded { get { return HasFlag( ActivationResultType.Warded ); } set { SetFlag( ActivationResultType.Warded, value ); } }
		public bool Fizzled { get { return HasFlag( ActivationResultType.Fizzled ); } set { SetFlag( ActivationResultType.Fizzled, value ); } }
		public bool IsAbilityRevealedToLocalPlayer { get { return HasFlag( ActivationResultType.IsAbilityRevealedToLocalPlayer ); } set { SetFlag( ActivationResultType.IsAbilityRevealedToLocalPlayer, value ); } }
		public bool Success { get { return HasFlag( ActivationResultType.Success ); } set { SetFlag( ActivationResultType.Success, value ); } }
		public bool Destroyed { get { return HasFlag( ActivationResultType.Destroyed ); } set { SetFlag( ActivationResultType.Destroyed, value ); } }

		/// <summary>
		/// Marks failure by clearing Success and setting the Error bit. Other flags, such as
		/// stealth or Destroyed, stay as they were.
		/// </summary>
		public void SetError(string error)
		{
			Type &= ~ActivationResultType.Success;
			Type |= ActivationResultType.Error;
			Error = error;
		}
	}
}
