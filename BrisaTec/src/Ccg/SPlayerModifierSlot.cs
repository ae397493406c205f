/*
 * Represents one player's player-modifier slot as a game entity so that actions can target it. Its
 * id comes from SGame's static IID allocation for that player and slot index. It carries no card,
 * abilities, value store or lane. Checksum returns the incoming value unchanged, so the slot adds
 * nothing to game checksums.
 */
using System;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public class SPlayerModifierSlot : SEntity, ISEntity
	{
		public SPlayerModifierSlot(SGame sgame, int playerIndex, int slotIndex)
		{
			this.playerIndex = playerIndex;
			this.slotIndex = slotIndex;
			// The id is allocated as a static PlayerModifier IID keyed by the player and slot
			// indices.
			this.iid = sgame.CreateStaticIID(SGame.StaticIIDType.PlayerModifier, playerIndex, slotIndex);
		}

		public int SlotIndex { get { return slotIndex; } }

		public new SAbilities Abilities { get { return default(SAbilities); } }
		public bool HasEffectFlag(CardEffectFlagSet flag)
		{
			return false;
		}
		public ActionTarget.Type ActionTargetType { get { return ActionTarget.Type.PlayerModifierSlot; } }
		public CardData CardData { get { return null; } }
		public GUID CardGuid { get { return GUID.Invalid; } }
		/// <summary>
		/// Example: player 1, slot 0 gives "Player[1].ModifierSlot[0]"; ToString returns the same
		/// text.
		/// </summary>
		public string Desc { get { return String.Format("Player[{0}].ModifierSlot[{1}]", playerIndex, slotIndex); } }
		public bool HasCard { get { return false; } }
		public IID Iid {
			get { return this.iid; }
		}
		public Int32 Lane { get { return -1; } }
		public Int32 GetPlayerIdx(SGame sgame) { return this.playerIndex; }
		/// <summary>
		/// The team is looked up on the game passed in, since the SGame property always returns
		/// null.
		/// </summary>
		public Int32 GetTeamIndex(SGame sgame) { return sgame.GetTeamIndex(playerIndex); }

		public SCard SCard { get { return null; } }
		public SGame SGame { get { return null; } }
		public ActionTarget BuildActionTarget()
		{
			// The SGame property returns null, so the target is built without a game reference.
			return ActionTarget.BuildPlayerModifierSlot(SGame, this);
		}
		public void OnAddOrRemoveAbilities(ref AddOrRemoveAbilityContext context) { }
		bool ISEntity.ImplementsValuesStore { get { return false; } }
		SValueStore ISEntity.ValueStoreImmutable { get { return default(SValueStore); } }
		SValueStore ISEntity.ValueStoreMutable { get { return default(SValueStore); } }
		public override ISEntity ISEntity { get { return this; } }
		public uint Checksum(uint cur, ChecksumFlags checksumFlags)
		{
			return cur;
		}
		public override String ToString()
		{
			return Desc;
		}

		private readonly IID iid;
		private readonly int playerIndex;
		private readonly int slotIndex;
	}
}
