using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BrisaTec.Util;
using UnityEngine;
// ReSharper disable InconsistentNaming

namespace BrisaTec.Ccg
{
	/// <summary>
	/// Represents data about a card retrieved from a database.
	/// Includes art resources, abilities, displayed text and stats.
	/// This class and its sub-objects normally do not need to be modified at runtime.
	/// </summary>
	[Serializable]
	public class CardData
	{
		public GUID guid = GUID.Invalid;
		public CardType type;

        public string name = "Invalid";                     // for the XUI this is the localization key
		[OmitIfDefault]
		public string text = "";
		[OmitIfDefault]
		public string flavor = "";
		[OmitIfDefault]
		public string lore = "";
		
		public GUID art;                            // card art for highlighting 
        public IEval<GUID> artOverride;             // overrides the card art
        public GUID fullArt;                        // full grid card art for highlighting 
		public GUID galleryUnlock;                  // asset in the gallery that will be unlocked to match the full art

		[OmitIfDefault]
		public GUID token;							// card token for placement on the board (overrides the default)
        public IEval<GUID> tokenOverride;           // overrides the card token
		[OmitIfDefault]
		public GUID backtoken;						// card token for backs of units
		[OmitIfDefault]
		public GUID slug;							// standard size card art where sufficient
		[OmitIfDefault]
		public GUID square;							// standard size square card art where sufficient
		[OmitIfDefault]
		public GUID mini;							// overrides the mini instead of using the basic card + crop
		[OmitIfDefault]
		public GUID deckArt;						// art when in the deckbuilder
		[OmitIfDefault]
		public GUID equiv;							// if this card posses an equiv power as a dud card this is the guid of that card. (e.g. voidburst)
		[OmitIfDefault]
		public GUID src;							// the card possesses these resources but does not need a copy of them

		public Flags flags;
		[Flags]
		public enum Flags
		{
			Hide        = 1 << 0,                        // Does this show in any listing
			Pawn        = 1 << 1,                        // Is this a Pawn.
			HasEnergy   = 1 << 2,                        // This is almost always a creature.
            VariableCost= 1 << 3,                        // Is this card has a variable energy cost
            VariableAttack = 1 << 4,                      // Is the attack variable?
            VariableHealth = 1 << 5,                      // Is the health variable?
            IsBurnable = 1 << 6,                          // Checks to see if the card is burnable
		}

		[OmitIfDefault]
		public int attack;
		[OmitIfDefault]
		public int health;
		public IEval<long> DisplayOnlyAttackOverrideEval;
		public IEval<long> DisplayOnlyHealthOverrideEval;
        [OmitIfDefault]
        public int Energy;

	    public int sortOrdering; // for sorting marketplace, etc 
		public CardSet set;

		public ManaType burn;
		[OmitIfDefault]
		public CardRarity rarity;

	 	[OmitIfDefault]
		public float DraftRating = 1f;		// 0.0f - 2.0f  -- measures this cards impact/value/importance in draft

		[OmitIfDefault]
		public int DraftWeight = 1;			// 0-3 how likely to appear in draft, if 0 cannot appear in draft
		[OmitIfDefault]
		public int BoosterWeight = 1;		// 0-3 how likely to appear in booster
		
		[OmitIfDefault]
        public bool TargetingLine;                  // Whether to display the targeting line when attacking to a unit	

		[OmitIfDefault]
		public string targetingVfx = "";            // on target makes this vfx over the token?
		[OmitIfDefault]
		public string castingVfx = "";            // on target makes this vfx over the token?
		
		public float rating;                        // 0.0f - 1.0f -- how opening this card is in hand?
		
		// AI info
		[OmitIfDefault]
		public float AiQuant;
		[OmitIfDefault]
		public AiStyle AiStyle;				// 0 = average, 1 = most valuable target, we want 2 (play around the target)

		[OmitIfDefault]
		public FxResourceData AttackFx;
		[OmitIfDefault]
		public FxResourceData DefendFx;
		[OmitIfDefault]
		public FxResourceData DeathFx;
		[OmitIfDefault]
		public FxResourceData EnterSfx;
		[OmitIfDefault]
		public FxResourceData AwakenFx;
		[OmitIfDefault]
		public string SummonBoardContactFx = "";

		public string[] tags = tagsInitializer;

		public List<CastingChoice> CastingChoices;
		[OmitIfDefault]
	    public AbilityCascadeType abilityCascadeType;
		public SCardAbility[] Abilities = abilitiesInitializer;

		public ECache EffectCache = CardEffect.EffectCacheDefaults;

		[OmitIfDefault]
		public CardEffectFlagSet EffectFlags;
		[OmitIfDefault]
        public SCardAbility.Flags AbilityFlags;

		[OmitIfDefault]
		public TriggerSet AbilityTriggers;					// Cached list of triggers for abilities 
		[OmitIfDefault]
		public TriggerSet GlobalAbilityTriggers;				// Cached list of triggers for Global Abilities
		[OmitIfDefault]
		public TriggerSet CachedTriggers;				// Cached list of triggers for the effects.
		[OmitIfDefault]
		public TargetFlagSet CachedValueTargetFlags;	// Cached list of target flags for affects used in the effects.

		[OmitIfDefault]
		public TriggerSet CachedPersistWhileTriggers;				// Cached list of triggers for PersistWhileConditionMet.
		[OmitIfDefault]
		public TargetFlagSet CachedPersistWhileTargetFlags;	// Cached list of target flags for affects used in the conditions.

		[OmitIfDefault]
		public TriggerSet CachedConditionEvalTriggers;	// Cached list of triggers for the IsConditionEval affects.
		[OmitIfDefault]
		public TargetFlagSet CachedConditionEvalTargetFlags;	// Cached list of target flags for affects used in the conditions that specify IsConditionEval.

		public ActionTarget.Type ActionTargetType => GetActionTargetType(type);

		public HashSet<string> TagCache = tagCacheInitializer;

		[OmitIfDefault]
		public HashSet<string> DamageImmunityFromTags;			// Card Tags that this unit cannot take damage from

		[OmitIfDefault]
        public HashSet<string> AllowClobberTags;               // Card Tags that this unit allows to clobber (useful for leyguardians to allow vostok and booj to stack on top of them)

		public bool IsConditionEvalAffectedByChangeController => (AbilityFlags & SCardAbility.Flags.IsConditionEvalAffectedByChangeController) != 0;

        // current values
        public bool Hide            => (flags & Flags.Hide)        != 0;
		public bool HasEnergy		=> (flags & Flags.HasEnergy) != 0;
        /// <summary>
        /// Durability applies only to artifacts with health above zero.
        /// </summary>
        public bool HasDurability   => type == CardType.Artifact && health > 0;
        public bool Pawn            => (flags & Flags.Pawn)        != 0;
        public bool VariableCost    => (flags & Flags.VariableCost) != 0;
        public bool VariableAttack  => (flags & Flags.VariableAttack) != 0;
        public bool VariableHealth  => (flags & Flags.VariableHealth) != 0;
        public bool IsBurnable      => (flags & Flags.IsBurnable) != 0;

		public const int ValueMax = 4;

	    /// <summary>
	    /// Indices 0 to 5 hold the per-gem costs, indexed by ManaType value. Index 6 holds the
	    /// converted cost that ConvertedManaCost and ClearCost read. E.g. {1,0,2,0,0,0,5} gives
	    /// TotalGemCost 3 and ConvertedManaCost 5.
	    /// </summary>
	    public int[] cost = new int[ManaTypes.TotalManaTypes];

		/// <summary>
		/// These defaults are shared by every instance that has no tags, abilities or tag cache of
		/// its own. Replace them rather than adding to them, or the change shows on every such
		/// card.
		/// </summary>
		private static string[] tagsInitializer = new string[0];
        private static SCardAbility[] abilitiesInitializer = new SCardAbility[0];
        private static HashSet<string> tagCacheInitializer = new HashSet<string>();

		/// <summary>
		/// Shared default instance; changing its fields changes it for every place that holds it.
		/// </summary>
		public static CardData Invalid = new CardData();
		
		/// <summary>
		/// Reassigns the same values the field initializers give; keep the two in step.
		/// </summary>
		public CardData()
		{
			guid = GUID.Invalid;
			name = "Invalid";
			tags = tagsInitializer;
			Abilities = abilitiesInitializer;
			EffectCache = CardEffect.EffectCacheDefaults;
			TagCache = tagCacheInitializer;
		}

		/// <summary>
		/// Reads slot 6, the converted cost, and is zero only when there is no cost array.
		/// </summary>
		public int ConvertedManaCost
		{
			get
			{
				if (cost == null)
				{
					return 0;
				}

				return cost[(int)ManaType.Clear];
			}
		}

		/// <summary>
		/// Sums gem slots 0 to 5 only, so the converted cost at index 6 is never included; a
		/// shorter array is summed as far as it goes.
		/// </summary>
		public int TotalGemCost
		{
			get
			{
				int totalGemCost = 0;
				if (cost != null)
				{
					for (int i = 0; i < XMath.Min(cost.Length, ManaTypes.ManaTypeCount); i++)
					{
						totalGemCost += cost[i];
					}
				}
				return totalGemCost;
			}
		}

		/// <summary>
		/// True when any of the six gem slots is above zero; the converted cost alone does not
		/// count.
		/// </summary>
		public bool CostsColored
		{
			get
			{
				if (cost != null)
				{
					for (int i = 0; i < ManaTypes.ManaTypeCount; i++)
					{
						if (cost[i] > 0)
						{
							return true;
						}
					}
				}
				return false;
			}
		}

		/// <summary>
		/// True when every gem cost lies in the burn type's slot, including when there is no gem
		/// cost or no cost array. E.g. burn at slot 2 with {0,0,3,0,0,0,3} is mono, but adding 1 in
		/// slot 0 makes it not.
		/// </summary>
		public bool IsMonoColored
		{
			get
			{
				if (cost != null)
				{
					for (int i = 0; i < ManaTypes.ManaTypeCount; i++)
					{
                        if (cost[i] > 0 && (ManaType)i != burn)
						{
							return false;
						}
					}
				}
				return true;
			}
		}
		
		/// <summary>
		/// Same slot as ConvertedManaCost, but returns zero instead of reading past a short array.
		/// </summary>
		public int ClearCost
		{
			get
			{
				if (cost == null) { return 0; }
				if (cost.Length <= (int)ManaType.Clear) { return 0; }
				return cost[(int)ManaType.Clear];
			}
		}

		/// <summary>
		/// A missing array or an out-of-range type reads as zero cost.
		/// </summary>
		public int GetCost(ManaType manaType)
		{
			if (cost == null) { return 0; }
			if ((int) manaType >= cost.Length) { return 0; }
			return cost[(int) manaType];
		}
		
		/// <summary>
		/// Negative indices also read as zero cost.
		/// </summary>
		public int GetCost(int manaType)
		{
			if (cost == null) { return 0; }
			if (manaType < 0 || manaType >= cost.Length)
			{
				return 0;
			}
			return cost[manaType];
		}

		/// <summary>
		/// Only spells and items have a cast trigger; any other type logs a warning and yields
		/// Trigger.Last with false.
		/// </summary>
		public bool TryGetCastSpellOrItemTrigger(out Trigger trigger)
		{
			switch (type)
			{
				case CardType.Spell:
					trigger = Trigger.CastSpell;
					return true;
				case CardType.Item:
					trigger = Trigger.CastItem;
					return true;
				default:
					XDebug.LogWarning(string.Format("Unhandled card type: {0}", type));
					trigger = Trigger.Last;
					return false;
			}
		}

		/// <summary>
		/// When data has been read from database, assign default values.
		/// </summary>
		public void PostProcess()
		{
			// assign defaults
			if (Abilities == null)
			{
				Abilities = new SCardAbility[0];
			}

			// go down the chain of effects this card has
			for (int abilityIdx = 0; abilityIdx < Abilities.Length; abilityIdx++)
			{
				var scardAbility = Abilities[abilityIdx];
				scardAbility.PostSerialize();
				var dataAbility = scardAbility.Data;
                for (int effectIndex = 0; effectIndex < dataAbility.effects.Length; ++effectIndex)
				{
					// Effect slots with no Effect are skipped; each present effect gets the card
					// plus its ability and effect indices.
					if (dataAbility.effects[effectIndex].Effect != null)
					{
                        dataAbility.effects[effectIndex].Effect.PostProcess(this, abilityIdx, dataAbility, effectIndex);
					}
				}
			}
		}

		/// <summary>
		/// Builds a new two-player game on every call, puts the card into play according to its
		/// type, and returns a context sourced from that entity with no triggers.
		/// </summary>
		public static SActivationContext CreateDummyActivationContext(CardData cardData)
		{
			var sgame = new SGame(GameSetup.CreateDummy(), true);

			// Teams are filled before players are added; the card's entity always goes to team 0
			// or player 0.
			for (int i = 0; i < sgame.teams.Length; i++)
			{
				sgame.teams[i] = new STeam(sgame, i);
			}

			var steam = sgame.teams[0];

			for (int i = 0; i < 2; i++)
			{
				sgame.AddPlayer(new SPlayer(sgame, i, PlayerSetup.CreateDummy()));
			}

			var splayer = sgame.players[0];

			ISEntity entityAsSourceProvider;

			using (Presentation.Build(sgame, "CreateDummyActivationContext"))
			{
				switch (cardData.type)
				{
					case CardType.Spell:
					case CardType.Item:
						entityAsSourceProvider = new SCard(sgame, cardData.guid, 0, CardFlags.None, true, true);
						break;
					case CardType.Creature:
						var scard = new SCard(sgame, cardData.guid, 0, CardFlags.None, true, true);
						var screature = new SCreature(sgame, sgame.GenerateIID(), scard, 0);
						// Creatures and lane enchantments go into lane 3 of team 0.
						steam.AddCreatureToLane(screature, 3);
						entityAsSourceProvider = screature;
						break;
					case CardType.LaneEnchantment:
						var enchantmentCard = new SCard(sgame, cardData.guid, 0, CardFlags.None, false, true);
						var slaneEnchantment = new SLaneEnchantment(sgame, sgame.GenerateIID(), enchantmentCard, 0);
						steam.AddEnchantmentToLane(slaneEnchantment, 3);
						entityAsSourceProvider = slaneEnchantment;
						break;
					case CardType.Artifact:
						var artifactCard = new SCard(sgame, cardData.guid, 0, CardFlags.None, false, true);
						var splayerModifier = new SPlayerModifier(sgame, artifactCard, 0);
						splayer.SetPlayerModifier(sgame, splayerModifier, 0);
						entityAsSourceProvider = splayerModifier;
						break;
					case CardType.Brand:
						var brandCard = new SCard(sgame, cardData.guid, 0, CardFlags.None, false, true);
						var brandModifier = new SPlayerModifier(sgame, brandCard, 0);
						splayer.SetPlayerModifier(sgame, brandModifier, 0);
						entityAsSourceProvider = brandModifier;
						break;
					case CardType.Path:
						var relicpath = new SCard(sgame, cardData.guid, 0, CardFlags.None, false, true);
						var dummyPath = new SRelic(sgame, relicpath);
						splayer.path = dummyPath;
						// The acting player is set before EnterPlay fires, so path and power
						// abilities trigger with player 0 acting.
						sgame.ActingPlayer = splayer.Index;
						SAbilities.TriggerAbilities(new SActivationContext(sgame, dummyPath, Trigger.EnterPlay, dummyPath));
						entityAsSourceProvider = dummyPath;
						break;
					case CardType.Power:
						var relicPower = new SCard(sgame, cardData.guid, 0, CardFlags.None, false, true);
						var dummyPower = new SRelic(sgame, relicPower);
						splayer.power = dummyPower;
						sgame.ActingPlayer = splayer.Index;
						SAbilities.TriggerAbilities(new SActivationContext(sgame, dummyPower, Trigger.EnterPlay, dummyPower));
						entityAsSourceProvider = dummyPower;
						break;
					case CardType.Player:
						// This player is not added to the game; it is only the context's source.
						entityAsSourceProvider = new SPlayer(sgame, 0, PlayerSetup.CreateDummy());
						break;
					case CardType.Wild:
					case CardType.Event:
					// Wild, Event and unknown types get no entity and use NullSEntity.
					default:
						entityAsSourceProvider = NullSEntity.Instance;
						break;
				}
			}

			// Set again here so every card type, not only paths and powers, returns with player 0
			// acting.
			sgame.ActingPlayer = splayer.Index;
			return new SActivationContext(sgame, entityAsSourceProvider, TriggerSet.None, entityAsSourceProvider);
		}

		/// <summary>
		/// The tag set is the base tags, the name of every flag set in effectFlags, and the card
		/// type's name. A null baseTags starts the set empty.
		/// </summary>
		public static HashSet<string> BuildTagCache(IEnumerable<string> baseTags, CardType cardType, 
			CardEffectFlagSet effectFlags)
		{
			var cache = baseTags != null ? new HashSet<string>(baseTags) : new HashSet<string>();

			XDebug.Verify(effectFlags.TotalFlags <= 64);
			int shift = 0;
			while (effectFlags.HasAnyFlags) //we'll stop checking once the result of a condition is 0
			{
				var comparison = new CardEffectFlagSet((CardEffectFlag)shift);
				if ((effectFlags & comparison).HasAnyFlags)
				{
                    string tag = EnumUtil.GetName<CardEffectFlag>((CardEffectFlag)shift);
                    if (XDebug.Verify(tag != null))
                    {
                        cache.Add(tag);
                    }
					// The bit is cleared even when its name is missing, so the loop always ends,
					// stopping at the highest set flag. E.g. with flags 0 and 3 set it stops after
					// shift 3.
					effectFlags &= ~comparison;
				}
				shift++;
			}

			cache.Add(EnumUtil.GetName<CardType>(cardType));

			return cache;
		}

		/// <summary>
		/// Spells and items share Card, and artifacts and brands share PlayerModifier, matching the
		/// entities CreateDummyActivationContext builds.
		/// </summary>
		public static ActionTarget.Type GetActionTargetType(CardType cardType)
		{
			switch (cardType)
			{
				case CardType.Creature:
					return ActionTarget.Type.Creature;
				case CardType.LaneEnchantment:
					return ActionTarget.Type.LaneEnchantment;
				case CardType.Spell:
                case CardType.Item:
					return ActionTarget.Type.Card;
				case CardType.Artifact:
				case CardType.Brand:
					return ActionTarget.Type.PlayerModifier;
				case CardType.Path:
					return ActionTarget.Type.Path;
				case CardType.Power:
					return ActionTarget.Type.Power;
				case CardType.Player:
					return ActionTarget.Type.Player;
				case CardType.Wild:
				case CardType.Event:
				default:
					return ActionTarget.Type.None;
			}
		}

        public bool IsFullArt => type == CardType.Wild || type == CardType.Event;

        public bool UsePathCard
        {
            get
            {
                switch (type)
                {
                    case CardType.Brand:
                    case CardType.Path:
                    case CardType.Power:
                        return true;
                    default:
                        return false;
                }
            }
        }

        /// <summary>
        /// Null for any type other than brand, path or power.
        /// </summary>
        public string LocalizedPathCardTypeString
        {
            get
            {
                switch (type)
                {
                    case CardType.Brand:
                        return Localization.Get("Brand").ToUpper();
                    case CardType.Path:
                        return Localization.Get("Path").ToUpper();
                    case CardType.Power:
                        return Localization.Get("Power").ToUpper();
                    default:
                        return null;
                }
            }
        }

		/// <summary>
		/// Relies on CardType order: only the first four values, 0 to 3, may be in a deck.
		/// Reordering the enum changes which cards are deck-valid.
		/// </summary>
		public bool IsValidInDeck(GameSettings gameSettings)
		{
			return (int)type <= 3 &&
                CardSetData.IsInCurrentRotation(gameSettings, this);
		}

		/// <summary>
		/// Runs PostProcess like a loaded card, so the result is ready without the database.
		/// </summary>
		public static CardData BuildPlayerCard()
		{
			var data = new CardData
			{
				name = "Player Card",
				type = CardType.Player,
				Abilities = new SCardAbility[0]
			};
			data.PostProcess();
			return data;
		}
		
		public override string ToString()
		{
			return "CardData(" + name + "[" + guid + "])";
		}

		public int GetEffectCacheValue(CardEffect.EffectCache cacheIndex)
		{
			return this.EffectCache[(int)cacheIndex];
		}

		/// <summary>
		/// Paths, powers and wildcards sort ahead of all other types, in that order.
		/// </summary>
		public static int getTypeSortOrder(CardData data)
		{
			switch (data.type)
			{
				case CardType.Path: return 0;
				case CardType.Power: return 1;
				case CardType.Wild: return 2;
			}
			return 3;
		}

		//////////////////////////////////////////////////////////////////////////
		//////////////////////////////////////////////////////////////////////////

		public static int Sort(CardData dataA, CardData dataB)
		{
			if  (dataA == dataB) return 0;

			// type A < B
			int typeA = getTypeSortOrder(dataA);
			int typeB = getTypeSortOrder(dataB);
			if(typeA != typeB) return typeA - typeB;

            if ((dataA.set == CardSet.Test) != (dataB.set == CardSet.Test))
            {
                return dataA.set != CardSet.Test ? -1 : 1;
            }

			// ordering
			if(dataA.sortOrdering != dataB.sortOrdering)
			{
				return dataA.sortOrdering < dataB.sortOrdering ? -1 : 1;
			}

			// cost A < B
			int costA = dataA.ConvertedManaCost;
			int costB = dataB.ConvertedManaCost;
			if(costA != costB)
			{
				return costA < costB ? -1 : 1;
			}

			// name
			string nameA = Localization.Get(dataA.name);
			string nameB = Localization.Get(dataB.name);
			return string.Compare(nameA, nameB, false, Localization.CultureInfo);
		}

		/// <summary>
		/// Equal guids return before any lookup; otherwise both cards are fetched from the
		/// singleton database.
		/// </summary>
		public static int Sort(GUID guidA, GUID guidB)
		{
			if(guidA == guidB) return 0;

			var cardDataA = CardDatabase.Instance.GetCardData(guidA, "CardData.Sort");
			var cardDataB = CardDatabase.Instance.GetCardData(guidB, "CardData.Sort");

			return Sort(cardDataA, cardDataB);
		}

		// checks wildcard to see that it has the same set, rarity and manatype
		public bool CanWildMake(CardData carddata)
		{
			if(this.type != CardType.Wild) return false;
			if(!XDebug.Verify(carddata != null)) return false;

			// Only CardType values 0 to 4 can be crafted, one wider than IsValidInDeck; this
			// depends on enum order.
			if((int)carddata.type < 0 || (int)carddata.type >= 5) return false;
			if(this.set != carddata.set) return false;
			if(this.rarity != carddata.rarity) return false;
			// Same three fields as the CardDatabase.wildcards key, so GetWildCardToCraft and this
			// check agree.
			if(this.burn != carddata.burn) return false;

			return true;
		}
	}
}
