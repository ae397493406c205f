using System;
using System.Collections.Generic;
using System.Diagnostics;

using BrisaTec.Util;

using UnityEngine;

namespace BrisaTec.Ccg {
	using Random = System.Random;
	using UIntPtr = System.UIntPtr;

	/// <summary>
	/// Loaded from the ability database resource; fields marked OmitIfDefault may be absent from
	/// the data and keep their initializer values.
	/// </summary>
	[Serializable]
	[DebuggerDisplay("{name}")]
	public class CardAbilityData {

		//---------------------------------------------------------------
		// SERILIALIZED
		//
		public GUID guid;
		public string name;
		[OmitIfDefault] public string description = "";
		[OmitIfDefault] public string EditorDescriptionOverride = ""; // Override what the editor shows during selection only (e.g. Warden)
		[OmitIfDefault] public string tooltip = "";
		[OmitIfDefault] public string ModifierDesc = "";
		[OmitIfDefault] public string actionIcon = "";
		[OmitIfDefault] public string iconName = "";
		[OmitIfDefault] public string PersistentFx = "";
		[OmitIfDefault] public string HoverFx = "";
		[OmitIfDefault] public string ConditionEvalFxAdd = "";
		[OmitIfDefault] public string ConditionEvalFxRemove = "";
		[OmitIfDefault] public string WheelTitle = "";
		[OmitIfDefault] public HistoryFormat HistoryFormat;
		[OmitIfDefault] public GUID ModifierCombineWith;
		[OmitIfDefault] public bool TargetingLine = false;
		[OmitIfDefault] public bool tooltipOnlyIcon = false; // show tooltip only on icon hover instead of inline description
		public IEval<GUID> AlternateTokenFraming = null;
		public IEval<long> alternativeDescriptionEval;
		public IEval[] descriptionValueEvals;
		[OmitIfDefault] public int keywordOrder;
		public TooltipAdditionGuid[] tooltipAdditionGuids = null;
		public HashSet<string> abilityTags = null;

		// With both trigger-flags and trigger-condition-evals evaluate to true this is either (a) effect is currently activatable
		// (b) effect is triggered the first time.
		[OmitIfDefault] public TriggerSet triggerFlags;
		public IEval<long> conditionEval;
		public IEval<long> activationConditionEval;
		public IEval<long> triggerConditionEval;

		[OmitIfDefault] public TriggerSet globalTriggerFlags;
		public IEval<long> globalTriggerConditionEval;

		[OmitIfDefault] public TargetFlagSet targetFlags;
		[OmitIfDefault] public TargetFlagSet globalTargetFlags = TargetFlagPreset.None;
		public IEval<long> TargetsMin;
		public IEval<long> TargetsMax;
		[OmitIfDefault] public int TargetMinRange; // Must target at least this range away from source
		/// <summary>
		/// -1 equals RangeUnlimited.
		/// </summary>
		[OmitIfDefault] public int TargetMaxRange = -1; // 0: self
		[OmitIfDefault] public int GlobalMinRange; // Apply this effect passively to anyone with in this range
		[OmitIfDefault] public int GlobalMaxRange = -1; // CardAbilityData.RangeUnlimited or 0
		public HashSet<string> targetTriggerTags = null;

		public IEval<long> PersistWhileEval;

		//---------------------------------------------------------------

		//---------------------------------------------------------------
		// "cached"/compiled info
		public HashSet<GUID> grantedAbilities = null;
		[OmitIfDefault] public GUID CardTooltipGuid;

		[OmitIfDefault] public AiStyle AiStyle;
		[OmitIfDefault] public float AiQuant;
		[OmitIfDefault] public GUID EquivGuid;

		// When true. this ability is used to construct a dynamic list of glossary terms.
		[OmitIfDefault] public bool GlossaryEntry = false;

		[OmitIfDefault] public float TriggeredTargetingDelay = 0.0f; // Seconds after effect animation "display" before targeting starts. To accommodate long timing animations (Watchtower)

		[OmitIfDefault] public AbilityCascadeType effectCascadeType;

		public List<CastingChoice> ActivationChoices = null;

		//---------------------------------------------------------------

		public const int EffectCount = 5;
		public const int RangeUnlimited = -1;

		//---------------------------------------------------------------
		[OmitIfDefault]
		public CardAbilityData.Flags abilityFlags = 0;

		[OmitIfDefault]
		public CardEffectFlagSet effectFlags;

		[OmitIfDefault]
		public CardEffectFlagSet suppressedEffectFlags;
		//---------------------------------------------------------------
		static IEval<long> evalOne = new EvalConstant<long>(1);

		/// <summary>
		/// Always sized to EffectCount; slots may stay null and every loop over effects skips null
		/// entries.
		/// </summary>
		public EffectData[] effects = new EffectData[EffectCount];


		public bool OncePerTurn {
			get {
				return (abilityFlags & Flags.OncePerTurn) != 0;
			}
		}

		public bool HideIfFailedConditionEval {
			get {
				return (abilityFlags & Flags.HideIfFailedConditionEval) != 0;
			}
		}

		public bool DisableOnActivate {
			get {
				return (abilityFlags & Flags.DisableOnActivate) != 0;
			}
		}

		public bool DoesntBreakStealth {
			get {
				return (abilityFlags & Flags.DoesntBreakStealth) != 0;
			}
		}

		public bool IsConditionEvalAffectedByChangeController {
			get {
				return (abilityFlags & Flags.IsConditionEvalAffectedByChangeController) != 0;
			}
		}

		public bool HasTriggeredActivation {
			get {
				return (abilityFlags & Flags.TriggeredActivation) != 0;
			}
		}

		public bool CanDeclineActivation {
			get {
				return (abilityFlags & Flags.CanDeclineActivation) != 0;
			}
		}

		public bool IsValuesCardGuid {
			get {
				return (abilityFlags & Flags.AbilityValuesIsCardGuid) != 0;
			}
		}

		// Check for string value of abilities (now used to get descriptions)
		public bool IsValuesStringKey {
			get {
				return (abilityFlags & Flags.AbilityValuesAreStringKey) != 0;
			}
		}

		public bool IsSourceAbility {
			get {
				return (abilityFlags & Flags.AbilitySource) != 0;
			}
		}


		/// <summary>
		/// Reallocates effects so a fresh instance always has EffectCount empty slots.
		/// </summary>
		public CardAbilityData() {
			effects = new EffectData[EffectCount];
		}

		public class EffectData {
			//---------------------------------------------------------------
			// SERILIALIZED
			//
			public CardEffect.Type effectType;
			[OmitIfDefault] public int effectValue;
			[OmitIfDefault] public TargetFlagSet effectTargetFlags;
			[OmitIfDefault] public int EffectTargetMinRange;
			[OmitIfDefault] public int EffectTargetMaxRange = -1; // -1 is unlimited, 0 is self, min = 1
			[OmitIfDefault] public string effectVfx = "";
			public HashSet<string> effectTargetTags = null;

			[OmitIfDefault] public CardEffect.Type secondaryEffectType;
			// Should we use a secondary TargetSet for secondaryEffect targeting?
			[OmitIfDefault] public TargetFlagSet secondaryTargetFlags = TargetFlagPreset.None;
			[OmitIfDefault] public int SecondaryTargetMinRange; // Must target at least this range away from source
			[OmitIfDefault] public int SecondaryTargetMaxRange; // Must target at most this range away from source
			[OmitIfDefault] public string secondaryEffectVfx = "";
			[OmitIfDefault] public string secondaryEffectVfx2 = "";
			public HashSet<string> secondaryEffectTargetTags = null;

			// Determines default handling of Granted abilities (source, range, etc)
			// A granted ability is one bestowed on the targets of an effect.
			[OmitIfDefault]
			public GUID secondaryAbility;

			[OmitIfDefault]
			public SCardAbility.Flags secondaryAbilityFlags;

			[OmitIfDefault]
			public SCardAbilityCost secondaryCost;

			public IEval<long> SecondaryConditionEval;

			public IEval EvalSideEffect;

			public IEval<long> ConditionEval;
			public IEval<long> OnActivateSuccessEval;

			public IEval<long> SecondaryPersistWhileEval;

			[OmitIfDefault] public AbilityValue[] Values;

			public IEval<long> ExtraValueEval;

			// Generic repeat limit/count settings for use as bomb timer, duelist counter, etc
			// NOTE: this uses an eval so it can/will run in the background and be consistent accross clients.
			// Make sure everything included in the eval here is deterministic.
			public IEval<long> RepeatEval;

			public CardEffect Effect {
				get;
				set;
			}

			public CardEffect SecondaryEffect {
				get;
				set;
			}

			public CardAbilityData SecondaryAbility {
				get;
				set;
			}

			/// <summary>
			/// A null ConditionEval counts as passing.
			/// </summary>
			public bool EvaluateConditionEval(ref SActivationContext context) {
				return CardAbilityData.EvaluateConditionEval(ConditionEval, ref context);
			}

			/// <summary>
			/// Returns whether a side effect ran, so callers can tell an absent eval from one that
			/// was evaluated.
			/// </summary>
			public bool TryEvaluateSideEffect(ref SActivationContext context) {
				if (EvalSideEffect != null) {
					EvalSideEffect.EvaluateUntyped(ref context);
					return true;
				}
				return false;
			}

			//---------------------------------------------------------------
		}

		/// <summary>
		/// Triggers at or past Trigger.Last fail verification and report as not triggered.
		/// </summary>
		public bool IsTriggered(Trigger trigger) {
			if (!XDebug.Verify(trigger < Trigger.Last)) {
				return false;
			}

			return triggerFlags.HasTrigger(trigger);
		}

		public bool IsAwaken {
			get {
				return (abilityFlags & CardAbilityData.Flags.IsAwaken) != 0;
			}
		}


		/// <summary>
		/// Global trigger sets only check globalTriggerFlags here; their condition evals are not
		/// evaluated in this method.
		/// </summary>
		public bool IsTriggered(TriggerSet triggers) {
			if (triggers.IsGlobal) {
				if (globalTriggerFlags.NoMatch(triggers)) {
					return false;
				}

				// Global trigger conditions are evaluated elsewhere so we don't want to do it here
				return true;
			}

			return triggers.HasAny(triggerFlags);
		}

		/// <summary>
		/// Relations with no global trigger map to Trigger.Last, which IsTriggered(Trigger)
		/// rejects.
		/// </summary>
		public static Trigger GetGlobalRelationTrigger(Relation relation) {
			switch (relation) {
				case Relation.Owner:
					return Trigger.OwnerGlobal;
				case Relation.Ally:
					return Trigger.AllyGlobal;
				case Relation.Opponent:
					return Trigger.OpponentGlobal;
				case Relation.OpponentAlly:
					return Trigger.OpponentAllyGlobal;
				default:
					return Trigger.Last;
			}
		}

		/// <summary>
		/// A null eval passes, and any non-zero result counts as true.
		/// </summary>
		public static bool EvaluateConditionEval(IEval<long> conditionEval, ref SActivationContext context) {
			return conditionEval == null || conditionEval.Evaluate(ref context) != 0;
		}

		public static bool IsPersistentSourcedGrantedAbility(EffectData effect) {
			return CardEffect.IsPersistentSourceEffect(effect) && (effect.secondaryAbilityFlags & SCardAbility.Flags.ExpiresWhenSourceLeaves) != 0;
		}

		/// <summary>
		/// GUID.Invalid is ignored; the set is created on first use, so grantedAbilities stays null
		/// for abilities that grant nothing.
		/// </summary>
		private void addGrantedAbility(GUID guid) {
			if (guid != GUID.Invalid) {
				XHashSet.GetOrCreate<GUID>(ref grantedAbilities).Add(guid);
			}
		}

		//---------------------------------------------------------------
		//  Post-processing/cached vars
		//---------------------------------------------------------------

		public void PostProcess(CardAbilityDatabase cardAbilityDb) {
			// A missing target count defaults to exactly one target, shared through one constant
			// eval.
			if (TargetsMin == null) {
				TargetsMin = evalOne;
			}

			if (TargetsMax == null) {
				TargetsMax = evalOne;
			}

			// Flags are rebuilt from the effects on every call instead of accumulating across
			// repeated post-processing.
			effectFlags = CardEffectFlagSet.None;
			suppressedEffectFlags = CardEffectFlagSet.None;

			for (var index = 0; index < effects.Length; index++) {
				var effect = effects[index];
				if (effect == null) {
					continue;
				}

				// Effect is null when effectType is None, so such a slot adds no effect flags.
				effect.Effect = TryGetCardEffect(effect.effectType);
				effect.SecondaryEffect = TryGetCardEffect(effect.secondaryEffectType);
				if (effect.Effect != null) {
					effectFlags |= effect.Effect.Flags;
				}

				if (effect.secondaryCost != null) {
					// Interns the cost so equal secondary costs across abilities share one
					// instance from the database cost map.
					effect.secondaryCost = cardAbilityDb.MapAbilityCost(effect.secondaryCost, true);
				}

				effect.effectTargetFlags.PostProcess();

				if (effect.effectType == CardEffect.Type.SuppressEffect) {
					if (XDebug.Verify(effect.SecondaryEffect != null && effect.SecondaryEffect.Flags != CardEffectFlagSet.None)) {
						suppressedEffectFlags |= effect.SecondaryEffect.Flags;
					}
				}

				// Needs the secondary ability already in byguid; resolution does not depend on
				// that ability being post-processed first.
				if (effect.secondaryAbility != GUID.Invalid) {
					var secondary = cardAbilityDb.GetCardAbilityData(effect.secondaryAbility);
					if (XDebug.Verify(secondary != null, "Invalid secondary ability in CardAbilityDb for ability [{0}]", name)) {
						effect.SecondaryAbility = secondary;
						effect.secondaryTargetFlags.PostProcess();
					}
				}

				if ((effect.secondaryAbilityFlags & SCardAbility.Flags.AbilitySource) != 0) {
					abilityFlags |= Flags.AbilitySource;
					addGrantedAbility(effect.secondaryAbility);
				}

				if ((effect.secondaryAbilityFlags & SCardAbility.Flags.ExpiresWhenSourceLeaves) != 0) {
					abilityFlags |= Flags.AbilitySource;
					addGrantedAbility(effect.secondaryAbility);
				}

				if ((effect.secondaryAbilityFlags & SCardAbility.Flags.ExpiresWhenSourceUnoccupied) != 0) {
					abilityFlags |= Flags.AbilitySource | Flags.AbilitySourceUnoccupied;
					addGrantedAbility(effect.secondaryAbility);
				}

				if (IsPersistentSourcedGrantedAbility(effect)) {
					// Owner-only, non-self-range grants track range via the AddRangedAbilities
					// global trigger and are tagged owner-ranged.
					if (effect.SecondaryTargetMaxRange != 0 &&
						effect.secondaryTargetFlags.CanTargetRelation(Relation.Owner) &&
						!effect.secondaryTargetFlags.CanTargetRelation(Relation.Ally)) {

						effect.secondaryAbilityFlags |= SCardAbility.Flags.ExpiresWhenSourceOutOfRange;
						abilityFlags |= Flags.AbilitySourceRanged | Flags.AbilitySourceRangedOwner;
						addGrantedAbility(effect.secondaryAbility);

						if (!effect.secondaryTargetFlags.CanTargetSelf) {
							abilityFlags |= Flags.AbilitySourceRangedExcludeSelf;
						}

						globalTriggerFlags |= Trigger.AddRangedAbilities;
					}
					else if (effect.SecondaryTargetMaxRange >= 0) {
						XDebug.Verify(effect.SecondaryTargetMinRange == 0, "Unhandled min range for ability:{0} effect:{1}", name, index);

						effect.secondaryAbilityFlags |= SCardAbility.Flags.ExpiresWhenSourceOutOfRange;
						abilityFlags |= Flags.AbilitySourceRanged;
						addGrantedAbility(effect.secondaryAbility);

						// Only fills GlobalMaxRange while it is unlimited (-1) or 0, so an
						// explicit positive range wins.
						if (GlobalMaxRange <= 0) {
							GlobalMaxRange = effect.SecondaryTargetMaxRange;
						}

						if (GlobalMinRange == 0) {
							GlobalMinRange = effect.SecondaryTargetMinRange;
						}

						globalTriggerFlags |= Trigger.AddRangedAbilities;
					}
				}
			}
		}

		private CardEffect TryGetCardEffect(CardEffect.Type type) {
			if (type == CardEffect.Type.None) {
				return null;
			}

			return CardEffect.GetFromType(type);
		}

		public bool HasActivationChoices {
			get {
				return ActivationChoices != null && ActivationChoices.Count > 1;
			}
		}

		public override string ToString() {
			return string.Format("CardAbilityData({0}[{1}])", name, guid);
		}

		/// <summary>
		/// Returns the first effect of type TCardEffect. When none is found, effectIndex stays 0,
		/// found is null, and verification fails.
		/// </summary>
		public TCardEffect FindEffectAndIndex<TCardEffect>(out int effectIndex) where TCardEffect : CardEffect {
			TCardEffect found = null;
			effectIndex = 0;

			for (var index = 0; index < effects.Length; index++) {
				if (effects[index] == null) {
					continue;
				}

				found = effects[index].Effect as TCardEffect;
				if (found != null) {
					effectIndex = index;
					break;
				}
			}

			XDebug.Verify(effectIndex >= 0 && found != null);
			return found;
		}

		[System.Flags]
		public enum Flags {
			None = 0,

			// Multiple identical instances of this ability on the same parent are allowed.
			StacksWithSelf = 1 << 0,

			// Applying this ability to a parent is an error if the parent has a different
			// instance of an ability with the same guid in its appliedAbilities list.
			Nonstacking = 1 << 1,

			// Applying this ability to a parent is an error if the parent has a different
			// instance of an ability with the same guid from the same source in its appliedAbilities list.
			NonstackingIfSameSource = 1 << 2,

			/// <summary>
			/// Identical stacking instances extend expiry.
			/// </summary>
			StackExtendExpiry = 1 << 3,

			// The ability is spawned by an AbilitySource effect.
			AbilitySource = 1 << 4,
			// The ability source is ranged. Customised by AbilitySourceRangedXXX
			AbilitySourceRanged = 1 << 5,
			AbilitySourceUnoccupied = 1 << 6,
			// The ability values hold card guids.
			AbilityValuesIsCardGuid = 1 << 7,
			// The ability values hold string keys.
			AbilityValuesAreStringKey = 1 << 8,
			Unsilenceable = 1 << 9,

			DisallowSacrificeOnSap = 1 << 10,
			RemoveOnActivate = 1 << 11,
			DisableOnActivate = 1 << 12,
			TargetsMinValue0 = 1 << 13,
			TargetsMaxValue0 = 1 << 14,
			BanishAfterUse = 1 << 15,

			TriggersFromGraveyard = 1 << 16,
			TriggersFromHand = 1 << 17,

			PlayerModifierSummon = 1 << 18,

			OncePerTurn = 1 << 19,

			// If an ability condition is failed, should this ability be hidden from ui preview history?
			HideIfFailedConditionEval = 1 << 20,

			AbilitySourceRangedOwner = 1 << 21, // Ranged source that only targets the owner relation
			AbilitySourceRangedExcludeSelf = 1 << 22, // Ranged source that cannot target itself

			TriggeredActivation = 1 << 23,

			// Allow the player to decline activation after it has been triggered.
			CanDeclineActivation = 1 << 24,
			HideFromPreview = 1 << 25,

			ExecuteImmediately = 1 << 26,

			IsAwaken = 1 << 27,
			DoesntBreakStealth = 1 << 28,
			/// <summary>
			/// Uses the sign bit (bit 31), which needs an unchecked cast to fit an int enum.
			/// </summary>
			IsConditionEvalAffectedByChangeController = unchecked((int)0x80000000),
		}

		public struct TooltipAdditionGuid {
			public GUID Guid;
			public string[] Values;
		}

	}


	/// <summary>
	/// Loaded once from the resource; byguid is the serialized form, and byname and costmap are
	/// rebuilt at load time.
	/// </summary>
	public class CardAbilityDatabase : MTSingleton<CardAbilityDatabase>, ISingleton {
		[OmitFromChecksum]
		private const string filename = "CardAbilityDb";

		[NonSerialized]
		[OmitFromChecksum]
		public uint checksum;

		public Dictionary<GUID, CardAbilityData> byguid = new Dictionary<GUID, CardAbilityData>(); // used for serialization
		[NonSerialized]
		public Dictionary<string, CardAbilityData> byname; // name-based lookup

		[NonSerialized]
		public Dictionary<SCardAbilityCost, SCardAbilityCost> costmap = new Dictionary<SCardAbilityCost, SCardAbilityCost>();

		public CardAbilityData AttackHealthModifier { get; private set; }
		public CardAbilityData BlightModifier { get; private set; }
		public CardAbilityData SapModifier { get; private set; }
		public CardAbilityData Energy { get; private set; }
		[OmitFromChecksum]
		const string AwakenAbilityName = "Awaken";
		public CardAbilityData Awaken { get; private set; }
		public CardAbilityData Demise { get; private set; }
		public CardAbilityData DefyDeathActivate { get; private set; }
		public CardAbilityData TransformationMemento { get; private set; }
		public CardAbilityData Depletion { get; private set; }

		/////////////////////////////////

		public ISingleton Init() {
			return LoadFromResource();
		}

		public static CardAbilityDatabase LoadFromResource() {
			var db = Json.FromJsonResouceFile<CardAbilityDatabase>(filename, true, Json.OptionFlags.PerformVersioning);

			// Published as the pending instance before PostProcess, so lookups made while
			// post-processing can reach this database.
			setPendingInstance(db);
			db.PostProcess();
			// Runs only after post-processing, so user settings see resolved abilities.
			UserSettings.Init(db);
			return db;
		}

		/// <summary>
		/// Logs an error and returns null for unknown guids instead of throwing.
		/// </summary>
		public CardAbilityData GetCardAbilityData(GUID guid) {
			CardAbilityData cardAbility;
			if (byguid.TryGetValue(guid, out cardAbility)) {
				return cardAbility;
			}

			XDebug.LogError("CardAbilityDatabase: GUID[{0:X}] not found.", guid.value);

			return null;
		}


		void PostProcess() {
			var removeGuids = new List<GUID>();
			var keywordSorted = new List<CardAbilityData>();

			// Dictionary.Add throws on a duplicate ability name, so names must be unique across
			// the resource.
			byname = new Dictionary<string, CardAbilityData>();
			foreach (var item in byguid) {
				var ca = item.Value;
				byname.Add(item.Value.name, item.Value);
				ca.targetFlags.PostProcess();
				ca.globalTargetFlags.PostProcess();
				XDebug.Verify(!ca.globalTargetFlags.HasRedirectFlag, string.Format("Illegal redirect flag found in global target flags for ability={0} [{1}]", ca.name, ca.guid));
				// Abilities without effects are removed.
				if (ca.effects == null) {
					XDebug.LogWarning("CardAbility {0} (guid: {1}) missing effects.", ca.name, ca.guid);
					removeGuids.Add(item.Key);
				}
				else if (ca.effects[0] == null) {
					XDebug.LogWarning("CardAbility {0} (guid: {1}) effects[0] missing type.", ca.name, ca.guid);
					removeGuids.Add(item.Key);
				}
				else {
					// An untyped first effect takes its type from the ability name. If that also
					// fails, the ability is logged and removed without PostProcess.
					if (ca.effects[0].effectType == CardEffect.Type.None) {
						ca.effects[0].effectType = CardEffect.GetTypeFromName(ca.name);
						if (ca.effects[0].effectType == CardEffect.Type.None) {
							XDebug.LogError("Invalid CardEffect.Type for ability {0}.", ca.name);
							removeGuids.Add(item.Key);
							byname.Remove(ca.name);
							continue;
						}
					}

					ca.PostProcess(this);

					if (ca.keywordOrder > 0) {
						keywordSorted.Add(ca);
					}
				}
			}

			// These named abilities must exist; each lookup runs after every ability is
			// post-processed.
			XDebug.Verify((AttackHealthModifier = GetByName("AttackHealthModifier")) != null);

			XDebug.Verify((BlightModifier = GetByName("BlightModifier")) != null);

			XDebug.Verify((SapModifier = GetByName("HealthModifierSap")) != null);

			XDebug.Verify((Energy = GetByName("Energy")) != null);

			XDebug.Verify((Awaken = GetByName(AwakenAbilityName)) != null);

			XDebug.Verify((Demise = GetByName("Demise")) != null);

			XDebug.Verify((DefyDeathActivate = GetByName("DefyDeathPlayerActivate")) != null);

			XDebug.Verify((TransformationMemento = GetByName("TransformationMemento")) != null);

			XDebug.Verify((Depletion = GetByName("Depletion")) != null);


			// Removed abilities keep their byname entry, except one with no effect type, which
			// left it above; byguid drops them all.
			foreach (var guid in removeGuids) {
				byguid.Remove(guid);
			}

			// Keywords are registered in ascending keywordOrder; abilities with an order of 0 or
			// less are never registered. The sort is not stable, so equal orders register in no
			// fixed order.
			CardEffect.KeywordList.Clear();
			keywordSorted.Sort((CardAbilityData a, CardAbilityData b) => a.keywordOrder.CompareTo(b.keywordOrder));
			foreach (var ability in keywordSorted) {
				CardEffect.RegisterKeyword(ability.effects[0].effectType, ability);
			}

			// The checksum covers this database after removals, minus fields marked
			// OmitFromChecksum, so any change in the loaded data changes the crc.
			checksum = CRC32.AddObject(this, 0);
			XDebug.Log("CardAbilityDatabase count: {0}   crc: {1:x}", byguid.Count, checksum);
			GameDatabase.Backup(this, filename, checksum);
		}

		public CardAbilityData GetByName(string name) {
			// Null or empty names return null without logging.
			if ((name == null) || (name.Length == 0)) {
				return null;
			}

			CardAbilityData cardAbility;
			// A miss logs a warning and returns null.
			if (!byname.TryGetValue(name, out cardAbility)) {
				XDebug.LogWarning("CardAbilityDb name [{0}] not found.", name);
			}
			return cardAbility;
		}


		/// <summary>
		/// Returns the interned instance equal to key, or key itself when there is none. key is
		/// stored only when addIfNotFound is set.
		/// </summary>
		public SCardAbilityCost MapAbilityCost(SCardAbilityCost key, bool addIfNotFound = false) {
			if (key == null) {
				return null;
			}

			SCardAbilityCost val;
			if (costmap.TryGetValue(key, out val)) {
				return val;
			}

			if (addIfNotFound) {
				costmap.Add(key, key);
			}
			return key;
		}

	}

	public class FxResourceData {

		public string FxPath;
		public string CaldavoPath;

	}
}
