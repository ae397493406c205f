/*
 * Maps each effect Type to one CardEffect instance, built once in the static constructor, and
 * offers the shared base logic that concrete effects build on. Each registration tags its instance
 * with flag bits and, for stacking effects, a cache slot, a combine operation and a magnitude
 * limit, which the rest of the engine reads back through GetFromType. Callers run an effect
 * through Activate0, which wraps the subclass's Activate with result recording and an invocation
 * counter. Static helpers run an effect's secondary effect on a freshly chosen target and keep the
 * stealth bits of an ActivationResult consistent with the acting creature's stealth state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrisaTec;
using UnityEngine;

namespace BrisaTec.Ccg
{
	public abstract class CardEffect
	{
		/// <summary>
		/// Slot indices into the cached-value table; the twelve real slots run 0 to 11 and Count is
		/// one past the last. EffectCacheDefaults lists its initial values in this same order.
		/// </summary>
		public enum EffectCache
		{
			/// <summary>
			/// Marks an effect with no cached value; HasEffectCache tests against it.
			/// </summary>
			None = -1,

			ModifyAttack = 0,
			ModifyHealth = 1,
			ModifyTemporaryHealth = 2,

			Regenerate = 3,
			Blight = 4,
			DamageReduction = 5,
			Frailty = 6,

			Focused = 7,
			ManaCastingCostClear = 8,
			
			/// <summary>
			/// Registered with EffectCacheOperation.Min, unlike the Sum or Max slots around it.
			/// </summary>
			CombatDamageClamp = 9,

			Blast = 10, 
			Slayer = 11, 

			/// <summary>
			/// Holds the number of slots, and the EffectCacheDefaults array has exactly this many
			/// entries.
			/// </summary>
			Count = 12,

			/// <summary>
			/// These two names reuse slot 0, so they resolve to the same index as ModifyAttack and
			/// are not separate slots.
			/// </summary>
			DefenderDamageReductionLane = 0,
			BonusMana = 0,
		}

		/// <summary>
		/// Register stores one of these per effect next to its cache slot; only effects with a slot
		/// are given anything but None.
		/// </summary>
		public enum EffectCacheOperation
		{
			None = 0,
			Sum = 1,
			Max = 2,
			Min = 3,
		};

		/// <summary>
		/// Assigned by InitializeEffectCacheDefaults at the start of the static constructor, so it
		/// is set before any effect is registered.
		/// </summary>
		public static ECache EffectCacheDefaults;

		/// <summary>
		/// Passed as the CacheAbsMaxValue of every effect registered in this class, whichever
		/// Register overload is used.
		/// </summary>
		const int DefaultCacheAbsMaxValue = 1048576;

		public enum InternalTags
		{
			DefendersCanAttack,			
			MinionsWithBlightCantHeal,	
			CantTakePlayerDamageBelowOne,
			DefyDeath,
			DefyDeathActivated,
		}

		/// <summary>
		/// Values are given explicitly, so adding a member means picking an unused number rather
		/// than relying on declaration order. GetTypeFromName falls back to Invalid (0), and
		/// Invalid is never registered, so GetFromType returns null for it.
		/// </summary>
		public enum Type
		{
			Invalid = 0,

			// None (1)
			None = 1,

			Defender = 2,
			Immobile = 3,
			FirstStrike = 4,
			DoubleStrike = 5,
			Overrun = 6,
			Haste = 7,
			Backline = 8,
			Agile = 9,
			DeathTouch = 10,
			Piercing = 11,
			LifeSteal = 12,
			LifeLink = 13,
			Invulnerable = 14,
			Warded = 15,
			DamageReduction = 16,
			DefenderDamageReductionLane = 17,
			Frailty = 18,
			Regenerate = 19,
			Blight = 20,
			Teleport = 21,

			ModifyAttack = 22,
			ModifyHealth = 23,
			ModifyTemporaryHealth = 24,

			Silenced = 25,
			Unsilenceable = 26,
			SuppressEffect = 27,
			Stun = 28,
			ZeroPower = 29,

			Focused = 30,
			ModifyCastingCostClear = 31,
			Scarred = 32,

			DefenderDoesntStrike = 33,
			CombatDamageClamp = 34,

			TridentAttack = 35,
			CannotAttack = 36,
			HandRevealed = 37,
			Pawn = 38,

			Swift = 39,
			Slayer = 40,
			DoubleDamageVsMinions = 41,
			Blast = 42,
			Flare = 43,
			AllowEnchantmentClobber = 44,

			ModifyMana = 45,

			CastingCostNoGems = 46,
			CastingCostNoMana = 47,

			StackingArtifact = 48,
			
			Stealth = 49,

			// Damage
			Harm = 50,
			PayLife = 51,
			Heal = 52,
			HealAll = 53,
			RepairArtifact = 54,
			DamageArtifact = 55,

			// Banish and Destroy
			Destroy = 56,
			SacrificeCreature = 57,
			SacrificePlayerModifier = 58,
			Banish = 59,
			BanishOnKilled = 60,
			DestroyPlayerModifier = 61,
			DestroyEnchantment = 62,
			BanishEnchantment = 63,

			// Card draw
			DrawCard = 64,
			AddCardToHand = 65,
			DrawCardAndReveal = 66,
			DrawCardAndShuffle = 67,
			DrawCardAndShuffleNotTop = 68,
			DrawCardAndShuffleLibrary = 69,
			DrawCardWithTags = 70,

			// Granting Effects
			GrantAction = 71,
			GrantActionStandard = 72,
			GrantActionMove = 73,
			ApplyAll = 74,
			GrantAbility = 75,
			GrantAbilityFreezeValues = 76,
			GrantPlayerModifier = 77,

			// Remove Effects
			RemoveAbility = 78,
			RemoveAbilityIgnoreSource = 79,

			// Special custom effects for specific cards
			SplicingLab = 80,
			GodsporeMushroom = 81,

			// Bouncing
			Bounce = 82,
			BounceToLibraryTop = 83,
			BounceToLibraryTop1 = 84,
			BounceToLibraryTop2 = 85,
			BounceToLibraryBottom = 86,
			BounceToLibraryShuffled = 87,
			BounceToLibraryShuffledNotTop = 88, // don't shuffle back on top

			Mill = 89,

			// Transformations
			TransformKeepHealthKeepAbilities = 90,
			TransformKeepHealthResetAbilities = 91,
			TransformResetHealthKeepAbilities = 92,
			TransformResetHealthResetAbilities = 93,
			TransformationMemento = 94,

			// Copies
			GlobalEffect = 95,
			LocalEffect = 96,

			// Summoning
			Summon = 97,
		
			// Gem
			GrantManaGem = 98,
			GrantTempMana = 99,

			// Mana
			RefreshMana = 100,
			RefreshManaColored = 101,
			DecrementManaMax = 102,
			DecrementManaMax2 = 103,

			// Discard
			Discardee = 104,
			Discarder = 105,
			DiscardRandom = 106,
			Discard = 107,

			Reanimate = 108,
			ReanimateGraveyardBottomCreature = 109,

			// Energy
			ModifyEnergy = 110,
			SetEnergy = 111,

			Divination = 112,
			DivinationAndDraw = 113,
			DivinationExtended = 114,
			DivinationBottom = 115,
			Peek = 116,

			BrainWashing = 117,

			Pillage = 118,

			MarchingOrders = 119,
			MarchingOrdersCreaturesOnly = 120,
			MarchingOrdersEnchantmentsOnly = 121,

			Fetch = 122,

			DamageImmunityFromTags = 123,
			AllowClobberTags = 124,

			ShuffleLibrary = 125,

			TriggeredTargetedAbility = 126,

			// Insert
			InsertCardIntoLibraryTop = 127,
			InsertCardIntoLibraryBottom = 128,
			InsertCardIntoLibraryShuffled = 129,
			InsertCardIntoLibraryShuffledNotTop = 130,

			PathBonusLife = 131,

			PlayCardOutOfTurn = 132,

			ActivateAbility = 133,

			PushyOni = 134,

			WaystoneGarden = 135,
			EvaluateOnSuccessEval = 136,
		}

		/// <summary>
		/// One entry of KeywordList, which pairs an effect Type with ability data; entries are
		/// added by RegisterKeyword.
		/// </summary>
		public class KeywordData
		{
			public Type type;
			public CardAbilityData data;

			public KeywordData(Type type, CardAbilityData data)
			{
				this.type = type;
				this.data = data;
			}
		}

		/// <summary>
		/// Each concrete effect states which kinds of target it accepts.
		/// </summary>
		public abstract TargetFlagSet ValidTargetFlags
		{
			get;
		}

		/// <summary>
		/// Subclasses implement the effect itself here; callers go through Activate0 so that
		/// recording and the invocation counter stay in step.
		/// </summary>
		public abstract ActivationResult Activate(ref SActivationContext context, SCardAbility ability, int effectIndex);

		/// <summary>
		/// Set only by Register, so an effect's flags reflect the registration that last used this
		/// instance.
		/// </summary>
		public CardEffectFlagSet Flags { get; private set; }
		
		/// <summary>
		/// Holds one instance per Type, and a second Register call for the same Type replaces the
		/// first. Each call in the static constructor builds a new instance, so no two Types share
		/// an object even when they share a class.
		/// </summary>
		private static readonly Dictionary<Type, CardEffect> effectMap = new Dictionary<Type, CardEffect>();
		/// <summary>
		/// Gets one entry per RegisterKeyword call, with no check for duplicates.
		/// </summary>
		public static readonly List<KeywordData> KeywordList = new List<KeywordData>();

		static void InitializeEffectCacheDefaults()
		{
			// Entries follow EffectCache order from slot 0 to 11. Most start at 0, but the
			// Min-combined CombatDamageClamp starts at int.MaxValue, the value a minimum can only
			// lower.
			EffectCacheDefaults = new ECache(new int[] 
			{ 
				0, // ModifyAttack
				0, // ModifyHealth
				0, // ModifyHealthTemporary
				0, // Regenerate
				0, // Blight
				0, // DamageReduction
				0, // Frailty
                0, // Focused
                0, // ManaCastingCostClear
				int.MaxValue, // CombatDamageClamp
				0, // Blast
				0, // Slayer
			});
		}

		/// <summary>
		/// Runs once, before any static member of CardEffect is first used, so the map and defaults
		/// are complete before any lookup.
		/// </summary>
		static CardEffect()
		{
			InitializeEffectCacheDefaults();

			// The two-argument Register gives no flags, no cache slot and no operation; this form
			// is used for effects whose behaviour lives in their Activate.
			Register(Type.None, new NullEffect());

			// Keyword effects like this one do nothing when activated; their only content is the
			// flag bit stored in Flags for other code to test.
			Register(Type.Invulnerable, new NullEffect(), CardEffectFlag.Invulnerable, EffectCache.None, EffectCacheOperation.None, DefaultCacheAbsMaxValue);
			Register(Type.Defender, new NullEffect(), CardEffectFlag.Defender, EffectCache.None, EffectCacheOperation.None, DefaultCacheAbsMaxValue);
			Register(Type.Backline, new NullEffect(), CardEffectFlag.Backline, EffectCache.None, EffectCacheOperation.None, DefaultCacheAbsMaxValue);
			Register(Type.Agile, new NullEffect(), CardEffectFlag.Agile, EffectCache.None, EffectCacheOperation.None, DefaultCacheAbsMaxValue);
			Register(Type.Warded, new NullEffect(), CardEffectFlag.Warded, EffectCache.None, EffectCacheOperation.None, DefaultCacheAbsMaxValue);
			// Stacking keywords like this one carry no flag; instead they name a cache slot and a
			// combine operation, Max here.
			Register(Type.DamageReduction, new NullEffect(), CardEffectFlagSet.None, EffectCache.DamageReduction, EffectCacheOperation.Max, DefaultCacheAbsMaxValue);
			Register(Type.DefenderDamageReductionLane, new NullEffect(), CardEffectFlagSet.None, EffectCache.ModifyAttack, EffectCacheOperation.Sum, DefaultCacheAbsMaxValue);
			Register(Type.Frailty, new NullEffect(), CardEffectFlagSet.None, EffectCache.Frailty, EffectCacheOperation.Max, DefaultCacheAbsMaxValue);
			Register(Type.Haste, new NullEffect(), CardEffectFlag.Haste, EffectCache.None, EffectCacheOperation.None, DefaultCacheAbsMaxValue);
			Register(Type.FirstStrike, new NullEffect(), CardEffectFlag.FirstStrike, EffectCache.None, EffectCacheOperation.None, DefaultCacheAbsMaxValue);
			Register(Type.DoubleStrike, new NullEffect(), CardEffectFlag.DoubleStrike, EffectCache.None, EffectCacheOperation.None, DefaultCacheAbsMaxValue);
			Register(Type.Overrun, new NullEffect(), CardEffectFlag.Overrun, EffectCache.None, EffectCacheOperation.None, DefaultCacheAbsMaxValue);
			Register(Type.DeathTouch, new NullEffect(), CardEffectFlag.DeathTouch, EffectCache.None, EffectCacheOperation.None, DefaultCacheAbsMaxValue);
			Register(Type.Piercing, new NullEffect(), CardEffectFlag.Piercing, EffectCache.None, EffectCacheOperation.None, DefaultCacheAbsMaxValue);
			Register(Type.Regenerate, new NullEffect(), CardEffectFlagSet.None, EffectCache.Regenerate, EffectCacheOperation.Max, DefaultCacheAbsMaxValue);
			Register(Type.LifeSteal, new NullEffect(), CardEffectFlag.LifeSteal, EffectCache.None, EffectCacheOperation.None, DefaultCacheAbsMaxValue);
			Register(Type.LifeLink, new NullEffect(), CardEffectFlag.LifeLink, EffectCache.None, EffectCacheOperation.None, DefaultCacheAbsMaxValue);
			Register(Type.Teleport, new NullEffect(), CardEffectFlag.Teleport, EffectCache.None, EffectCacheOperation.None, DefaultCacheAbsMaxValue);
			Register(Type.Immobile, new NullEffect(), CardEffectFlag.Immobile, EffectCache.None, EffectCacheOperation.None, DefaultCacheAbsMaxValue);
			Register(Type.Stun, new NullEffect(), CardEffectFlag.Stun, EffectCache.None, EffectCacheOperation.None, DefaultCacheAbsMaxValue);
			Register(Type.Silenced, new NullEffect(), CardEffectFlag.Silenced, EffectCache.None, EffectCacheOperation.None, DefaultCacheAbsMaxValue);
			Register(Type.Unsilenceable, new NullEffect(), CardEffectFlag.Unsilenceable, EffectCache.None, EffectCacheOperation.None, DefaultCacheAbsMaxValue);
			Register(Type.SuppressEffect, new NullEffect());
			Register(Type.Blight, new NullEffect(), CardEffectFlagSet.None, EffectCache.Blight, EffectCacheOperation.Max, DefaultCacheAbsMaxValue);
			Register(Type.Pawn, new NullEffect(), CardEffectFlag.Pawn, EffectCache.None, EffectCacheOperation.None, DefaultCacheAbsMaxValue);
			Register(Type.ZeroPower, new NullEffect(), CardEffectFlag.ZeroPower, EffectCache.None, EffectCacheOperation.None, DefaultCacheAbsMaxValue);
            Register(Type.Focused, new NullEffect(), CardEffectFlagSet.None, EffectCache.Focused, EffectCacheOperation.Max, DefaultCacheAbsMaxValue);
            Register(Type.ModifyCastingCostClear, new NullEffect(), CardEffectFlagSet.None, EffectCache.ManaCastingCostClear, EffectCacheOperation.Sum, DefaultCacheAbsMaxValue);
            Register(Type.Scarred, new NullEffect(), CardEffectFlag.Scarred, EffectCache.None, EffectCacheOperation.None, DefaultCacheAbsMaxValue);
            Register(Type.DefenderDoesntStrike, new NullEffect(), CardEffectFlag.DefenderDoesntStrike, EffectCache.None, EffectCacheOperation.None, DefaultCacheAbsMaxValue);
            Register(Type.CombatDamageClamp, new NullEffect(), CardEffectFlagSet.None, EffectCache.CombatDamageClamp, EffectCacheOperation.Min, DefaultCacheAbsMaxValue);
            Register(Type.TridentAttack, new NullEffect(), CardEffectFlag.TridentAttack, EffectCache.None, EffectCacheOperation.None, DefaultCacheAbsMaxValue);
            Register(Type.BanishOnKilled, new NullEffect(), CardEffectFlag.BanishOnKilled, EffectCache.None, EffectCacheOperation.None, DefaultCacheAbsMaxValue);
			Register(Type.CannotAttack, new NullEffect(), CardEffectFlag.CannotAttack, EffectCache.None, EffectCacheOperation.None, DefaultCacheAbsMaxValue);
			Register(Type.HandRevealed, new NullEffect(), CardEffectFlag.HandRevealed, EffectCache.None, EffectCacheOperation.None, DefaultCacheAbsMaxValue);
			Register(Type.Swift, new NullEffect(), CardEffectFlag.Swift, EffectCache.None, EffectCacheOperation.None, DefaultCacheAbsMaxValue);
			Register(Type.Slayer, new NullEffect(), CardEffectFlagSet.None, EffectCache.Slayer, EffectCacheOperation.Max, DefaultCacheAbsMaxValue);
			Register(Type.DoubleDamageVsMinions, new NullEffect(), CardEffectFlag.DoubleDamageVsMinions, EffectCache.None, EffectCacheOperation.None, DefaultCacheAbsMaxValue);
			Register(Type.Blast, new NullEffect(), CardEffectFlagSet.None, EffectCache.Blast, EffectCacheOperation.Max, DefaultCacheAbsMaxValue);
			Register(Type.Flare, new NullEffect(), CardEffectFlag.Flare, EffectCache.None, EffectCacheOperation.None, DefaultCacheAbsMaxValue);
			Register(Type.AllowEnchantmentClobber, new NullEffect(), CardEffectFlag.AllowEnchantmentClobber, EffectCache.None, EffectCacheOperation.None, DefaultCacheAbsMaxValue);
			Register(Type.CastingCostNoGems, new NullEffect(), CardEffectFlag.CastingCostNoGems, EffectCache.None, EffectCacheOperation.None, DefaultCacheAbsMaxValue);
			Register(Type.CastingCostNoMana, new NullEffect(), CardEffectFlag.CastingCostNoMana, EffectCache.None, EffectCacheOperation.None, DefaultCacheAbsMaxValue);
			Register(Type.StackingArtifact, new NullEffect(), CardEffectFlag.StackingArtifact, EffectCache.None, EffectCacheOperation.None, DefaultCacheAbsMaxValue);
			Register(Type.Stealth, new NullEffect(), CardEffectFlag.Stealth, EffectCache.None, EffectCacheOperation.None, DefaultCacheAbsMaxValue);

			// Cached effect modifications
			Register(Type.ModifyAttack, new NullEffect(), CardEffectFlagSet.None, EffectCache.ModifyAttack, EffectCacheOperation.Sum, DefaultCacheAbsMaxValue);
			Register(Type.ModifyHealth, new NullEffect(), CardEffectFlagSet.None, EffectCache.ModifyHealth, EffectCacheOperation.Sum, DefaultCacheAbsMaxValue);
			Register(Type.ModifyTemporaryHealth, new NullEffect(), CardEffectFlagSet.None, EffectCache.ModifyTemporaryHealth, EffectCacheOperation.Sum, DefaultCacheAbsMaxValue);
			Register(Type.ModifyMana, new NullEffect(), CardEffectFlagSet.None, EffectCache.ModifyAttack, EffectCacheOperation.Sum, DefaultCacheAbsMaxValue);

			// From here on, Types with real behaviour are registered. Several share one class and
			// differ only in the constructor arguments, which give each variant its setting.
			Register(Type.Harm, new HarmOrHealEffect(-1, true));
			Register(Type.PayLife, new HarmOrHealEffect(-1, false));
			Register(Type.Heal, new HarmOrHealEffect(1, false));
			Register(Type.HealAll, new HarmOrHealEffect(0, false));
			Register(Type.RepairArtifact, new DamageArtifactEffect(true));
			Register(Type.DamageArtifact, new DamageArtifactEffect(false));
			Register(Type.Destroy, new DestroyCreatureEffect(true, true));
			Register(Type.SacrificeCreature, new DestroyCreatureEffect(false, false));
			Register(Type.SacrificePlayerModifier, new DestroyPlayerModifierEffect());
			Register(Type.Banish, new BanishEffect(false));
			Register(Type.DestroyPlayerModifier, new DestroyPlayerModifierEffect());
			Register(Type.DestroyEnchantment, new DestroyLaneEnchantmentEffect(false));
			Register(Type.BanishEnchantment, new DestroyLaneEnchantmentEffect(true));

			Register(Type.DrawCard, new DrawCardEffect());
			Register(Type.AddCardToHand, new AddCardToHandEffect());
			Register(Type.DrawCardAndReveal, new DrawCardAndRevealEffect());
			Register(Type.DrawCardWithTags, new DrawCardWithTagsEffect());


			Register(Type.GrantAction, new GrantActionEffect(GrantActionEffect.GrantActionType.Legacy));
			Register(Type.GrantActionStandard, new GrantActionEffect(GrantActionEffect.GrantActionType.Standard));
			Register(Type.GrantActionMove, new GrantActionEffect(GrantActionEffect.GrantActionType.Move));
			Register(Type.ApplyAll, new ApplyAllEffect());
			Register(Type.GrantAbility, new GrantAbilityEffect(false));
			Register(Type.GrantAbilityFreezeValues, new GrantAbilityEffect(true));
			Register(Type.RemoveAbility, new RemoveAbilityEffect(true));
			Register(Type.RemoveAbilityIgnoreSource, new RemoveAbilityEffect(false));
			Register(Type.GrantPlayerModifier, new GrantPlayerModifier());
			Register(Type.SplicingLab, new SplicingLabEffect());
			Register(Type.GodsporeMushroom, new GodsporeMushroomEffect());

			// Each Bounce variant gets its own BounceEffect built with a destination and a number.
			Register(Type.Bounce, new BounceEffect(BounceEffect.Destination.ToOwnersHand, 0));
			Register(Type.BounceToLibraryTop, new BounceEffect(BounceEffect.Destination.TopOfOwnersLibrary, 0));
			Register(Type.BounceToLibraryTop1, new BounceEffect(BounceEffect.Destination.TopOfOwnersLibrary, 1));
			Register(Type.BounceToLibraryTop2, new BounceEffect(BounceEffect.Destination.TopOfOwnersLibrary, 2));
			Register(Type.BounceToLibraryBottom, new BounceEffect(BounceEffect.Destination.BottomOfOwnersLibrary, 0));
			Register(Type.BounceToLibraryShuffled, new BounceEffect(BounceEffect.Destination.ShuffledIntoOwnersLibrary, 0));
			Register(Type.BounceToLibraryShuffledNotTop, new BounceEffect(BounceEffect.Destination.ShuffledIntoOwnersLibraryNotTop, 0));

			Register(Type.Mill, new MillEffect());

			Register(Type.TransformKeepHealthKeepAbilities, new TransformEffect(true, true));
			Register(Type.TransformKeepHealthResetAbilities, new TransformEffect(true, false));
			Register(Type.TransformResetHealthKeepAbilities, new TransformEffect(false, true));
			Register(Type.TransformResetHealthResetAbilities, new TransformEffect(false, false));
			// The memento Type maps to a NullEffect and is left out of IsTransformEffect.
			Register(Type.TransformationMemento, new NullEffect());

			Register(Type.GlobalEffect, new GlobalEffect(true));
			Register(Type.LocalEffect, new GlobalEffect(false));
			Register(Type.Summon, new SummonEffect());
			Register(Type.GrantManaGem, new GrantManaGem(false));
			Register(Type.GrantTempMana, new GrantManaGem(true));
			Register(Type.RefreshMana, new RefreshManaEffect());
			Register(Type.RefreshManaColored, new RefreshManaColoredEffect());
			Register(Type.DecrementManaMax, new DecrementManaMax(1));
			Register(Type.DecrementManaMax2, new DecrementManaMax(2));
			Register(Type.Discard, new DiscardEffect(DiscardEffectMethod.Discard));
			Register(Type.DiscardRandom, new DiscardEffect(DiscardEffectMethod.Random));
			Register(Type.Discardee, new DiscardEffect(DiscardEffectMethod.DiscardeeChooses));
			Register(Type.Discarder, new DiscardEffect(DiscardEffectMethod.DiscarderChooses));
			Register(Type.Reanimate, new ReanimateEffect());
			Register(Type.ReanimateGraveyardBottomCreature, new ReanimateGraveyardCreatureEffect());

			Register(Type.ModifyEnergy, new EnergyModifyEffect(EnergyModifyEffect.ModifyType.Add));
			Register(Type.SetEnergy, new EnergyModifyEffect(EnergyModifyEffect.ModifyType.Set));
			Register(Type.Divination, new DivinationEffect(DivinationEffect.Style.Shuffle, false, false));
			Register(Type.DivinationAndDraw, new DivinationEffect(DivinationEffect.Style.Shuffle, true, false));
			Register(Type.DivinationBottom, new DivinationEffect(DivinationEffect.Style.Bottom, false, false));
			Register(Type.DivinationExtended, new DivinationEffect(DivinationEffect.Style.Shuffle, false, true));
			Register(Type.Peek, new DivinationEffect(DivinationEffect.Style.Peek, false, false));
			Register(Type.BrainWashing, new BrainWashingEffect());
			Register(Type.Pillage, new PillageEffect());

			Register(Type.MarchingOrders, new MarchingOrdersEffect(true, true));
			Register(Type.MarchingOrdersCreaturesOnly, new MarchingOrdersEffect(true, false));
			Register(Type.MarchingOrdersEnchantmentsOnly, new MarchingOrdersEffect(false, true));
			Register(Type.DrawCardAndShuffle, new DrawCardAndShuffleEffect(false, false));
			Register(Type.DrawCardAndShuffleNotTop, new DrawCardAndShuffleEffect(false, true));
			Register(Type.DrawCardAndShuffleLibrary, new DrawCardAndShuffleEffect(true, false));

			Register(Type.Fetch, new FetchEffect());

			Register(Type.DamageImmunityFromTags, new DamageImmunityFromTags());
			Register(Type.AllowClobberTags, new AllowClobberTags());

			Register(Type.ShuffleLibrary, new ShuffleLibraryEffect());
			Register(Type.TriggeredTargetedAbility, new TriggeredTargetedAbilityEffect());

			// Insert
			Register(Type.InsertCardIntoLibraryTop, new InsertCardIntoLibrary(InsertCardIntoLibrary.LibraryTargetT.Top));
			Register(Type.InsertCardIntoLibraryBottom, new InsertCardIntoLibrary(InsertCardIntoLibrary.LibraryTargetT.Bottom));
			Register(Type.InsertCardIntoLibraryShuffled, new InsertCardIntoLibrary(InsertCardIntoLibrary.LibraryTargetT.Shuffled));
			Register(Type.InsertCardIntoLibraryShuffledNotTop, new InsertCardIntoLibrary(InsertCardIntoLibrary.LibraryTargetT.ShuffledNotTop));

			Register(Type.PathBonusLife, new HarmOrHealEffect(2, false));
			Register(Type.PlayCardOutOfTurn, new PlayCardOutOfTurnEffect());
			Register(Type.ActivateAbility, new ActivateAbilityEffect(true));
			Register(Type.PushyOni, new PushyOniEffect());
			Register(Type.WaystoneGarden, new WaystoneGardenEffect());

			Register(Type.EvaluateOnSuccessEval, new EvaluateOnSuccessEvalEffect());
		}

		/// <summary>
		/// Turns a display name into an effect Type, or Invalid when it does not match. For
		/// example, "Death Touch" has its space removed to become "DeathTouch" and parses to
		/// DeathTouch (10).
		/// </summary>
		public static Type GetTypeFromName(string name)
		{
			try
			{
				// A null name throws here and an empty result throws in Enum.Parse; the catch
				// turns both into Invalid.
				string type = name.Replace(" ", "");
				// Enum.Parse is case-sensitive here and also accepts numeric text, so "999" parses
				// to an undefined value rather than throwing.
				Type t = (Type)Enum.Parse(typeof(Type), type);
				// An undefined numeric result such as 999 fails IsDefined and becomes 0, which is
				// Type.Invalid.
				return Enum.IsDefined(typeof(Type), t) == true ? t : 0;
			}
			catch (Exception)
			{
				return Type.Invalid;
			}
		}

		/// <summary>
		/// Returns the registered instance, or null for a Type that has no entry, such as Invalid,
		/// because TryGetValue leaves the out value at its default.
		/// </summary>
		public static CardEffect GetFromType(Type type)
		{
			CardEffect effect;
			effectMap.TryGetValue(type, out effect);
			return effect;
		}

		/// <summary>
		/// Runs the subclass's Activate and then does the bookkeeping every activation shares. The
		/// context is passed by ref, so changes Activate makes to it are visible to the caller.
		/// </summary>
		public ActivationResult Activate0(ref SActivationContext context, SCardAbility ability, int effectIndex)
		{
			ActivationResult result = Activate(ref context, ability, effectIndex);

			// Results are recorded only when the game is validating an action and a GamePerformer
			// exists; otherwise they are simply returned.
			if (context.sgame.IsValidateAction && GamePerformer.IsInstantiated)
				GamePerformer.Instance.EffectInvocationResults.Add(result);

			// The counter goes up after Activate returns and whatever the result, so code running
			// inside Activate still sees the value from before this call.
			context.sgame.EffectInvocationId += 1;

			return result;
		}

		/// <summary>
		/// Hook for adjusting an effect's data after loading; the base version does nothing, so
		/// only subclasses that override it change anything.
		/// </summary>
		public virtual void PostProcess(CardData cardData, int abilityIndex, CardAbilityData abilityData, int effectIndex)
		{

		}

		/// <summary>
		/// The base version accepts every target; effects that need stricter rules override it.
		/// </summary>
		public virtual bool CanTarget(SActivationContext context, SCardAbility ability, int effectIndex, bool evaluateForTriggerScheduling)
		{
			return true;
		}

		/// <summary>
		/// Shorthand for an effect with no flags and no cached value.
		/// </summary>
		protected static void Register(Type type, CardEffect effect)
		{
			Register(type, effect, CardEffectFlagSet.None, EffectCache.None, EffectCacheOperation.None, DefaultCacheAbsMaxValue);
		}

		/// <summary>
		/// Stamps the flag, cache and limit settings onto the instance and stores it in the map.
		/// These setters are private to CardEffect, so only registration can set them.
		/// </summary>
		protected static void Register(Type type, CardEffect effect, CardEffectFlagSet flag, EffectCache cacheIndex = EffectCache.None, EffectCacheOperation cacheOperation = EffectCacheOperation.None, int maxabsval = DefaultCacheAbsMaxValue)
		{
			effect.Flags = flag;
			effect.CacheIndex = cacheIndex;
			effect.CacheOperation = cacheOperation;
			effect.CacheAbsMaxValue = maxabsval;
			// Uses the indexer rather than Add, so registering a Type again replaces the entry
			// instead of throwing.
			effectMap[type] = effect;
		}

		/// <summary>
		/// Adds an entry to KeywordList for a Type that must already be registered.
		/// </summary>
		public static void RegisterKeyword(Type type, CardAbilityData abilityData)
		{
			// The indexer throws KeyNotFoundException for an unregistered Type, so nothing is
			// added to KeywordList in that case.
			CardEffect effect = effectMap[type];
			KeywordList.Add(new KeywordData(type, abilityData));
		}

		/// <summary>
		/// True for the stacking effects registered with a slot, such as ModifyAttack or Blight,
		/// and false for flag-only or behaviour effects.
		/// </summary>
		public bool HasEffectCache
		{
			get { return CacheIndex != EffectCache.None; }
		}

		public EffectCache CacheIndex { get; private set; }
		public EffectCacheOperation CacheOperation { get; private set; }
		/// <summary>
		/// Stored per effect from the maxabsval argument; every registration in this class passes
		/// DefaultCacheAbsMaxValue.
		/// </summary>
		public int CacheAbsMaxValue { get; private set; }

		protected CardEffect()
		{
		}

		/// <summary>
		/// True for exactly the four Transform variants. TransformationMemento is not among them.
		/// </summary>
		public static bool IsTransformEffect(CardEffect.Type effect)
		{
			switch (effect)
			{
				case Type.TransformKeepHealthKeepAbilities:
				case Type.TransformKeepHealthResetAbilities:
				case Type.TransformResetHealthKeepAbilities:
				case Type.TransformResetHealthResetAbilities:
					return true;
				default:
					return false;
			}
		}

		/// <summary>
		/// Despite the name, returns the cached value for the card and slot as text, formatted by
		/// the value's ToString.
		/// </summary>
		public static string GetValueInt(SAbilities abilities, CardData carddata, EffectCache cacheIndex)
		{
			return abilities.GetCachedValue(carddata, cacheIndex).ToString();
		}

		/// <summary>
		/// True only when the primary effect is GlobalEffect or LocalEffect and its secondary
		/// effect is GrantAbility; any other pairing returns false.
		/// </summary>
		public static bool IsPersistentSourceEffect(CardAbilityData.EffectData effectData)
		{
			return ((effectData.effectType == CardEffect.Type.GlobalEffect || effectData.effectType == CardEffect.Type.LocalEffect) && (effectData.secondaryEffectType == CardEffect.Type.GrantAbility));
		}

		/// <summary>
		/// Runs the secondary effect attached to the given effect entry against its own target. The
		/// returned result is NoTargets when nothing runs, has CantTarget set when no target
		/// qualifies, or is the secondary activation's own result.
		/// </summary>
		public static ActivationResult ApplySecondaryEffect(CardEffect triggeringEffect, ref SActivationContext context, SCardAbility ability, int effectIndex)
		{
			var abilityData = ability.Data.effects[effectIndex];
			var secondaryEffect = abilityData.SecondaryEffect;
			// Starts as NoTargets so that every path that skips activation reports that no target
			// was hit.
			var result = new ActivationResult(ActivationResultType.NoTargets);

			// Sets the stealth bits up front so that early exits still carry the actor's current
			// stealth state.
			InitializeActivationResultStealth(ref result, context.sactor, ability);

			// Skips the step when there is no secondary effect, when the secondary is the
			// triggering effect itself (so it is not run again from here), or when it is a
			// do-nothing NullEffect.
			if (secondaryEffect != null && triggeringEffect != secondaryEffect && !(secondaryEffect is NullEffect))
			{
				ISEntity target;

				// Picks a target using the secondary's own flags, tags and range, not the
				// primary's, and fills in target for the activation below.
				if (!ability.EffectCanTarget(context, effectIndex, true, abilityData.secondaryTargetFlags, abilityData.secondaryEffectTargetTags, abilityData.SecondaryTargetMaxRange, out target))
				{
					result.CantTarget = true;
				}
				else
				{
					// evaluate the secondary effect condition
					var condition = ability.Data.effects[effectIndex].SecondaryConditionEval;
					// A missing condition counts as passed; otherwise any non-zero result passes.
					// The condition is evaluated against the original context, before the target
					// is swapped.
					if (condition == null || condition.Evaluate(ref context) != 0)
					{
						// Builds a new context that keeps game, actor, triggers and value store
						// but points at the secondary target, leaving the caller's target
						// unchanged.
						SActivationContext secondaryContext = new SActivationContext(context.sgame, context.sactor, context.triggers, target, context.ValueStore);

						// This result replaces the one set up above, including its stealth bits.
						result = SCardAbility.ActivateWithFx(ref secondaryContext, ability, effectIndex, true);

						// On error, returns at once without copying the value store back, so the
						// caller keeps the values it had before.
						if (result.Error != null)
							return result;

						// On success, value changes made by the secondary activation are carried
						// back to the caller's context.
						context.ValueStore = secondaryContext.ValueStore;
					}
				}
			}

			return result;
		}

		/// <summary>
		/// Used by effects to evaluate and reveal stealthed creatures.  MergeStealthActivationResult can be used to modify ActivationResultType flags in activator's return
		/// </summary>

		public static ActivationResult TryRevealStealthAndPresent(ref ActivationResult result, SGame sgame, ISEntity sactor, ISEntity starget, Presentation presentation = null, bool perform = true)
		{
			// Acts only for a creature that has the Stealth flag and whose stealth is not yet
			// broken; any other actor leaves result unchanged. An actor targeting itself keeps its
			// stealth.
			if (sactor.ActionTargetType == ActionTarget.Type.Creature && sactor.HasEffectFlag(CardEffectFlag.Stealth))
			{
				var sstealthActor = sactor as SCreature;
				if (sstealthActor != null && sstealthActor.HasBrokenStealth == false)
				{
					// attack on other targets reveals stealth
					if (sactor.Iid != starget.Iid)
					{
						// With perform false the creature is not revealed, but the result bits
						// below still change, so the result reflects the reveal either way.
						if (perform)
						{
							sstealthActor.TryRevealStealthAndPresent(sgame, presentation);
						}

						// Swaps the bits: HasStealth is cleared and the ability is marked as
						// revealed to the local player.
						result.Type &= ~ActivationResultType.HasStealth;
						result.Type |= ActivationResultType.IsAbilityRevealedToLocalPlayer;
					}
				}
			}

			return result;
		}

		/// <summary>
		/// Rebuilds the stealth bits of result from the actor's state and the ability's reveal
		/// mask, leaving the other bits alone.
		/// </summary>
		protected static ActivationResult InitializeActivationResultStealth(ref ActivationResult result, ISEntity sactor, uint abilityStealthRevealed)
		{
			// Clears all stealth bits first so that bits left over from an earlier use of result
			// do not survive.
			result.Type &= ~ActivationResultType.StealthFlagsMask;

			// HasStealth is set only for an unbroken stealthed creature, the same test
			// TryRevealStealthAndPresent uses.
			if (sactor.ActionTargetType == ActionTarget.Type.Creature && sactor.HasEffectFlag(CardEffectFlag.Stealth))
			{
				var sstealthActor = sactor as SCreature;
				if (sstealthActor != null && sstealthActor.HasBrokenStealth == false)
					result.Type |= ActivationResultType.HasStealth;
			}

			// The reveal bit depends only on the mask, so it can be set even when the actor is not
			// stealthed.
			if (Player.IsRevealedToLocalPlayer(abilityStealthRevealed))
				result.Type |= ActivationResultType.IsAbilityRevealedToLocalPlayer;			

			return result;
		}

		/// <summary>
		/// Reads the reveal mask from the ability's revealedStealth field.
		/// </summary>
		public static ActivationResult InitializeActivationResultStealth(ref ActivationResult result, ISEntity sactor, SCardAbility ability)
		{
			// With no ability, result is returned as it is, and its stealth bits are not cleared.
			if (ability == null)
				return result;

			return InitializeActivationResultStealth(ref result, sactor, ability.revealedStealth);
		}

		/// <summary>
		/// Builds a Success result with stealth bits taken from the actor and ability, then applies
		/// any reveal that targeting starget causes.
		/// </summary>
		public static ActivationResult InitializeAndTryRevealStealthAndPresent(SGame sgame, ISEntity sactor, SCardAbility ability, ISEntity starget, Presentation presentation = null, bool perform = true)
		{
			var result = new ActivationResult(ActivationResultType.Success);

			InitializeActivationResultStealth(ref result, sactor, ability);
			TryRevealStealthAndPresent(ref result, sgame, sactor, starget, presentation, perform);

			return result;
		}

		/// <summary>
		/// Copies only the HasStealth and IsAbilityRevealedToLocalPlayer bits onto result. It uses
		/// OR, so bits already set in result are never cleared. For example, merging a value with
		/// neither bit leaves result unchanged.
		/// </summary>
		protected static void MergeStealthActivationResult(ref ActivationResultType result, ActivationResultType stealthActivationResult)
		{
			result |= (stealthActivationResult & ActivationResultType.HasStealth);
			result |= (stealthActivationResult & ActivationResultType.IsAbilityRevealedToLocalPlayer);
		}

		/// <summary>
		/// Same merge, applied to the Type field of a whole ActivationResult.
		/// </summary>
		protected static void MergeStealthActivationResult(ref ActivationResult result, ActivationResultType stealthActivationResult)
		{
			MergeStealthActivationResult(ref result.Type, stealthActivationResult);
		}
	}
}
