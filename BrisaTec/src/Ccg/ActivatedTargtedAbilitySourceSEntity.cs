/*
 * Acts as a lightweight source entity for a single activated ability. It holds an id, a card GUID,
 * a player and a lane, plus its own SAbilities set that the constructor fills with the one ability
 * it is given. Most entity queries return fixed answers: there is no card instance, no value
 * store, no effect flags, and the checksum passes through unchanged. Card data is looked up from
 * the card database by GUID on every access.
 */
namespace BrisaTec.Ccg
{
	public class ActivatedTargtedAbilitySourceSEntity : ISEntity
	{
		private IID iid;
		private GUID cardGuid;
		int playerIndex;
		int laneIndex;
		private SAbilities abilities;


		public IID Iid
		{
			get { return iid; }
		}


		public string Desc
		{
			get { return "ActivatedTargtedAbilitySourceSEntity"; }
		}


		public int GetPlayerIdx(SGame sgame)
		{
			return playerIndex;
		}


		public int GetTeamIndex(SGame sgame)
		{
			// The team is not stored; it is resolved through the game from the stored player index
			// each time.
			return sgame.GetTeamIndex(playerIndex);
		}


		public bool HasCard
		{
			get { return false; }
		}


		public SCard SCard
		{
			get { return null; }
		}


		public GUID CardGuid
		{
			get { return cardGuid; }
		}


		public CardData CardData
		{
			get { return CardDatabase.Instance.GetCardData(cardGuid); }
		}


		public SAbilities Abilities
		{
			get { return abilities; }
		}


		public int Lane
		{
			get { return laneIndex; }
		}


		public ActionTarget.Type ActionTargetType
		{
			get { return ActionTarget.Type.UntypedSource; }
		}


		public ActionTarget BuildActionTarget()
		{
			// The built target carries only the id and the player index; the lane is not part of
			// it.
			return ActionTarget.BuildUntypedSource(iid, playerIndex);
		}


		public void OnAddOrRemoveAbilities(ref AddOrRemoveAbilityContext context)
		{
		}


		bool ISEntity.ImplementsValuesStore
		{
			get { return false; }
		}


		SValueStore ISEntity.ValueStoreImmutable
		{
			get { return default(SValueStore); }
		}


		SValueStore ISEntity.ValueStoreMutable
		{
			get { return default(SValueStore); }
		}


		public bool HasEffectFlag(CardEffectFlagSet flag)
		{
			return false;
		}


		public uint Checksum(uint cur, ChecksumFlags checksumFlags)
		{
			// Returns the running checksum unchanged, so this entity adds nothing to the game
			// checksum.
			return cur;
		}


		public override string ToString()
		{
			return "ActivatedTargtedAbilitySourceSEntity";
		}

		ActivatedTargtedAbilitySourceSEntity()
		{
		}

		public ActivatedTargtedAbilitySourceSEntity(IID iid, GUID cardGuid, int playerIndex, int lane, SCardAbility ability)
		{
			this.iid = iid;
			// cardGuid must be assigned before AddAbility below, because this.CardData reads it.
			this.cardGuid = cardGuid;
			this.playerIndex = playerIndex;
			this.laneIndex = lane;

			this.abilities = new SAbilities();
			var context = default (AddOrRemoveAbilityContext);
			// The context starts at its default value and is discarded after the call.
			this.abilities.AddAbility(this.CardData, ability, ref context);
		}
	}
}
