/*
 * Models one live instance of a card ability by pairing shared CardAbilityData, looked up by guid,
 * with per-instance state such as cost, values, flags, expiry, range, tag sets and stealth reveal
 * bits. Construction, or either deserialization path, fills targetsMin/targetsMax and the cached
 * trigger, target-flag and tag-checksum fields. Those caches must be rebuilt after any change to
 * values, persistWhileEval or the tag sets. Targeting runs through GetDirectedTarget, which
 * redirects a chosen target according to flags, and through CanTarget and
 * InternalIsTriggeredOnTarget, which validate it per effect. Activate walks the data's effects in
 * order and threads one value store through them, and ActivateWithFx runs each effect and
 * schedules its visual fx when the game is presenting.
 */
using BrisaTec.Util;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BrisaTec.Ccg {
	[Serializable]
	[DebuggerDisplay("{Data.name}")]
	public class SCardAbility {
		/// <summary>
		/// Key of the shared CardAbilityData. PostSerialize and OnAfterJsonDeserialize1Self resolve
		/// Data from it through CardAbilityDatabase; Data itself carries no serialization attribute
		/// and is rebuilt from this value.
		/// </summary>
		[SerializeToJson] private GUID guid;
		/// <summary>
		/// Card this ability belongs to. It is included in Checksum and printed by card name when
		/// CardDatabase knows it, but == and GetHashCode ignore it.
		/// </summary>
		[OmitIfDefault] [SerializeToJson] private GUID cardguid;
		/// <summary>
		/// Instance id. Only the full constructor sets it, since the shorter ones pass IID.Invalid,
		/// and it is left out of equality and Checksum.
		/// </summary>
		[OmitIfDefault] [SerializeToJson] private IID iid;
		/// <summary>
		/// Turn on which the ability was last used; it stays -1 until setUsedOnTurn is called. It
		/// is compared against sgame.Turn for once-per-turn abilities and is always folded into
		/// Checksum, even at -1, which casts to 0xFFFFFFFF.
		/// </summary>
		[OmitIfDefault] [SerializeToJson] private int UsedOnTurn = -1;
		/// <summary>
		/// May be null; HasCost, GetManaCost, Checksum and GetHashCode all treat null as no cost.
		/// Deserialization replaces it with the result of CardAbilityDatabase.MapAbilityCost.
		/// </summary>
		[SerializeToJson] private SCardAbilityCost cost;
		/// <summary>
		/// Indexed in step with Data.effects, one entry per effect; values[0] can also supply the
		/// target-count evaluators. The copy constructor shares this array unless Clone(true) is
		/// used.
		/// </summary>
		[SerializeToJson] private AbilityValue[] values;
		/// <summary>
		/// Combines the bits passed in by the creator, bits copied from CardAbilityData and local
		/// state bits such as Suppressed, Removed and FailedConditionEval. Several private
		/// recalculations rewrite specific bits of it.
		/// </summary>
		[OmitIfDefault] [SerializeToJson] private Flags flags;
		/// <summary>
		/// Entity the ability came from, or IID.Invalid when there is none; the
		/// TargetsAbilitySource redirect resolves it through sgame.GetEntity.
		/// </summary>
		[OmitIfDefault] [SerializeToJson] private IID source;
		/// <summary>
		/// Turn number written by SetExpiry. It starts at 0, and only positive values enter
		/// Checksum and Print.
		/// </summary>
		[OmitIfDefault] [SerializeToJson]
		private int expiry;
		/// <summary>
		/// Lane range. The constructor sets GlobalMaxRange for AbilitySourceRanged data and 0
		/// otherwise, and setRange can change it later; only positive values enter Checksum.
		/// </summary>
		[OmitIfDefault] [SerializeToJson]
		private int range;
		/// <summary>
		/// Union of the triggers of every cached value evaluator. calculateCachedValueTargetFlags
		/// only ORs into it, so the constructor seeds it empty first.
		/// </summary>
		[OmitIfDefault]
		public TriggerSet CachedTriggers;
		/// <summary>
		/// Union of the target flags of those same evaluators; it is reset to None on each
		/// recalculation.
		/// </summary>
		[OmitIfDefault]
		public TargetFlagSet CachedValueTargetFlags;
		/// <summary>
		/// Evaluator for the minimum target count, taken from Data or from values[0] when the data
		/// sets TargetsMinValue0. It is rebuilt on deserialization rather than read back.
		/// </summary>
		private IEval<long> targetsMin;
		/// <summary>
		/// Maximum-target-count evaluator, chosen the same way through TargetsMaxValue0.
		/// </summary>
		private IEval<long> targetsMax;
		/// <summary>
		/// Optional condition evaluator. Whether it is null drives the PersistWhileEval flag, and
		/// only its presence, not its content, enters Checksum.
		/// </summary>
		[SerializeToJson] private IEval<long> persistWhileEval;
		/// <summary>
		/// Trigger and target-flag caches of persistWhileEval, rebuilt by
		/// calculateCachedPersistWhile.
		/// </summary>
		private TriggerSet cachedPersistWhileTrigger;
		private TargetFlagSet cachedPersistWhileTargetFlags;
		/// <summary>
		/// Caches of Data.conditionEval. They keep their previous values when the data has no
		/// condition evaluator.
		/// </summary>
		private TriggerSet cachedConditionEvalTrigger;
		private TargetFlagSet cachedConditionEvalFlags;
		/// <summary>
		/// Each tag set has a cached checksum computed over its sorted tags, so insertion order has
		/// no effect. Every change to a set must be followed by the matching calculate call,
		/// because Checksum reads only the cached values.
		/// </summary>
		[SerializeToJson] private HashSet<string> tagRequirements;
		private uint tagRequirementsChecksum;
		[SerializeToJson] private HashSet<string> damageImmunityFromTags;
		private uint damageImmunityFromTagsChecksum;
		[SerializeToJson] private HashSet<string> allowClobberTags;
		private uint allowClobberTagsChecksum;
		/// <summary>
		/// Bit mask handed to the SPlayer reveal helpers; the default has all 32 bits set.
		/// </summary>
		[OmitIfDefault] public uint revealedStealth = 0xFFFFFFFF; // Which players has this ability being revealed?

		private static int fieldCount = BrisaTec.Util.Extensions.GetFieldCount(typeof(SCardAbility));

		public GUID CardGuid {
			get { return cardguid; }
		}

		public IID Iid {
			get { return iid; }
		}

		public CardAbilityData Data { get; private set; }

		public SCardAbilityCost Cost {
			get { return cost; }
		}

		public Flags AbilityFlags {
			get {
				return flags;
			}
		}

		public IID Source => source;
		public int Expiry => expiry;
		public int Range => range;
		public int usedOnTurn => this.UsedOnTurn;

		public IEval<long> TargetsMin {
			get { return targetsMin; }
		}

		public IEval<long> TargetsMax {
			get { return targetsMax; }
		}

		public AbilityValue[] Values {
			get { return values; }
		}

		public bool PersistOutOfPlay => (flags & Flags.PersistOutOfPlay) != 0;

		public bool SourceAbility => (flags & Flags.AbilitySource) != 0;

		public bool GrantToDead => (flags & Flags.GrantToDead) != 0;

		/// <summary>
		/// Reads Data without a null check, unlike DoesntBreakStealth below, so Data must already
		/// be resolved.
		/// </summary>
		public bool OncePerTurn => this.Data.OncePerTurn;

		public bool ExpiresWhenSourceLeaves => (this.flags & Flags.ExpiresWhenSourceLeaves) != 0;

		public bool IsHiddenFromPreviews => (this.flags & Flags.HideFromPreview) != 0;

		public bool IsExecuteImmediate => (this.flags & Flags.ExecuteImmediately) != 0;

		public bool DoesntBreakStealth => this.Data != null && this.Data.DoesntBreakStealth;

		public TriggerSet CachedPersistWhileTrigger {
			get {
				return cachedPersistWhileTrigger;
			}
		}

		public TargetFlagSet CachedPersistWhileTargetFlags {
			get {
				return cachedPersistWhileTargetFlags;
			}
		}

		public TriggerSet CachedConditionEvalTriggers {
			get {
				return cachedConditionEvalTrigger;
			}
		}

		public TargetFlagSet CachedConditionEvalTargetFlags {
			get {
				return cachedConditionEvalFlags;
			}
		}

		public System.Collections.Generic.IReadOnlyCollection<string> DamageImmunityFromTags {
			get { return this.damageImmunityFromTags; }
		}

		/// <summary>
		/// Assigning recomputes the cached trigger and target flags and sets or clears the
		/// PersistWhileEval bit to match whether the value is null.
		/// </summary>
		public IEval<long> PersistWhileEval {
			get {
				return persistWhileEval;
			}
			set {
				persistWhileEval = value;
				calculateCachedPersistWhile();
			}
		}

		public IReadOnlyCollection<string> AllowClobberTags {
			get {
				return allowClobberTags;
			}
		}

		public IReadOnlyCollection<string> TagRequirements {
			get {
				return tagRequirements;
			}
		}

		/// <summary>
		/// Creates the set on first use and then refreshes the cached checksum. The checksum is
		/// recomputed even when the tag was already present.
		/// </summary>
		public void AddDamageImmunityFromTag(string tag) {
			XHashSet.GetOrCreate(ref damageImmunityFromTags).Add(tag);
			calculateDamageImmunityFromTagsChecksum();
		}

		public void AddAllowClobberTag(string tag) {
			XHashSet.GetOrCreate(ref allowClobberTags).Add(tag);
			calculateAllowClobberTagsChecksum();
		}

		/// <summary>
		/// Copies the input into a fresh set, so later changes to the caller's collection are not
		/// seen. Null keeps the field null; an empty collection yields an empty set but, like null,
		/// clears IsTagRestrictedAbility.
		/// </summary>
		public void SetTagRequirements(System.Collections.Generic.IEnumerable<string> tagRequirements) {
			this.tagRequirements = (tagRequirements != null) ? new HashSet<string>(tagRequirements) : null;
			if (this.tagRequirements != null && this.tagRequirements.Count > 0) {
				this.flags |= Flags.IsTagRestrictedAbility;
			}
			else {
				this.flags &= ~Flags.IsTagRestrictedAbility;
			}

			calculateTagRequirementChecksum();
		}

		#region Construction/Serialization

		/// <summary>
		/// Leaves every field at its initializer. An instance made this way has no Data until
		/// PostSerialize or OnAfterJsonDeserialize1Self runs.
		/// </summary>
		private SCardAbility() {
		}

		/// <summary>
		/// Copies selected data flags into instance bits and fills all caches. abilityData and
		/// values must be non-null, since both are dereferenced.
		/// </summary>
		public SCardAbility(CardAbilityData abilityData, GUID cardguid, SCardAbilityCost cost, Flags flags, AbilityValue[] values, IID source, IID iid, uint revealed) {
			guid = abilityData.guid;
			Data = abilityData;
			this.cardguid = cardguid;
			this.iid = iid;
			this.cost = cost;

			this.flags = flags;
			this.values = values;
			this.source = source;
			// Range and expiry start at 0 and UsedOnTurn at -1 whatever the caller passes; only
			// the AbilitySourceRanged branch below sets a range.
			this.range = 0;
			this.expiry = 0;
			this.UsedOnTurn = -1;
			this.revealedStealth = revealed;

			targetsMin = abilityData.TargetsMin;
			targetsMax = abilityData.TargetsMax;

			// When the data asks for it, the first value's evaluator replaces the data's
			// target-count evaluator. For example, with TargetsMaxValue0 and values[0] evaluating
			// to 2, at most two targets are allowed. An empty values array keeps the data's
			// evaluator.
			if ((abilityData.abilityFlags & CardAbilityData.Flags.TargetsMinValue0) != 0 && values.Length > 0) {
				targetsMin = values[0].EvalLong;
			}

			if ((abilityData.abilityFlags & CardAbilityData.Flags.TargetsMaxValue0) != 0 && values.Length > 0) {
				targetsMax = values[0].EvalLong;
			}

			// These branches only set bits, so a bit the caller passed in stays set even when the
			// data lacks it.
			if ((abilityData.abilityFlags & CardAbilityData.Flags.AbilitySource) != 0) {
				this.flags |= Flags.AbilitySource;
			}

			if ((abilityData.abilityFlags & CardAbilityData.Flags.AbilitySourceRanged) != 0) {
				this.flags |= Flags.AbilitySourceRanged;
				this.range = abilityData.GlobalMaxRange;
			}

			if ((abilityData.abilityFlags & CardAbilityData.Flags.AbilitySourceUnoccupied) != 0) {
				this.flags |= Flags.AbilitySourceUnoccupied;
			}

			// The data's persist evaluator is shared, not copied; calculateCachedPersistWhile
			// below sets the bit again anyway.
			if (abilityData.PersistWhileEval != null) {
				persistWhileEval = abilityData.PersistWhileEval;
				this.flags |= Flags.PersistWhileEval;
			}

			//Hidden abilities are still targetable, but should not
			//show up in the preview message
			if ((abilityData.abilityFlags & CardAbilityData.Flags.HideFromPreview) != 0) {
				this.flags |= Flags.HideFromPreview;
			}

			if ((abilityData.abilityFlags & CardAbilityData.Flags.ExecuteImmediately) != 0) {
				this.flags |= Flags.ExecuteImmediately;
			}

			// CachedTriggers must be empty before calculateCachedValueTargetFlags, which only ORs
			// into it. calculateCachedConditionEval reads Data, which was assigned above.
			this.CachedTriggers = new TriggerSet();
			this.calculateCachedValueTargetFlags();
			this.calculateCachedPersistWhile();
			this.calculateCachedConditionEval();

			// A null set and an empty set both hash to 0, so these zero checksums match the null
			// sets; damageImmunityFromTags keeps its null default the same way.
			this.tagRequirements = null;
			this.tagRequirementsChecksum = 0;

			this.allowClobberTags = null;
			this.allowClobberTagsChecksum = 0;
		}

		/// <summary>
		/// The shorter constructors forward with no cost and with IID.Invalid for both source and
		/// iid.
		/// </summary>
		public SCardAbility(CardAbilityData abilityData, GUID cardguid, Flags flags, AbilityValue[] values, uint steathRevealed)
			: this(abilityData, cardguid, null, flags, values, steathRevealed) {
		}

		public SCardAbility(CardAbilityData abilityData, GUID cardguid, SCardAbilityCost cost, Flags flags, AbilityValue[] values, uint stealthRevealed)
			: this(abilityData, cardguid, cost, flags, values, IID.Invalid, IID.Invalid, stealthRevealed) {
		}

		/// <summary>
		/// Member-wise copy. values, cost, the evaluators and the tag sets are shared by reference
		/// with other, and the cached checksums are copied rather than recomputed.
		/// </summary>
		public SCardAbility(SCardAbility other) {
			this.guid = other.guid;
			this.cardguid = other.cardguid;
			this.iid = other.iid;
			this.Data = other.Data;
			this.cost = other.cost;
			this.values = other.values;
			this.flags = other.flags;
			this.source = other.source;
			this.expiry = other.expiry;
			this.range = other.range;
			this.UsedOnTurn = other.UsedOnTurn;
			this.CachedTriggers = other.CachedTriggers;
			this.CachedValueTargetFlags = other.CachedValueTargetFlags;
			this.targetsMin = other.targetsMin;
			this.targetsMax = other.targetsMax;

			this.persistWhileEval = other.persistWhileEval;
			this.cachedPersistWhileTrigger = other.cachedPersistWhileTrigger;
			this.cachedPersistWhileTargetFlags = other.cachedPersistWhileTargetFlags;

			this.cachedConditionEvalTrigger = other.cachedConditionEvalTrigger;
			this.cachedConditionEvalFlags = other.cachedConditionEvalFlags;

			this.tagRequirements = other.tagRequirements;
			this.tagRequirementsChecksum = other.tagRequirementsChecksum;

			this.damageImmunityFromTags = other.damageImmunityFromTags;
			this.damageImmunityFromTagsChecksum = other.damageImmunityFromTagsChecksum;

			this.allowClobberTags = other.allowClobberTags;
			this.allowClobberTagsChecksum = other.allowClobberTagsChecksum;

			this.revealedStealth = other.revealedStealth;
		}

		/// <summary>
		/// With cloneValues the array itself is copied by Array.Clone, a shallow copy, so the clone
		/// can reassign slots without touching the original's array.
		/// </summary>
		public SCardAbility Clone(bool cloneValues = false) {
			SCardAbility clone = new SCardAbility(this);
			if (cloneValues) {
				clone.values = clone.values == null ? null : (AbilityValue[])clone.values.Clone();
			}

			return clone;
		}

		/// <summary>
		/// Single-step rebuild after deserialization. It resolves Data from guid, maps cost,
		/// reselects the target-count evaluators, then refreshes every cache and checksum. It
		/// returns false, with nothing after the lookup rebuilt, when the database has no data for
		/// guid.
		/// </summary>
		public bool PostSerialize() {
			Data = CardAbilityDatabase.Instance.GetCardAbilityData(guid);
			if (!XDebug.Verify(Data != null, string.Format("Card ability deserialization, unable to get data for card ability guid={0};", guid))) {
				return false;
			}

			// The second argument is true here and false in OnAfterJsonDeserialize1Self; this is
			// the only difference between the two paths in the mapping step.
			cost = CardAbilityDatabase.Instance.MapAbilityCost(cost, true);
			targetsMin = Data.TargetsMin;
			targetsMax = Data.TargetsMax;
			if ((Data.abilityFlags & CardAbilityData.Flags.TargetsMinValue0) != 0 && values.Length > 0) {
				targetsMin = values[0].EvalLong;
			}

			if ((Data.abilityFlags & CardAbilityData.Flags.TargetsMaxValue0) != 0 && values.Length > 0) {
				targetsMax = values[0].EvalLong;
			}

			// The caches depend on Data and values resolved above, so they must come last.
			calculateDamageImmunityFromTagsChecksum();
			calculateAllowClobberTagsChecksum();
			this.calculateCachedValueTargetFlags();
			this.calculateCachedPersistWhile();
			this.calculateCachedConditionEval();
			this.calculateTagRequirementChecksum();

			return true;
		}

		/// <summary>
		/// First of two JSON steps: it resolves Data, cost and the target-count evaluators only.
		/// The caches wait for OnAfterJsonDeserialize2Post, which fails if this step did not set
		/// Data.
		/// </summary>
		public bool OnAfterJsonDeserialize1Self() {
			Data = CardAbilityDatabase.Instance.GetCardAbilityData(guid);
			if (!XDebug.Verify(Data != null, string.Format("Card ability deserialization, unable to get data for card ability guid={0};", guid))) {
				return false;
			}

			cost = CardAbilityDatabase.Instance.MapAbilityCost(cost, false);

			targetsMin = Data.TargetsMin;
			targetsMax = Data.TargetsMax;
			if ((Data.abilityFlags & CardAbilityData.Flags.TargetsMinValue0) != 0 && values.Length > 0) {
				targetsMin = values[0].EvalLong;
			}

			if ((Data.abilityFlags & CardAbilityData.Flags.TargetsMaxValue0) != 0 && values.Length > 0) {
				targetsMax = values[0].EvalLong;
			}

			return true;
		}

		public bool OnAfterJsonDeserialize2Post() {
			if (!XDebug.Verify(Data != null)) {
				return false;
			}

			// Same cache and checksum rebuild as at the end of PostSerialize.
			calculateDamageImmunityFromTagsChecksum();
			calculateAllowClobberTagsChecksum();
			this.calculateCachedValueTargetFlags();
			this.calculateCachedPersistWhile();
			this.calculateCachedConditionEval();
			this.calculateTagRequirementChecksum();

			return true;
		}

		#endregion Construction/Serialization

		#region Flag Helpers

		/// <summary>
		/// False both for a null cost and for a cost object that reports none.
		/// </summary>
		public bool HasCost => cost != null && cost.HasCost;

		public bool IsSuppressed {
			get {
				return (this.flags & (Flags.SuppressedSourceAbility | Flags.Suppressed)) != 0;
			}
		}

		/// <summary>
		/// Alive means none of the four blocking bits is set, so a suppressed ability is never
		/// alive.
		/// </summary>
		public bool IsAlive {
			get {
				return (this.flags & (Flags.FailedConditionEval | Flags.SuppressedSourceAbility | Flags.Suppressed | Flags.Removed)) == 0;
			}
		}

		/// <summary>
		/// Suppression masks removal: when Removed and Suppressed are both set this reports false,
		/// yet IsAlive is still false.
		/// </summary>
		public bool IsRemoved {
			get {
				return (this.flags & Flags.Removed) != 0 && (this.flags & (Flags.SuppressedSourceAbility | Flags.Suppressed)) == 0;
			}
		}

		public bool IsFailedConditionEval {
			get {
				return (this.flags & Flags.FailedConditionEval) != 0;
			}
		}

		public bool IsConditionEvalAffectedByChangeController {
			get {
				return (this.flags & Flags.IsConditionEvalAffectedByChangeController) != 0;
			}
		}

		/// <summary>
		/// IsBaseAbility and IsNonBase are exact complements over the NonBaseAbility bit.
		/// </summary>
		public bool IsBaseAbility {
			get {
				return (flags & Flags.NonBaseAbility) == 0;
			}
		}

		public bool IsNonBase {
			get {
				return (flags & Flags.NonBaseAbility) != 0;
			}
		}

		/// <summary>
		/// Reads Data's own source classification, not the AbilitySource instance bit tested by
		/// SourceAbility; it is false when Data is unresolved.
		/// </summary>
		public bool IsSourceAbility {
			get {
				if (Data == null) {
					return false;
				}
				return Data.IsSourceAbility;
			}
		}

		/// <summary>
		/// Indexes the mana array by the enum's integer value. A missing cost, a missing array or
		/// an index out of range yields 0, for example an array of length 3 asked for mana type 5.
		/// </summary>
		public int GetManaCost(ManaType manaType) {
			if (cost == null || cost.costMana == null || !cost.costMana.IsValidIdx((int)manaType)) {
				return 0;
			}
			return cost.costMana[(int)manaType];
		}

		/// <summary>
		/// Value equality over Data (by reference), cost, flags, each value, source, expiry,
		/// UsedOnTurn and revealedStealth. guid, cardguid, iid, range, the evaluators and the tag
		/// sets are not compared. Values must be non-null once both operands are non-null.
		/// </summary>
		public static bool operator ==(SCardAbility a, SCardAbility b) {
			// Covers both-null and same-instance; the object casts below avoid recursing into this
			// operator.
			if (System.Object.ReferenceEquals(a, b)) {
				return true;
			}

			if (((object)a == null) || ((object)b == null)) {
				return false;
			}

			if (a.Data != b.Data || a.cost != b.cost || a.flags != b.flags) {
				return false;
			}

			if (a.Values.Length != b.Values.Length) {
				return false;
			}

			for (int i = 0; i < a.Values.Length; ++i) {
				if (a.Values[i] != b.Values[i]) {
					return false;
				}
			}

			if (a.source != b.source || a.expiry != b.expiry || a.UsedOnTurn != b.UsedOnTurn) {
				return false;
			}

			if (a.revealedStealth != b.revealedStealth) {
				return false;
			}

			return true;
		}

		public static bool operator !=(SCardAbility a, SCardAbility b) {
			return !(a == b);
		}

		public bool Equals(SCardAbility obj) {
			return this == obj;
		}

		public override bool Equals(object obj) {
			if (!(obj is SCardAbility)) {
				return false;
			}

			return this == (SCardAbility)obj;
		}

		/// <summary>
		/// Hashes only Data.guid, cost, values and flags, all of which == also compares. Instances
		/// equal under == therefore hash alike, provided those parts hash consistently. Data and
		/// Values must be non-null.
		/// </summary>
		public override int GetHashCode() {
			int hash = 0;
			hash = Algorithm.HashCombine(hash, Data.guid.GetHashCode());

			if (cost != null) {
				hash = Algorithm.HashCombine(hash, cost.GetHashCode());
			}

			for (int i = 0; i < Values.Length; ++i) {
				hash = Algorithm.HashCombine(hash, Values[i].GetHashCode());
			}

			hash = Algorithm.HashCombine(hash, (int)flags);

			return hash;
		}
		#endregion Misc

		#region Internal "setter"
		/// <summary>
		/// Raw writes that refresh no caches. Bits such as PersistWhileEval or
		/// IsConditionEvalAffectedByChangeController are overwritten by the next recalculation.
		/// </summary>
		internal void setFlag(Flags flags) {
			this.flags |= flags;
		}
		internal void clearFlag(Flags flags) {
			this.flags &= ~flags;
		}
		internal void setExpiry(int expiry) {
			this.expiry = expiry;
		}
		internal void setRange(int range) {
			this.range = range;
		}
		internal void setUsedOnTurn(int turn) {
			this.UsedOnTurn = turn;
		}

		#endregion

		/// <summary>
		/// Stores the turn number at which the ability ends. Only the two phase bits decide whether
		/// anything is written; with neither bit set, expiry keeps its value.
		/// </summary>
		public void SetExpiry(SGame sgame, int effectControllerIndex, int targetControllerIndex) {
			if ((flags & Flags.ExpireAtPhaseMask) == 0) {
				//this ability does not expire
				return;
			}

			// End of turn resolves to the target controller's next turn, the turn after the
			// current one, or the current turn. For example, ExpiresAtEndOfTurn with
			// ExpiresNextTurn on turn 4 gives expiry 5. End of turn wins when both phase bits are
			// set.
			if ((flags & SCardAbility.Flags.ExpiresAtEndOfTurn) != 0) {
				//Expires at the end of the turn
				if ((flags & SCardAbility.Flags.ExpiresTargetNextTurn) != 0) {
					expiry = sgame.GetNextTurn(targetControllerIndex);
				}
				else if ((flags & SCardAbility.Flags.ExpiresNextTurn) != 0) {
					expiry = sgame.Turn + 1;
				}
				else {
					expiry = sgame.Turn;
				}
				return;
			}

			//Expires at the beginning of the turn
			if ((flags & SCardAbility.Flags.ExpiresAtBeginningOfTurn) != 0) {
				if ((flags & SCardAbility.Flags.ExpiresTargetNextTurn) != 0) {
					expiry = sgame.GetNextTurn(targetControllerIndex);
				}
				else if ((flags & SCardAbility.Flags.ExpiresNextTurn) != 0) {
					expiry = sgame.GetNextTurn(effectControllerIndex);
				}
				else {
					expiry = sgame.GetNextTurn(effectControllerIndex);
				}
				return;
			}
		}

		/// <summary>
		/// Reveal state is a per-player bit mask that these helpers update through SPlayer. The
		/// team variant applies the whole mask sgame returns for the player's team.
		/// </summary>
		public void SetRevealed(int playerIndex, bool reveal = true) {
			revealedStealth = SPlayer.Reveal(revealedStealth, playerIndex, reveal);
		}
		public void SetRevealedToTeam(SGame sgame, int playerIndex, bool reveal = true) {
			revealedStealth = SPlayer.RevealMask(revealedStealth, sgame.TeamRevealMask(playerIndex), reveal);
		}
		/// <summary>
		/// Replaces the mask outright with the game's all-players value instead of OR-ing into it.
		/// </summary>
		public void SetRevealedAll(SGame sgame) {
			revealedStealth = sgame.AllPlayersRevealedFlags;
		}
		public bool IsRevealed(int playerIndex) {
			return SPlayer.IsRevealed(revealedStealth, playerIndex);
		}

		/// <summary>
		/// Folds every cache-backed effect of this ability into effectCache at each effect's
		/// CacheIndex. context.Ability is swapped to this ability for the evaluation and restored
		/// after the loop, so value evaluators see the ability being cached.
		/// </summary>
		public void EffectsCacheAdd(ref SActivationContext context, ref int[] effectCache, bool AllowStacking) {
			if (!XDebug.Verify(Data != null && Data.effects != null)) {
				return;
			}
			SCardAbility oldAbility = context.Ability;
			context.Ability = this;
			for (int effectIndex = 0; effectIndex < Data.effects.Length; ++effectIndex) {
				if (Data.effects[effectIndex] != null && Data.effects[effectIndex].Effect != null && Data.effects[effectIndex].Effect.HasEffectCache) {
					// The stacking check only logs; execution continues either way.
					XDebug.Verify(AllowStacking || (Data.abilityFlags & CardAbilityData.Flags.StacksWithSelf) == 0, "Ability:{0}", Data.name);
					// The array is created from defaults only on the first cache-backed effect, so
					// a caller that passes null gets null back when no effect uses the cache.
					if (effectCache == null) {
						effectCache = CardEffect.EffectCacheDefaults.GetValues();
					}
					int index = (int)Data.effects[effectIndex].Effect.CacheIndex;
					int absMax = Data.effects[effectIndex].Effect.CacheAbsMaxValue;
					int value = Values[effectIndex].EvaluateInteger(ref context);
					// Clamps to the effect's symmetric limit before combining; for example, absMax
					// 10 turns 15 into 10 and -12 into -10.
					value = XMath.Clamp(value, -absMax, absMax);
					if (XDebug.Verify(effectIndex < Values.Length)) {
						// Sum adds. Min and Max keep the smaller or larger of the stored and new
						// value, so with 5 stored and 3 evaluated, Min keeps 3 and Max keeps 5.
						// Other operations leave the slot untouched.
						switch (Data.effects[effectIndex].Effect.CacheOperation) {
							case CardEffect.EffectCacheOperation.Sum:
							effectCache[index] += value; break;
							case CardEffect.EffectCacheOperation.Min:
							effectCache[index] = XMath.Min(value, effectCache[index]); break;
							case CardEffect.EffectCacheOperation.Max:
							effectCache[index] = XMath.Max(value, effectCache[index]); break;
							default: break;
						}
					}
				}
			}
			context.Ability = oldAbility;
		}

		/// <summary>
		/// Folds the ability's state into a running CRC32. Print adds the same fields in the same
		/// order and verifies that its total matches, so any change here must be mirrored there.
		/// guid, iid and source are not included.
		/// </summary>
		public uint Checksum(uint crc, ChecksumFlags checksumFlags = 0) {
			//guid does not have a checksum
			crc = CRC32.Add(Data.guid, crc);
			crc = CRC32.Add(cardguid, crc);
			if (cost != null) {
				crc = cost.Checksum(crc, checksumFlags);
			}

			if (values != null) {
				foreach (AbilityValue abilityValue in values) {
					crc = abilityValue.Checksum(crc, checksumFlags);
				}
			}

			// Zero flags, non-positive expiry and non-positive range add nothing, so those states
			// checksum as if the field were absent.
			if (flags != 0) {
				crc = CRC32.Add((uint)flags, crc);
			}

			if (expiry > 0) {
				crc = CRC32.Add((uint)expiry, crc);
			}

			if (range > 0) {
				crc = CRC32.Add((uint)range, crc);
			}

			crc = CRC32.Add((uint)UsedOnTurn, crc);

			// Only the presence of the persist evaluator counts. The tag sets contribute their
			// cached checksums, which must be current.
			crc = CRC32.Add(persistWhileEval != null, crc);
			crc = CRC32.Add(damageImmunityFromTagsChecksum, crc);
			crc = CRC32.Add(allowClobberTagsChecksum, crc);
			crc = CRC32.Add(tagRequirementsChecksum, crc);

			crc = CRC32.Add(revealedStealth, crc);

			return crc;
		}

		/// <summary>
		/// Writes one line per field with the running CRC after adding that field, so two dumps can
		/// be compared line by line. It returns the same total as Checksum(cur) and verifies that
		/// it does.
		/// </summary>
		public uint Print(StringBuilder strb, uint cur, ChecksumFlags checksumFlags) {
			uint crc = cur;
			strb.AppendFormat("name: {0} [{1:x}]\n", Data.name, crc = CRC32.Add(Data.guid, crc));
			// The card name is looked up only for readability; the CRC still uses the guid.
			CardData cardData = cardguid != GUID.Invalid ? CardDatabase.Instance.GetCardData(cardguid) : null;
			string name = cardData != null ? cardData.name : cardguid.ToString();
			strb.AppendFormat("cardguid: {0} [{1:x}]\n", name, crc = CRC32.Add(cardguid, crc));
			if (cost != null) {
				crc = cost.Print(strb, crc, checksumFlags);
			}

			foreach (AbilityValue abilityValue in values) {
				string valueStr = abilityValue.ToString() ?? "(null)";
				strb.AppendFormat("value: {0} [{1:x}]\n", valueStr,
				                  crc = abilityValue.Checksum(crc, checksumFlags));
			}

			if (flags != 0) {
				strb.AppendFormat("flags: {0} [{1:x}]\n", flags, crc = CRC32.Add((uint)flags, crc));
			}

			// source is printed with the current CRC but not added to it, matching Checksum, which
			// leaves it out.
			if (source != IID.Invalid) {
				strb.AppendFormat("source: {0} [{1:x}]\n", source.value, crc);
			}

			if (expiry > 0) {
				strb.AppendFormat("expiry: {0} [{1:x}]\n", expiry, crc = CRC32.Add((uint)expiry, crc));
			}

			if (range > 0) {
				strb.AppendFormat("range: {0} [{1:x}]\n", range, crc = CRC32.Add((uint)range, crc));
			}

			strb.AppendFormat("UsedOnTurn: {0} [{1:x}]\n", UsedOnTurn, crc = CRC32.Add((uint)UsedOnTurn, crc));
			strb.AppendFormat("PersistWhileEval: {0} [{1:x}]\n", persistWhileEval,
				crc = CRC32.Add(persistWhileEval != null, crc));

			// Tags are sorted so the printed order matches the order calculateHashSetChecksum
			// hashed them in; a null set prints as empty.
			var sortedDamageImmunityTags = new List<string>(damageImmunityFromTags ?? new HashSet<string>());
			sortedDamageImmunityTags.Sort();
			strb.AppendFormat(
				"DamageImmunityFromTags [{1}]: {0} [{2:x}]\n",
				damageImmunityFromTagsChecksum,
				string.Join(",", sortedDamageImmunityTags.ToArray()),
				crc = CRC32.Add(damageImmunityFromTagsChecksum, crc)
			);

			var sortedClobberTags = new List<string>(allowClobberTags ?? new HashSet<string>());
			sortedClobberTags.Sort();
			strb.AppendFormat(
				"AllowClobberTags [{1}]: {0} [{2:x}]\n",
				allowClobberTagsChecksum,
				string.Join(",", sortedClobberTags.ToArray()),
				crc = CRC32.Add(allowClobberTagsChecksum, crc)
			);

			var sortedTagRequirements = new List<string>(tagRequirements ?? new HashSet<string>());
			sortedTagRequirements.Sort();
			strb.AppendFormat(
				"TagRequirements [{1}]: {0} [{2:x}]\n",
				tagRequirementsChecksum,
				string.Join(",", sortedTagRequirements.ToArray()),
				crc = CRC32.Add(tagRequirementsChecksum, crc)
			);

			strb.AppendFormat("revealed: {0} [{1:x}]\n", revealedStealth, crc = CRC32.Add(revealedStealth, crc));

			XDebug.Verify(crc == Checksum(cur, checksumFlags));
			return crc;
		}

		/// <summary>
		/// Pretty printed copy &amp; paste view of this CardAbility
		/// </summary>
		public override string ToString() {
			// Null Data and null values print as (null) instead of throwing, so this also works on
			// instances whose Data is not yet resolved.
			string dataName = "(null)";
			GUID dataGuid = GUID.Invalid;
			CardAbilityData data = Data;
			if (data != null) {
				dataName = data.name;
				dataGuid = data.guid;
			}

			string valuesString = "(null)";
			if (values != null) {
				string[] valuesArray = new string[values.Length];
				for (int i = 0; i < values.Length; i++) {
					valuesArray[i] = values[i].ToString();
				}

				valuesString = string.Join(",", valuesArray);
			}

			return $"SCardAbility({dataName}[{dataGuid}], values: [{valuesString}])";
		}

		#region Private

		private void calculateDamageImmunityFromTagsChecksum() {
			calculateHashSetChecksum(this.damageImmunityFromTags, out damageImmunityFromTagsChecksum);
		}

		private void calculateAllowClobberTagsChecksum() {
			calculateHashSetChecksum(this.allowClobberTags, out allowClobberTagsChecksum);
		}

		/// <summary>
		/// Resets the target flags but not CachedTriggers, then ORs in the dependencies of each
		/// value index. Indexes without a cache-backed effect or an evaluator contribute nothing.
		/// </summary>
		private void calculateCachedValueTargetFlags() {
			this.CachedValueTargetFlags = TargetFlagPreset.None;
			if (this.values != null) {
				for (int valueIndex = 0; valueIndex < this.values.Length; ++valueIndex) {
					TriggerSet triggers;
					TargetFlagSet targetFlags;
					GetCachedValueEvalDependencies(
						this.Data, this.values, valueIndex, out triggers, out targetFlags
					);
					this.CachedTriggers |= triggers;
					this.CachedValueTargetFlags |= targetFlags;
				}
			}
		}

		/// <summary>
		/// Recomputes from scratch and keeps the PersistWhileEval bit equal to whether an evaluator
		/// exists, so clearing the evaluator also clears the bit.
		/// </summary>
		private void calculateCachedPersistWhile() {
			this.cachedPersistWhileTrigger = TriggerSet.None;
			this.cachedPersistWhileTargetFlags = TargetFlagPreset.None;
			if (this.persistWhileEval != null) {
				this.flags |= Flags.PersistWhileEval;
				this.cachedPersistWhileTrigger |= this.persistWhileEval.TriggerFlags;
				this.cachedPersistWhileTargetFlags |= this.persistWhileEval.TargetFlags;
			}
			else {
				this.flags &= ~(Flags.PersistWhileEval);
			}
		}

		/// <summary>
		/// Requires Data. Without a condition evaluator the two caches keep their old values, while
		/// the change-controller bit always mirrors the data.
		/// </summary>
		private void calculateCachedConditionEval() {
			if (this.Data.conditionEval != null) {
				this.cachedConditionEvalTrigger = this.Data.conditionEval.TriggerFlags;
				this.cachedConditionEvalFlags = this.Data.conditionEval.TargetFlags;
			}

			if (this.Data.IsConditionEvalAffectedByChangeController) {
				this.flags |= Flags.IsConditionEvalAffectedByChangeController;
			}
			else {
				this.flags &= ~(Flags.IsConditionEvalAffectedByChangeController);
			}
		}

		private void calculateTagRequirementChecksum() {
			calculateHashSetChecksum(this.tagRequirements, out tagRequirementsChecksum);
		}

		/// <summary>
		/// Sorts a copy first, so sets with the same tags give the same checksum whatever their
		/// insertion order: {b, a} and {a, b} both hash a, then b. Null and empty sets both give 0.
		/// </summary>
		private void calculateHashSetChecksum(HashSet<string> set, out uint checksum) {
			checksum = 0;
			if (set != null) {
				List<string> listSet = new List<string>(set);
				listSet.Sort();
				foreach (string tag in listSet) {
					checksum = CRC32.Add(tag, checksum);
				}
			}
		}

		#endregion

		#region Targeting

		/// <summary>
		/// Determines the range of lanes that can be validly targeted for a given <paramref name="splayer"/>
		/// given a <paramref name="targetLane"/> and <paramref name="range"/>.
		///
		/// Note that global effects are indicated with a <paramref name="range"/> of -1, i.e. 'All' or
		/// 'All allied' etc.; they target all non unoccuped lanes on the given team.
		/// </summary>
		/// <param name="splayer">Player whose team the lanes should be in.</param>
		/// <param name="targetLane">Lane where the ability should be activating in.</param>
		/// <param name="range">Range of the effect in lanes, -1 for global.</param>
		/// <param name="start">Resulting left edge of the range of valid lanes to target.</param>
		/// <param name="end">Resulting end edge of the range of valid lanes to target (non-inclusive).</param>
		/// <returns>True, if the range could be successfully calculated.</returns>
		public static bool GetRange(SPlayer splayer, int targetLane, int range, out int start, out int end) {
			// The lane bounds come from the player, so the window is clipped to that player's own
			// lanes.
			int minLaneIndex, maxLaneIndex;
			splayer.GetLaneIndexes(out minLaneIndex, out maxLaneIndex);

			// A global range covers the whole span; for example, lanes 0 to 5 give start 0 and end
			// 6.
			if (range == -1) {
				start = minLaneIndex;
				end = maxLaneIndex + 1;
			}
			else {
				// A ranged effect needs a lane; without one, start and end are -1 and the result
				// is false.
				if (targetLane == -1) {
					start = -1;
					end = -1;
					return false;
				}
				// Takes a window of range lanes on each side, clipped to the bounds. For example,
				// targetLane 3 with range 1 over lanes 0 to 5 gives start 2 and end 5, that is
				// lanes 2 to 4, while targetLane 0 gives start 0 and end 2.
				start = XMath.Max(targetLane - range, minLaneIndex);
				end = XMath.Min(targetLane + range + 1, maxLaneIndex + 1);
			}
			return true;
		}

		/// <summary>
		/// Same calculation, but the span runs from 0 to team.lanes.Count. For example, 4 lanes
		/// with targetLane 3 and range 2 give start 1 and end 4.
		/// </summary>
		public static bool GetRange(STeam team, int targetLane, int range, out int start, out int end) {
			if (range == -1) {
				start = 0;
				end = team.lanes.Count;
			}
			else {
				if (targetLane == -1) {
					start = -1;
					end = -1;

					return false;
				}
				start = XMath.Max(targetLane - range, 0);
				end = XMath.Min(targetLane + range + 1, team.lanes.Count);
			}
			return true;
		}

		/// <summary>
		/// Applies lane restrictions to target, such that, if the target is a creature,
		/// pason, whatever, it is always either a valid target (hopefully) or NullSEntity.Instance.
		///
		/// Also, this re-calculates the relation of the target to the activator according
		/// to the flags.  (i.e. if the ability target flags specify that the lane should contain,
		/// say, an ally creature, it will replace the target, if valid, with the ally creature in
		/// that lane, even if the original target was an opposing creature in the same lane).
		/// </summary>
		/// <returns><c>true</c>, if directed target was gotten, <c>false</c> otherwise.</returns>
		/// <param name="context"></param>
		/// <param name="abilityTargetFlags">Ability target flags.</param>
		/// <param name="effectTargetFlags">Effect target flags.</param>
		/// <param name="directedTarget"></param>
		/// <param name="lane"></param>
		public static bool GetDirectedTarget(ref SActivationContext context, TargetFlagSet abilityTargetFlags, TargetFlagSet effectTargetFlags, HashSet<string> effectTargetTags, IEval<long> evalCondition, ref ISEntity directedTarget, out int lane) {
			ISEntity target = directedTarget; //Save the original target.
			// lane defaults to the context's destination lane and is overwritten only by the
			// redirect branches below.
			lane = context.dstLane;
			if (!XDebug.Verify(directedTarget != null)) {
				return false;
			}

			//First determine whether to use the effect target flags or not:
			if (effectTargetFlags.InheritsTargetFromAbility) {
				effectTargetFlags = abilityTargetFlags;
			}

			//No flags?
			if (!effectTargetFlags.HasAnyFlags()) {
				//Assume targeting nothing.
				directedTarget = NullSEntity.Instance;
				context.relation = Relation.Invalid;
				lane = -1;
			}
			else if (effectTargetFlags.TargetsEffectController) {
				if (context.ActingPlayer != null) {
					directedTarget = context.ActingPlayer;
					context.relation = Relation.Owner;
					lane = -1;
				}
			}
			else if (effectTargetFlags.TargetsOpposingPlayer) {
				directedTarget =
					context.sgame.GetPlayer(context.sgame.GetOppositePlayerIndex(context.sactor.GetPlayerIdx(context.sgame)));
				context.relation = Relation.Opponent;
				lane = -1;
			}
			else if (effectTargetFlags.TargetsActivator) {
				// Rejects when the flags do not allow the activator's own type, leaving
				// directedTarget untouched.
				if (!effectTargetFlags.IsValidActivatorTarget(context.sactor.ActionTargetType)) {
					return false;
				}
				directedTarget = context.sactor;
				context.relation = Relation.Owner;
				lane = context.srcLane;
			}
			else if (effectTargetFlags.TargetsAbilitySource) {
				// The relation is recomputed from the actor's player to the source's player, and
				// the lane becomes the source's lane.
				if (context.Ability == null || !context.Ability.Source.IsValid) {
					return false; // invalid ability
				}

				ISEntity source = context.sgame.GetEntity(context.Ability.Source);
				if (source == null || source == NullSEntity.Instance) {
					return false; // cannot find source
				}

				directedTarget = source;
				context.relation = context.sgame.GetRelation(
					context.sactor.GetPlayerIdx(context.sgame),
					directedTarget.GetPlayerIdx(context.sgame));
				lane = directedTarget.Lane;
			}
			else if (effectTargetFlags.TargetsTargetController && target.ActionTargetType != ActionTarget.Type.None) {
				directedTarget = context.sgame.GetPlayer(target.GetPlayerIdx(context.sgame));
				context.relation = context.sgame.GetRelation(
					context.sactor.GetPlayerIdx(context.sgame),
					directedTarget.GetPlayerIdx(context.sgame));
				lane = -1;
			}

			else if (effectTargetFlags.TargetsOpposingController && target.ActionTargetType != ActionTarget.Type.None) {
				directedTarget = context.sgame.GetPlayer(
					context.sgame.GetOppositePlayerIndex(target.GetPlayerIdx(context.sgame)));
				context.relation = context.sgame.GetRelation(
					context.sactor.GetPlayerIdx(context.sgame),
					directedTarget.GetPlayerIdx(context.sgame));
				lane = -1;
			}

			// The lane redirects run after the player redirects and override them: the target
			// becomes whatever entity the team holds in the chosen lane. The activator-lane case
			// fixes the relation as Owner, while the target-lane case recomputes it.
			if (effectTargetFlags.TargetsActivatorLane) {
				//Effect targets the same lane that the (creature, spell, lanechant) activator is in.
				lane = context.sactor.Lane >= 0 ? context.sactor.Lane : context.srcLane;
				directedTarget = context.sgame.GetPlayer(context.sactor.GetPlayerIdx(context.sgame)).Team
					.GetLaneEntity(lane);
				context.relation = Relation.Owner;
			}
			else if (effectTargetFlags.TargetsTargetLane) {
				//Effect targets the same lane that the targeted creature, spell, lanechant is in.
				lane = directedTarget.Lane >= 0 ? directedTarget.Lane : context.dstLane;
				if (lane < 0) {
					//target is not in a lane!!!
					directedTarget = NullSEntity.Instance;
					context.relation = Relation.Invalid;
					lane = -1;
					return false;
				}
				directedTarget =
					context.sgame.GetTeam(context.sgame.GetTeamIndex(directedTarget.GetPlayerIdx(context.sgame)))
						.GetLaneEntity(lane);
				context.relation =
					context.sgame.GetRelation(context.sactor.GetPlayerIdx(context.sgame),
						directedTarget.GetPlayerIdx(context.sgame));
			}

			// Falls back to the actor's lane when the current target has no type, for example
			// NullSEntity; it fails when neither has a lane or when no creature occupies that
			// lane.
			if (effectTargetFlags.TargetsOccupyingCreature) {
				//To target an occupying creature we need a lane from the target.
				ISEntity entity = directedTarget.ActionTargetType == ActionTarget.Type.None ? context.sactor : directedTarget;
				if (entity == null || entity.Lane < 0) {
					//invalid target...
					directedTarget = NullSEntity.Instance;
					context.relation = Relation.Invalid;
					lane = -1;
					return false;
				}

				SCreature creature =
					context.sgame.GetPlayer(entity.GetPlayerIdx(context.sgame)).Team
						.GetCreatureFromLane(entity.Lane);
				if (creature == null) {
					directedTarget = NullSEntity.Instance;
					context.relation = Relation.Invalid;
					lane = -1;
					return false;
				}

				directedTarget = creature;
				lane = entity.Lane;
			}

			// The graveyard search runs only when First or Last is set; without either flag, the
			// target passes through unchanged.
			if (effectTargetFlags.HasAnyFlags(TargetFlagPreset.CardsInGraveyard | TargetFlag.InGraveyard)) {
				// when searching, specifies from left or right
				bool first = effectTargetFlags.HasFlags(TargetFlag.First);
				bool last = effectTargetFlags.HasFlags(TargetFlag.Last);

				if (first || last) {       // not searching for any card
					// Searches the graveyard of the current target's player when it has one,
					// otherwise the acting player's graveyard.
					SPlayer graveyardOwner = context.ActingPlayer;

					int playerIndex = directedTarget.GetPlayerIdx(context.sgame);
					if (playerIndex != -1) {
						SPlayer player = context.sgame.GetPlayer(playerIndex);
						if (player != null) {
							graveyardOwner = player;
						}
					}

					bool found = false;
					if (graveyardOwner != null) {
						TargetFlagSet    playZoneFlags = InZoneToPlayZone(effectTargetFlags);
						IEnumerable<SCard> validCards = graveyardOwner.Graveyard.Cards;
						// First walks the stored card order reversed, and Last walks it as stored.
						// The first card that passes the type, tag and condition checks wins.
						if (first) {
							validCards = validCards.Reverse();
						}
						// Conditions run on a separate context, so the trial targets set by
						// getDirectedTargetEvaluateConditionEval never reach the caller's context.
						var evalContext = new SActivationContext(context);
						foreach (SCard card in validCards) {
							// The type is checked with the zone flags mapped to their in-play
							// equivalents, so a graveyard card is matched by its in-play type.
							if (!playZoneFlags.CanTargetType(CardData.GetActionTargetType(card.CardData.type))) {
								continue;
							}

							if (!card.HasTags(effectTargetTags)) {
								continue;
							}

							if (!getDirectedTargetEvaluateConditionEval(evalCondition, ref evalContext, card)) {
								continue;
							}

							directedTarget = card;
							context.relation = context.sgame.GetRelation(
								context.sactor.GetPlayerIdx(context.sgame),
								graveyardOwner
							);
							found = true;
							break;
						}
					}

					if (!found) {
						//invalid target...
						directedTarget = NullSEntity.Instance;
						context.relation = Relation.Invalid;
						lane = -1;
						return false;
					}
				}
			}

			// Mirrors the graveyard search, except that type filtering happens inside
			// GetLibCardEntities.
			if (effectTargetFlags.HasAnyFlags(TargetFlagPreset.CardsInLibrary | TargetFlag.InLibrary)) {
				// when searching, specifies from left or right
				bool first = effectTargetFlags.HasFlags(TargetFlag.First);
				bool last = effectTargetFlags.HasFlags(TargetFlag.Last);

				if (first || last) {       // not searching for any card
					SPlayer libraryOwner = context.ActingPlayer;

					int playerIndex = directedTarget.GetPlayerIdx(context.sgame);
					if (playerIndex != -1) {
						SPlayer player = context.sgame.GetPlayer(playerIndex);
						if (player != null) {
							libraryOwner = player;
						}
					}

					bool found = false;
					if (libraryOwner != null) {
						TargetFlagSet libraryTargetFlags = InZoneToPlayZone(effectTargetFlags);
						var evalContext = new SActivationContext(context);
						var validCards = libraryOwner.Library.GetLibCardEntities(
							lc => libraryTargetFlags.CanTargetType(CardData.GetActionTargetType(lc.Data.type))
						);

						if (first) {
							validCards = validCards.Reverse();
						}
						foreach (SLibCardEntity card in validCards) {
							// We don't need to check library target flags here because we're passing them into
							// GetLibCardEntities.

							if (!card.HasTags(effectTargetTags)) {
								continue;
							}

							if (!getDirectedTargetEvaluateConditionEval(evalCondition, ref evalContext, card)) {
								continue;
							}

							directedTarget = card;
							context.relation = context.sgame.GetRelation(
								context.sactor.GetPlayerIdx(context.sgame),
								libraryOwner
							);
							found = true;
							break;
						}
					}

					if (!found) {
						//invalid target...
						directedTarget = NullSEntity.Instance;
						context.relation = Relation.Invalid;
						lane = -1;
						return false;
					}
				}
			}

			// Swaps the target for the enchantment in the target's lane. An invalid lane is only
			// logged and leaves the target as it was, while an empty lane fails.
			if (effectTargetFlags.TargetsOccupyinganeEnchantment) {
				STeam team = context.sgame.GetPlayer(directedTarget.GetPlayerIdx(context.sgame)).Team;
				bool validLane = XDebug.Verify(
					team.lanes.IsValidIdx(directedTarget.Lane),
					"Illegal lane for LaneEnchantment target flag"
				);

				if (validLane) {
					directedTarget = team.GetEnchantmentFromLane(directedTarget.Lane);
					if (directedTarget == null) {
						lane = -1;
						return false;
					}
					lane = directedTarget.Lane;
				}
			}

			//If there were lane restrictions then enforce them.
			if (directedTarget.ActionTargetType == ActionTarget.Type.Creature) {
				// A creature-typed target that is not a live SCreature fails, whichever branch
				// produced it.
				SCreature sCreature = directedTarget as SCreature;
				if (sCreature == null || sCreature.Destroyed) {
					//invalid target...
					directedTarget = NullSEntity.Instance;
					context.relation = Relation.Invalid;
					lane = -1;
					return false;
				}
			}

			// Power and path redirect to the player's respective entity, or to NullSEntity when
			// the player has none; the return value stays true either way.
			if (directedTarget != null && directedTarget != NullSEntity.Instance) {
				if (effectTargetFlags.TargetsPower || effectTargetFlags.TargetsPath) {
					int playerIdx = directedTarget.GetPlayerIdx(context.sgame);
					if (playerIdx >= 0) {
						var player = context.sgame.GetPlayer(playerIdx);
						if (player != null) {
							if (effectTargetFlags.TargetsPower) {
								ISEntity power = player.Power;
								directedTarget = power ?? NullSEntity.Instance;
							} else if (effectTargetFlags.TargetsPath) {
								ISEntity path = player.Path;
								directedTarget = path ?? NullSEntity.Instance;
							}
						}
					} else {
						XDebug.Log(
							$"Failed to get player index from {directedTarget}"
						);
					}
				}
			}

			return true;
		}

		/// <summary>
		/// Replaces the context's targets with the candidate alone and evaluates the condition. The
		/// passed context is modified, so callers hand in a separate one.
		/// </summary>
		private static bool getDirectedTargetEvaluateConditionEval(IEval<long> evalCondition, ref SActivationContext context, ISEntity target) {
			context.targets = new ACTargets(target);
			return CardAbilityData.EvaluateConditionEval(evalCondition, ref context);
		}


		/// <summary>
		/// Lightweight check used for global triggers. It requires non-empty flags, no redirect
		/// flag and, for a creature target, one that is not destroyed; the trigger condition itself
		/// is evaluated in InternalIsTriggeredOnTarget.
		/// </summary>
		public static bool canTrigger(ref SActivationContext context, TargetFlagSet targetFlags, IEval<long> evalCondition) {
			ISEntity card = context.STarget;
			if (!XDebug.Verify(card != null)) {
				return false;
			}

			if (!targetFlags.HasAnyFlags()) {
				return false;
			}

			// Redirect flags are not allowed with global triggers; hitting one logs and fails.
			if (!XDebug.Verify(!targetFlags.HasRedirectFlag)) {
				return false;
			}

			if (card.ActionTargetType == ActionTarget.Type.Creature) {
				SCreature sCreature = card as SCreature;
				if (sCreature == null || sCreature.Destroyed) {
					//invalid target...
					context.relation = Relation.Invalid;
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Checks whether effect effectIndex, or its secondary effect, could hit context.STarget
		/// under the caller's targetFlags, targetTags and range. The redirected target is returned
		/// through directedTarget.
		/// </summary>
		public bool EffectCanTarget(
			SActivationContext context,
			int effectIndex,
			bool secondaryEffect,
			TargetFlagSet targetFlags,
			HashSet<string> targetTags,
			int range,
			out ISEntity directedTarget) {
			var effect = Data.effects[effectIndex];
			var effectTargetFlags = effect.effectTargetFlags;
			directedTarget = context.STarget;
			context.relation = context.sgame.GetRelation(
				context.sactor.GetPlayerIdx(context.sgame),
				directedTarget.GetPlayerIdx(context.sgame)
			);

			CardEffect cardEffect = effect.Effect;
			HashSet<string> cardEffectTargetTags = effect.effectTargetTags;
			if (secondaryEffect) {
				cardEffect = effect.SecondaryEffect;
				cardEffectTargetTags = effect.secondaryEffectTargetTags;
			}
			if (cardEffect == null) {
				return false;
			}

			int lane;
			// The effect's own flags go in the ability-flags slot and the caller's targetFlags in
			// the effect slot. targetFlags therefore drive the redirect unless they inherit from
			// the ability.
			if (!GetDirectedTarget(ref context, effectTargetFlags, targetFlags, cardEffectTargetTags, effect.ConditionEval, ref directedTarget, out lane)) {
				return false;
			}

			// A ranged, source-granted effect aimed at an allied target counts as targeting its
			// owner when CanApplyPersistentOwnerAbility allows it.
			if (
				(this.flags & Flags.AbilitySourceRanged) != 0 &&
				CardAbilityData.IsPersistentSourcedGrantedAbility(effect) &&
				context.relation == Relation.Ally &&
				CanApplyPersistentOwnerAbility(
					context.sgame,
					context.sactor,
					context.STarget
				)
			) {
				context.relation = Relation.Owner;
			}

			// A relation of 0 skips the relation test.
			if (context.relation != 0 && !targetFlags.CanTargetRelation(context.relation)) {
				return false;
			}

			if (!targetFlags.CanTargetType(directedTarget.ActionTargetType)) {
				return false;
			}
			// The effect's own check gets a fresh context whose single target is the redirected
			// one.
			if (!cardEffect.CanTarget(new SActivationContext(context.sgame, context.sactor, context.triggers, directedTarget, context.ValueStore), this, effectIndex, false)) {
				return false;
			}

			if (directedTarget.ActionTargetType == context.sactor.ActionTargetType &&
			    targetFlags.HasFlags(TargetFlag.ExcludeSelf) &&
			    context.sactor.Iid == directedTarget.Iid) {
				return false;
			}

			// Lane distance is measured from the source lane, with -1 meaning unlimited. For
			// example, srcLane 2, lane 4 and range 1 fails, because 2 > 1.
			if (range != -1 && Math.Abs(context.srcLane - lane) > range) {
				return false;
			}

			if (!directedTarget.HasTags(targetTags)) {
				return false;
			}

			return true;
		}

		/// <summary>
		/// Outside two-headed-giant mode, any same-team target is allowed and a different team
		/// never is. Inside it, lanes below 6 form one side and lanes above 6 the other, lane 6
		/// reaches both, and a player with an even index belongs to the side of lanes below 6.
		/// </summary>
		public static bool CanApplyPersistentOwnerAbility(SGame sgame, ISEntity source, ISEntity target) {
			if (source.GetTeamIndex(sgame) != target.GetTeamIndex(sgame)) {
				// Currently not supported, depends on CR 3.0
				return false;
			}

			GameMode gameMode = sgame.GameMode;
			if (gameMode == GameMode.TwoHeadedGiant) {
				bool sourceIsLaneTarget = source.ActionTargetType == ActionTarget.Type.Creature ||
											source.ActionTargetType == ActionTarget.Type.LaneEnchantment;
				bool targetIsLaneTarget = target.ActionTargetType == ActionTarget.Type.Creature ||
											target.ActionTargetType == ActionTarget.Type.LaneEnchantment;

				if (sourceIsLaneTarget) {
					int sourceLane = source.Lane;
					if (sourceLane < 0) {
						return false;
					}

					if (sourceLane == 6) {
						// Lane between P1 and P3 affects both pairs of side lanes.
						return true;
					}

					if (targetIsLaneTarget) {
						int targetLane = target.Lane;
						if (targetLane < 0) {
							return false;
						}

						if (targetLane == 6) {
							return true;
						}

						// For example, source lane 2 with target lane 8 fails, while target lane 4
						// passes.
						bool sourceSide = sourceLane < 6;
						bool targetSide = targetLane < 6;

						return sourceSide == targetSide;
					}

					// Source is on a lane and target is a player. PVP Full in effect, can't cast effects.
					// Current behaviour allows negative abilities that are cast on opponents in the same pair
					// to hit each other. We can't prevent this without restricting the casting of negative abilities.
					bool targetSideAffected = sourceLane < 6 == (target.GetPlayerIdx(sgame) % 2 == 0);
					return targetSideAffected;
				}

				if (targetIsLaneTarget) {

					int targetLane = target.Lane;
					if (targetLane < 0) {
						return false;
					}

					if (targetLane == 6) {
						return true;
					}

					// Player source and lane target: for example, player 0 reaches lane 2 but not
					// lane 9.
					bool sourceOnFirstPlayerSide = source.GetPlayerIdx(sgame) % 2 == 0;
					bool targetOnFirstPlayerSide = targetLane < 6;

					bool bothOnFirstPlayerSide = targetOnFirstPlayerSide && sourceOnFirstPlayerSide;
					bool bothOnSecondPlayerSide = !targetOnFirstPlayerSide && !sourceOnFirstPlayerSide;

					return bothOnSecondPlayerSide || bothOnFirstPlayerSide;
				}

				// If both the source and target are players, both the positive and negative abilities
				// should apply.
				return source.GetPlayerIdx(sgame) == target.GetPlayerIdx(sgame);
			}

			return true;
		}

		/// <summary>
		/// Full validity check of context.STarget for this ability. It covers trigger-level
		/// targeting, relation, type, self-exclusion, tags and lane range, and then whether at
		/// least one effect can act on the target under the cascade type. context is passed by ref,
		/// so the relation set by GetDirectedTarget is what the checks below read.
		/// </summary>
		private bool CanTarget(ref SActivationContext context) {
			TargetFlagSet targetFlags;
			IEval<long> triggerConditionEval;

			ISEntity directedTarget = context.STarget;
			HashSet<string> triggerTags = this.Data.targetTriggerTags;

			// Global triggers get only canTrigger's check and no redirect. Otherwise the target is
			// redirected with the ability's flags, and directedTarget holds the result used for
			// the type check.
			if (context.triggers.IsGlobal) {
				targetFlags = Data.globalTargetFlags;
				triggerConditionEval = Data.globalTriggerConditionEval;
				if (!canTrigger(ref context, targetFlags, triggerConditionEval)) {
					return false;
				}
			}
			else {
				targetFlags = Data.targetFlags;
				triggerConditionEval = Data.triggerConditionEval;
				int lane;
				if (!GetDirectedTarget(ref context, targetFlags, targetFlags, triggerTags, triggerConditionEval, ref directedTarget,
						out lane)) {
					return false;
				}
			}

			//All cards have the Player flag
			if (targetFlags.HasAnyFlags(TargetFlag.Card, TargetFlag.InGraveyard) &&
				!targetFlags.HasFlags(TargetFlag.Graveyard)) {
				targetFlags |= TargetFlag.Player;
			}

			// The owner promotion is applied to a local copy; context.relation keeps the ally
			// relation.
			Relation relation = context.relation;
			// This covers a case where we are physically targeting an AbilitySourceRanged effect to a friendly creature,
			// but we want to treat it as if we're targeting the owner (since this is how it's going to be used).
			if (
				(this.flags & Flags.AbilitySourceRanged) != 0 &&
				context.sactor != null &&
				relation == Relation.Ally &&
				CanApplyPersistentOwnerAbility(
					context.sgame,
					context.sactor,
					context.STarget
				)
			) {
				relation = Relation.Owner;
			}

			if (relation != 0 && !targetFlags.CanTargetRelation(relation)) {
				return false;
			}

			// The type check has two fallbacks. A card-typed entity can pass through its
			// CardData's type when the flags allow both player cards and in-play kinds, and an
			// out-of-play card can pass through its in-play equivalent.
			bool canTargetType = targetFlags.CanTargetType(directedTarget.ActionTargetType);
			// Fix generous targeting, e.g, a card entity may be targeted instead of a creature
			if (!canTargetType &&
				targetFlags.HasAnyFlags(TargetFlagPreset.PlayerCard) &&
				targetFlags.HasAnyFlags(
					TargetFlag.Creature,
					TargetFlag.LaneEnchantment,
					TargetFlag.PlayerModifier)
			) {
				canTargetType = directedTarget.CardData != null && targetFlags.CanTargetType(directedTarget.CardData.ActionTargetType);
			}

			// Allow targeting for in-play-equivalent cards
			if (!canTargetType &&
				targetFlags.HasAnyFlags(TargetFlagPreset.CardsOutOfPlay) &&
				directedTarget.ActionTargetType == ActionTarget.Type.Card &&
				targetFlags.HasAnyFlags(
					TargetFlagPreset.CreatureInAnyZone |
					TargetFlagPreset.SpellInAnyZone |
					TargetFlagPreset.LaneEnchantmentInAnyZone |
					TargetFlagPreset.PlayerModifierInAnyZone)
				) {
				var inPlayTargetFlags = InZoneToPlayZone(targetFlags);
				canTargetType = directedTarget.CardData != null && inPlayTargetFlags.CanTargetType(directedTarget.CardData.ActionTargetType);
			}

			if (!canTargetType) {
				return false;
			}

			if (directedTarget.ActionTargetType == context.sactor.ActionTargetType &&
				targetFlags.HasFlags(TargetFlag.ExcludeSelf) &&
				context.sactor.Iid == directedTarget.Iid) {
				return false;
			}
			
			// Tags are checked only for targets that carry a card.
			if (context.STarget.HasCard && !context.STarget.HasTags(Data.targetTriggerTags)) {
				return false;
			}

			// Check for ability when only a card that is in play is targeted (-n to n from ability source).
			if (context.srcLane >= 0 && context.dstLane >= 0) {
				// -1 is whole team.
				if (
					(Data.TargetMaxRange != -1) &&
					(XMath.Abs(context.srcLane - context.dstLane) > Data.TargetMaxRange)
				) {
					return false;
				}

				if (
					(Data.TargetMinRange > 0) &&
					(XMath.Abs(context.srcLane - context.dstLane) < Data.TargetMinRange)
				) {
					return false;
				}
			}

			// Independent returns true on the first effect whose CanTarget passes. PriorDependency
			// starts as legal and returns false on the first effect that reaches CanTarget and
			// fails it. Effects skipped earlier by redirect, tag or condition checks decide
			// nothing under either type, and other cascade types leave the result to the fallback
			// below.
			bool determinedLegalTarget = false;
			// If the cascadetype is priordependency, the first effect needs to be valid.
			if (Data.effectCascadeType == AbilityCascadeType.PriorDependency && Data.effects.Length > 0) {
				determinedLegalTarget = true;
			}

			// A store is created from the context's store and threaded from effect to effect, so
			// values one effect's evaluation records are visible to the next.
			IDictionary<string, object> evalValueStore = context.ValueStore != null ? EvalValueStore.Create(context.ValueStore) : null;
			for (int i = 0; i < Data.effects.Length; ++i) {
				CardAbilityData.EffectData effect = Data.effects[i];
				if (effect == null || effect.Effect == null) {
					continue;
				}
				ISEntity effectTarget = context.STarget;
				int effectTargetLane;
				if (!GetDirectedTarget(
						ref context,
						targetFlags,
						effect.effectTargetFlags,
						effect.effectTargetTags,
						effect.ConditionEval,
						ref effectTarget,
						out effectTargetLane)) {
					continue;
				}

				if (!effectTarget.HasTags(effect.effectTargetTags)) {
					continue;
				}

				// Each effect is validated on its own context, which holds its redirected target
				// together with the original targets and lanes.
				SActivationContext validateCtxt = new SActivationContext(
						context.sgame,
						context.sactor,
						context.triggers,
						effectTarget,
						context.originalTargets,
						context.originalSrcLane,
						context.originalLane,
						evalValueStore
					);
				validateCtxt.Ability = this;

				if (!effect.EvaluateConditionEval(ref validateCtxt)) {
					continue;
				}

				// The side effect is evaluated before CanTarget, so values it stores are visible
				// to that check and to later effects.
				effect.TryEvaluateSideEffect(ref validateCtxt);

				if (effect.Effect.CanTarget(validateCtxt, this, i, true)) {
					if (Data.effectCascadeType == AbilityCascadeType.Independent) {
						return true;   //Okay! The effect can target the target!
					}
				}
				else if (Data.effectCascadeType == AbilityCascadeType.PriorDependency) {
					return false;
				}

				// Always pass the new evaluation store to every subsequent support ability check
				evalValueStore = validateCtxt.ValueStore;
			}

			if (!determinedLegalTarget) {
				// No effects were able to target & called CanTarget - this covers when the
				// ability is a no-effect ability (i.e. an indirect or internal ability).
				// If there hadn't been an effect to activate, and we had valid targets, return true anyway.
				if (context.STarget != null &&
				    context.STarget.ActionTargetType == ActionTarget.Type.None &&
				    TargetsMin != null &&
				    TargetsMin.Evaluate(ref context) == 0
				) {
					determinedLegalTarget = true;
				}
			}

			return determinedLegalTarget;
		}

		/// <summary>
		/// Gets in-zone target flags without out of zone flags
		/// </summary>
		/// <param name="targetFlags">Target flags.</param>
		/// <returns>Resulting zone flags.</returns>
		private static TargetFlagSet InZoneToPlayZone(TargetFlagSet targetFlags) {
			// Strips the out-of-play zone bits, then adds the in-play kind for each any-zone
			// preset present. For example, flags with a CreatureInAnyZone bit gain Creature, and
			// SpellInAnyZone bits gain Card.
			TargetFlagSet result = targetFlags & ~TargetFlagPreset.CardsOutOfPlay;
			if (targetFlags.HasAnyFlags(TargetFlagPreset.CreatureInAnyZone)) {
				result |= TargetFlag.Creature;
			}

			if (targetFlags.HasAnyFlags(TargetFlagPreset.SpellInAnyZone)) {
				result |= TargetFlag.Card;
			}

			if (targetFlags.HasAnyFlags(TargetFlagPreset.LaneEnchantmentInAnyZone)) {
				result |= TargetFlag.LaneEnchantment;
			}

			if (targetFlags.HasAnyFlags(TargetFlagPreset.PlayerModifierInAnyZone)) {
				result |= TargetFlag.PlayerModifier;
			}

			return result;
		}

		/// <summary>
		///  Determine if the given context.sactor has any Abilities that can be trigger on the given context.STarget.
		/// </summary>
		/// <returns>True if the given context.sactor has abilities that can trigger on the given context.STarget. False otherwise.</returns>
		public static bool HasAbilityTriggeredOnTarget(SActivationContext context) {
			// this function is only meant to be used for creatures and lane enchantments
			if (!XDebug.Verify(context.sactor != null && context.sactor.ActionTargetType != ActionTarget.Type.None)) {
				return false;
			}

			// True as soon as one of the actor's abilities for its card data triggers on the
			// target.
			return context.sactor.Abilities.GetAbilities(context.sactor.CardData).Any(x => x.IsTriggeredOnTarget(context));
		}

		public bool IsTriggered(Trigger trigger) {
			return Data.IsTriggered(trigger);
		}
		public bool IsTriggered(TriggerSet triggers) {
			return Data.IsTriggered(triggers);
		}

		/// <summary>
		/// Checks run in order: trigger kind, full targeting, once per turn, then the data's
		/// trigger flags and condition for directed or global triggers. A once-per-turn ability
		/// whose UsedOnTurn equals the current turn is blocked.
		/// </summary>
		private bool InternalIsTriggeredOnTarget(ref SActivationContext context) {
			if (!IsTriggered(context.triggers)) {
				return false;
			}

			if (!CanTarget(ref context))  //Verifies the flags
			{
				return false;
			}

			//Once per turn
			if (OncePerTurn && UsedOnTurn == context.sgame.Turn) {
				return false;
			}

			if (!context.triggers.IsGlobal) {
				if (!Data.triggerFlags.HasAny(context.triggers)) {
					return false;
				}

				return CardAbilityData.EvaluateConditionEval(Data.triggerConditionEval, ref context);
			}
			else {
				if (Data.globalTriggerFlags.NoMatch(context.triggers)) {
					return false;
				}

				return CardAbilityData.EvaluateConditionEval(Data.globalTriggerConditionEval, ref context);
			}
		}

		public bool IsTriggeredOnTarget(SActivationContext context) {
			//-- card may not be "Alive" on the board, but can still trigger abilities
			if (!IsSourceAbility && !IsAlive) {
				return false;
			}

			return InternalIsTriggeredOnTarget(ref context);
		}

		/// <summary>
		/// Same check without the alive gate, so suppressed or removed abilities can still report a
		/// trigger.
		/// </summary>
		public bool IsTriggeredOnTargetWhetherOrNotSuppressed(SActivationContext context) {
			return InternalIsTriggeredOnTarget(ref context);
		}

		/// <summary>
		/// Determines whether this ability has any viable graveyard targets this turn
		/// </summary>
		/// <returns><c>true</c> if this instance has graveyard targets; otherwise, <c>false</c>.</returns>
		public bool HasGraveyardTargets(SGame sgame, ISEntity activator, Trigger trigger) {
			// Without any graveyard-related flag there are no graveyard targets, and the Graveyard
			// flag alone answers true without scanning.
			if (!Data.targetFlags.HasAnyFlags(TargetFlagPreset.CardsInGraveyard | TargetFlag.Graveyard | TargetFlag.InGraveyard)) {
				return false;
			}

			if (Data.targetFlags.HasFlags(TargetFlag.Graveyard)) {
				return true;
			}

			// Otherwise, every card in each graveyard whose owner's relation the flags allow is
			// tried with the full trigger check; the first hit returns true.
			SPlayer sactor = sgame.GetPlayer(activator.GetPlayerIdx(sgame));
			foreach (SPlayer player in sgame.players) {
				Relation relation = sgame.GetRelation(sactor, player);
				if (Data.targetFlags.CanTargetRelation(relation)) {
					foreach (SCard card in player.Graveyard.Cards) {
						SActivationContext context = new SActivationContext(sgame, activator, trigger, card);
						if (IsTriggeredOnTarget(context)) {
							return true;
						}
					}
				}
			}
			return false;
		}

		public bool HasLibraryTargets(SGame sgame, ISEntity activator, Trigger trigger) {
			if (!(Data.targetFlags & TargetFlag.AbilitySource).HasAnyFlags()) {
				return false;
			}

			if (!(Data.targetFlags & TargetFlag.InLibrary).HasAnyFlags()) {
				return true;
			}

			// Scans the library cards of relation-permitted players for one whose type the flags
			// allow; no trigger check runs on library cards.
			SPlayer sactor = sgame.GetPlayer(activator.GetPlayerIdx(sgame));
			foreach (SPlayer player in sgame.players) {
				Relation relation = sgame.GetRelation(sactor, player);
				if (Data.targetFlags.CanTargetRelation(relation)) {
					foreach (SLibCard card in player.library) {
						if (Data.targetFlags.CanTargetType(card.Data.ActionTargetType)) {
							return true;
						}
					}
				}
			}
			return false;
		}
		#endregion


		/// <summary>
		/// True when the effect at index uses the cache and its value is a non-constant evaluator,
		/// so the cached result is not fixed. An index past the effect count gives false.
		/// </summary>
		public static bool HasCachedEvalAbility(CardAbilityData data, AbilityValue[] values, int index) {
			return ((index < data.effects.Length) &&
					data.effects[index].Effect.HasEffectCache &&
					values[index].EvalLong != null &&
					!(values[index].EvalLong is EvalConstant<long>));
		}

		/// <summary>
		/// Reports the triggers and target flags that the index's value evaluator depends on. The
		/// sets are empty when the data has no effects array, the index is past it, the effect is
		/// null, the effect does not use the cache, or the value has no evaluator.
		/// </summary>
		public static void GetCachedValueEvalDependencies(
			CardAbilityData data,
			AbilityValue[] values,
			int index,
			out TriggerSet triggers,
			out TargetFlagSet targetFlags
		) {

			triggers = new TriggerSet();
			targetFlags = TargetFlagPreset.None;

			if (!XDebug.Verify(
				data.effects != null,
				$"GetCachedValueEvalDependencies: data.effects is null"
			)) {
				return;
			}

			if (data.effects.Length <= index) return;

			if (data.effects[index].Effect == null) {
				XDebug.LogWarning(
					"{0}[{1}].Effect[{2}] GetCachedValueEvalDependencies Effect is null",
					data.name,
					data.guid,
					index
				);
				return;
			}

			if (index < data.effects.Length &&
				data.effects[index].Effect.HasEffectCache) {
				IEval<long> valueEval = values[index].EvalLong;
				if (valueEval != null) {
					triggers = valueEval.TriggerFlags;
					targetFlags = valueEval.TargetFlags;
				}
			}
		}

		#region Activation

		/// <summary>
		/// Runs every effect in data order against the context's targets. It returns null on
		/// success or the first error message, which stops the remaining effects. remove is set
		/// when the data asks for removal or disabling after activation, and it stays false on an
		/// error return.
		/// </summary>
		public string Activate(SActivationContext context, out bool remove) {
			remove = false;
			if (!XDebug.Verify(context.sactor != null)) {
				return "Null actor in activation context.";
			}
			using (Presentation.Build(context.sgame, "CardAbility.Activate - " + Data.name)) {
				TargetFlagSet targetFlags = context.triggers.IsGlobal ? Data.globalTargetFlags : Data.targetFlags;
				SPlayer actingPlayer = null;
				// The acting player used by TargetsAssets is the controller of the current target,
				// not of the actor; it stays null for untyped targets.
				if (context.STarget.ActionTargetType != ActionTarget.Type.None) {
					int playerIdx = context.STarget.GetPlayerIdx(context.sgame);
					if (playerIdx >= 0) {
						actingPlayer = context.sgame.GetPlayer(playerIdx);
					}
				}

				IDictionary<string, object> evalValueStore =
					context.ValueStore != null ? EvalValueStore.Create(context.ValueStore) : null;
				bool previousEffectApplied = true;
				for (int i = 0; i < Data.effects.Length; ++i) {
					CardAbilityData.EffectData effect = Data.effects[i];
					if (effect == null || effect.Effect == null) {
						continue;
					}
					// An ability that is not alive still runs its persistent source effects.
					if (!IsAlive && !CardEffect.IsPersistentSourceEffect(effect)) {
						continue;
					}

					// Asserts that the previous iteration reached its end and harvested the value
					// store before a new effect context is built from it.
					bool previousApplied = previousEffectApplied;
					XDebug.Verify(previousApplied,
						"Error: SCardAbility.Activate() - evalValueStore wasn't harvested");
					SActivationContext effectContext = new SActivationContext(context, evalValueStore);
					previousEffectApplied = false;

					int directedTargetLane = -1;
					TargetFlagSet effectTargetFlags = effect.effectTargetFlags;

					// Single target: a failed redirect, a null result or missing tags replace the
					// target with null, and a changed target replaces the original. dstLane is set
					// to the redirect lane either way.
					if (effectContext.IsSingularTarget) {
						ISEntity directedTarget = effectContext.STarget;
						ISEntity originalDirectedTarget = directedTarget;

						if (!GetDirectedTarget(ref effectContext, targetFlags, effectTargetFlags, effect.effectTargetTags, effect.ConditionEval, ref directedTarget, out directedTargetLane) ||
							directedTarget == null ||
							!directedTarget.HasTags(effect.effectTargetTags)) {
							effectContext.ReplaceTarget(null);
						}
						else if (directedTarget != originalDirectedTarget) {
							// Only replace when necessary to save resources
							effectContext.ReplaceTarget(directedTarget);
						}

						effectContext.dstLane = directedTargetLane;
					}
					else {
						// Multi-phase (plural/array) target handling code
						List<ISEntity> groupDirectedTargets = null;
						int actionTargetTypeIndex = 0;

						// ACTargets supports multiple non-singular target types at the same time and
						// different ways to merge & retrieve targets, cycle through all of them
						foreach (ISEntity target in effectContext.GetTargets()) {
							ISEntity directedTarget = target;
							ISEntity originalDirectedTarget = target;

							if (!GetDirectedTarget(ref effectContext, targetFlags, effectTargetFlags, effect.effectTargetTags, effect.ConditionEval, ref directedTarget, out directedTargetLane) ||
								directedTarget == null ||
								!directedTarget.HasTags(effect.effectTargetTags)) {
								if (groupDirectedTargets == null) {
									groupDirectedTargets = effectContext.CopyTargets(actionTargetTypeIndex);
								}
							}
							else {
								// The target had to be replaced.
								if (directedTarget != originalDirectedTarget && groupDirectedTargets == null) {
									groupDirectedTargets = effectContext.CopyTargets(actionTargetTypeIndex);
								}
								if (groupDirectedTargets != null) {
									groupDirectedTargets.Add(directedTarget);
								}
								// dstLane ends up as the lane of the last target that redirected
								// successfully.
								effectContext.dstLane = directedTargetLane;
							}

							++actionTargetTypeIndex;
						}
						if (groupDirectedTargets != null) {
							effectContext.ReplaceTargets(groupDirectedTargets);
						}
					}
					// An effect with no targets left, or whose condition fails, is skipped, but
					// its value store is still harvested below.
					if (
						effectContext.TargetCount > 0 &&
						effect.EvaluateConditionEval(ref effectContext)
					) {
						effect.TryEvaluateSideEffect(ref effectContext);

						// Asset effects apply to all of the acting player's assets in one call,
						// with any relation allowed. Otherwise the effect repeats RepeatEval
						// times: for example, 3 gives three activations and 0 or less gives none.
						if (effectTargetFlags.HasFlags(TargetFlag.TargetsAssets)) {
							if (actingPlayer == null) {
								return "Activate (TargetsAssets) - invalid player index";
							}

							ActivationResult allPlayerAssetResult = new ActivationResult(ActivationResultType.NoTargets);
							CardEffect.InitializeActivationResultStealth(ref allPlayerAssetResult, context.sactor, this);
							string error =
								ApplyAllEffect.ActivateApplyAllPlayerAssets(
									ref effectContext,
									actingPlayer,
									directedTargetLane,
									this,
									i,
									false,
									effect.effectTargetTags,
									effectTargetFlags | TargetFlagPreset.AnyRelation,
									ref allPlayerAssetResult
								);

							if (error != null) {
								return error;
							}
						}
						else {
							long repeatEval = 1;
							if (effect.RepeatEval != null) {
								repeatEval = effect.RepeatEval.Evaluate(ref effectContext);
							}
							for (int rep = 0; rep < repeatEval; ++rep) {
								string error = ActivateWithFx(ref effectContext, this, i, false).Error;
								if (error != null) {
									return error;
								}
							}
						}
					}
					evalValueStore = effectContext.ValueStore;
					previousEffectApplied = true;
				}

				// Removal is only reported to the caller through remove; the ability does not
				// remove itself.
				if ((Data.abilityFlags & (CardAbilityData.Flags.RemoveOnActivate | CardAbilityData.Flags.DisableOnActivate)) != 0) {
					remove = true;
				}
			}
			return null;
		}

		/// <summary>
		/// Runs one effect with a clone of the ability in context.Ability, so the effect sees a
		/// snapshot rather than the live instance. In a presentation game it also plays the
		/// effect's fx, spaces the timeline around it, and returns Success whatever Activate0
		/// returned. Otherwise it returns Activate0's result and adds preview fx in preview games.
		/// </summary>
		public static ActivationResult ActivateWithFx(
			ref SActivationContext context,
			SCardAbility ability,
			int effectIndex,
			bool secondaryEffect
		) {
			context.Ability = ability.Clone();

			CardAbilityData.EffectData effectData = ability.Data.effects[effectIndex];
			CardEffect cardEffect = secondaryEffect ? effectData.SecondaryEffect : effectData.Effect;

			if (context.sgame.IsPresentation) {
				float extraTime = 0;
				string name = "ActivateWithFx1 - " + ability.Data.name;
				using (Presentation fxPresentation = Presentation.Build(context.sgame, name)) {
					string fxResourceName = secondaryEffect ? effectData.secondaryEffectVfx : effectData.effectVfx;

					if (!string.IsNullOrEmpty(fxResourceName)) {
						FxRoot fxPrefab = FxRoot.GetPrefabOrWarn(fxResourceName);

						if (fxPrefab != null) {

							// This invocation's result is found by its offset from the performer's
							// base id; an out-of-range offset skips the fx.
							int flushedCount = context.sgame.EffectInvocationId - GamePerformer.Instance.EffectInvocationBase;
							if (XDebug.Verify(
								GamePerformer.Instance.EffectInvocationResults.IsValidIdx(flushedCount)
							)) {
								ActivationResult activationResult = GamePerformer.Instance.EffectInvocationResults[flushedCount];

								// The fx is skipped when the result type matches the prefab's skip
								// mask or when the ability is not revealed to the local player.
								if (!((activationResult.Type & fxPrefab.SkipActivationOnResult) != 0) &&
									activationResult.IsAbilityRevealedToLocalPlayer) {
									float contactTime, releaseTime;
									PerformFx(
										context,
										ability,
										effectIndex,
										secondaryEffect,
										fxPrefab,
										out contactTime,
										out releaseTime
									);

									// Time advances to the contact point before the effect
									// applies, and the remaining release time is added afterwards.
									// For example, contact 0.3 and release 1.0 add 0.3 now and 0.7
									// later.
									fxPresentation.IncrementCurrentTime(contactTime);
									extraTime = releaseTime - contactTime;
								}
							}
						}
						else {
							XDebug.LogWarning("Could not create fx {0}.", fxResourceName);
						}
					}

					name = "ActivateWithFx2 - " + ability.Data.name;
					using (Presentation.Build(context.sgame, name)) {
						cardEffect.Activate0(ref context, ability, effectIndex);
					}
				}

				// extraTime is added to whatever presentation is current once the fx scope has
				// closed.
				if (PresentationQueue.IsInstantiated &&
					context.sgame.IsPresentation &&
					PresentationQueue.Instance.Current is { IsActive: true } presentation) {
					presentation.IncrementCurrentTime(extraTime);
				}
				return new ActivationResult(ActivationResultType.Success);
			}
			else {
				var activationResult = cardEffect.Activate0(ref context, ability, effectIndex);
				if (context.sgame.IsPreview) {
					handlePreview(activationResult, ref context, ability, effectIndex);
				}
				return activationResult;
			}
		}

		/// <summary>
		/// In previews, a warded result shows a block fx on the target's scene entity, under a key
		/// built from the target's iid.
		/// </summary>
		private static void handlePreview(ActivationResult activationResult, ref SActivationContext context, SCardAbility ability, int effectIndex) {

			if ((activationResult.Type & ActivationResultType.Warded) != 0 && context.STarget != null) {
				var targetEntity = GameController.Instance.GetEntity(context.STarget);
				Entity entity = targetEntity as Entity;
				if (targetEntity != null) {
					GameController.Instance.AddKeyedPersistentFx(
						$"$preview_({targetEntity.Iid})_WardedBlock",
						GameDatabase.Instance.prefabs.WardedBlockFx,
						entity,
						null,
						0
					);
				}
			}
		}

		/// <summary>
		/// Instantiates one fx per typed target and schedules each to start at its contact time on
		/// the target's fx channel. It reports the largest contact and release times among them;
		/// when no target got an fx, a single source-only fx is played and its times are reported.
		/// </summary>
		private static void PerformFx(SActivationContext context, SCardAbility ability, int effectIndex, bool secondaryEffect, FxRoot fxPrefab, out float contactTime, out float releaseTime) {
			contactTime = 0f;
			releaseTime = 0f;

			if (!context.sgame.IsPresentation) {
				return;
			}

			var effect = ability.Data.effects[effectIndex];
			string fxResourceName = secondaryEffect ? effect.secondaryEffectVfx : effect.effectVfx;
			if (string.IsNullOrEmpty(fxResourceName)) {
				return;
			}

			int intensity = 0;
			// The fx intensity is read from the context's CastingChoice value.
			context.TryGetValue("CastingChoice", out intensity);

			Presentation presentation = PresentationQueue.Instance.Current;
			// Goal here is to cumulate the longest duration of all the fxs firing off to each target
			// presentation itself is an instance of fxRoot's destroy time (aka the latest one to show up)
			int instanceCount = 0;
			bool blockSourceEntity = false;
			// Multi-target single fx presentation scheduling
			var originalTargets = fxPrefab.UseOriginalTargets ? context.GetOriginalTargets() : context.GetTargets();
			if (XDebug.Verify(originalTargets != null)) {
				foreach (var target in originalTargets) {
					// Skip targets without an action target type
					if (target.ActionTargetType == ActionTarget.Type.None) {
						continue;
					}

					FxRoot instance = InstantiateAndPrepare(context.sactor, target, fxPrefab, intensity);
					if (instance == null) {
						continue;
					}

					// IIDs are captured instead of entities, and ResolveAndStartFx looks them up
					// again when the sequenced callback runs.
					IID sourceIid = context.sactor.Iid;
					IID targetIid = target.Iid;
					contactTime = Math.Max(contactTime, instance.ContactTime);
					releaseTime = Math.Max(releaseTime, instance.ReleaseTime);
					instanceCount += 1;
					blockSourceEntity |= instance.BlockSourceEntity;
					presentation.Sequence(target.Iid, PresentationChannel.Fx, 0, instance.ContactTime, () => {
						ResolveAndStartFx(instance, sourceIid, targetIid, fxResourceName);
					});
				}
			}

			if (blockSourceEntity) {
				// A block of the source entity happens once no matter how many targets are hit
				PresentationQueue.Instance.Current.Block(context.sactor.Iid, PresentationChannel.Fx, 0, contactTime);
			}

			// No target received an fx (i.e. the ability doesn't target anything), so
			// the fx is played on the source alone
			if (instanceCount == 0) {
				FxRoot instance = InstantiateAndPrepare(context.sactor, null, fxPrefab, intensity);
				if (instance == null) {
					return;
				}

				IID sourceIid = context.sactor.Iid;
				contactTime = instance.ContactTime;
				releaseTime = instance.ReleaseTime;
				presentation.Sequence(sourceIid, PresentationChannel.Fx, 0, instance.ContactTime, () => {
					ResolveAndStartFx(instance, sourceIid, IID.Invalid, fxResourceName);
				});
			}
		}

		/// <summary>
		/// Returns null with a warning when the prefab cannot be instantiated; PrepareFx returns
		/// null when initialization fails.
		/// </summary>
		private static FxRoot InstantiateAndPrepare(ISEntity actor, ISEntity target, FxRoot fxPrefab, int intensity) {
			var fxInstance = FxRoot.CreateFromPrefab(fxPrefab);
			if (fxInstance == null) {
				XDebug.LogWarning("Could not instantiate fx.");
				return null;
			} else {
				return PrepareFx(actor, target, fxInstance, intensity);
			}
		}

		/// <summary>
		/// Fills in the source and target positions and the intensity, then initializes the fx. A
		/// failed initialization destroys the component and returns null, and a null target leaves
		/// the target position unset.
		/// </summary>
		public static FxRoot PrepareFx(ISEntity actor, ISEntity target, FxRoot fxRoot, int intensity = 0) {
			if (fxRoot == null) {
				XDebug.LogWarning("fxRoot is null");
				return null;
			}

			FxParams fxParams = new FxParams();
			InferSEntityPosition(fxParams.Source, actor);
			InferSEntityPosition(fxParams.Target, target);
			fxParams.Intensity = intensity;
			if (!fxRoot.Initialize(fxParams)) {
				UnityEngine.Object.Destroy(fxRoot);
				XDebug.LogWarning(string.Format("Failed to initialize fx {0}.", fxRoot));
				return null;
			}

			return fxRoot;
		}

		/// <summary>
		/// Finds a scene entity for a game entity, first by iid and otherwise by a fallback chosen
		/// from its type and owning player. The fallback is the lane for lane occupants, the player
		/// for cards and player-level types, the modifier slot, the library or the graveyard.
		/// fxEntity is unchanged when nothing with a valid iid is found.
		/// </summary>
		private static void InferSEntityPosition(FxEntity fxEntity, ISEntity isentity) {
			if (isentity == null) {
				return;
			}

			var entity = GameController.Instance.TryGetObject<Entity>(isentity.Iid);

			//Fall back to an entity derived from the owning player:
			if (entity == null) {
				Player player =
					GameController.GetPlayer(isentity.GetPlayerIdx(GameController.Instance.SGame));

				if (!XDebug.Verify(player != null) || player.Iid == IID.Invalid) {
					return;
				}

				switch (isentity.ActionTargetType) {
					case ActionTarget.Type.Creature:
					case ActionTarget.Type.LaneEnchantment:
					case ActionTarget.Type.Lane: {
							// Create of a lane to siphon fx from
							if (!XDebug.Verify(isentity.Lane >= 0, "InferSEntityPosition: entity {0} no longer in play", isentity.Desc)) {
								break;
							}

							Team team = player.Team;
							if (!XDebug.Verify(team != null && team.Lanes.LaneList.IsValidIdx(isentity.Lane))) {
								break;
							}

							entity = team.GetLaneByIndex(isentity.Lane);
							break;
						}
					case ActionTarget.Type.Card:
					case ActionTarget.Type.LibraryCard:
					case ActionTarget.Type.Player:
					case ActionTarget.Type.Path:
					case ActionTarget.Type.Power:
					case ActionTarget.Type.UntypedSource: {
							entity = player;
							break;
						}
					case ActionTarget.Type.PlayerModifier:
					case ActionTarget.Type.Brand: {
							// Find the slot of the modifier.
							int slotIndex = (isentity as SPlayerModifier).SlotIndex;
							entity = player.GetPlayerModifierSlot(slotIndex);
							break;
						}
					case ActionTarget.Type.PlayerModifierSlot: {
							int slotIndex = (isentity as SPlayerModifierSlot).SlotIndex;
							entity = player.GetPlayerModifierSlot(slotIndex);
							break;
						}

					case ActionTarget.Type.Library: {
							entity = player.Library;
							break;
						}

					case ActionTarget.Type.Graveyard: {
							entity = player.Graveyard;
							break;
						}
					default: {
							XDebug.LogError("Unhandled action target type {0}.", isentity.ActionTargetType);
							break;
						}
				}
			}

			if (entity != null && entity.IEntity.Iid != IID.Invalid) {
				fxEntity.Entity = entity;
			}
		}

		/// <summary>
		/// Starts the fx only when ResolveSourceAndTarget succeeds.
		/// </summary>
		public static void ResolveAndStartFx(FxRoot fxRoot, IID sourceIid, IID targetIid, string fxResourceName) {
			if (ResolveSourceAndTarget(fxRoot.FxParams, sourceIid, targetIid, fxResourceName)) {
				fxRoot.StartFx();
			}
		}

		/// <summary>
		/// Resolves the source and target scene entities of the fx parameters from their IIDs.
		/// </summary>
		/// <param name="fxParams"></param>
		/// <param name="sourceIid"></param>
		/// <param name="targetIid"></param>
		/// <param name="fxResourceName"></param>
		/// <returns></returns>
		private static bool ResolveSourceAndTarget(FxParams fxParams, IID sourceIid, IID targetIid, string fxResourceName) {
			// Invalid IIDs are skipped, which leaves the positions set by PrepareFx in place.
			if (!XDebug.Verify(fxParams != null)) {
				return false;
			}

			if (sourceIid != IID.Invalid) {
				fxParams.Source.Entity = GameController.Instance.TryGetObject<Entity>(sourceIid);
				if (fxParams.Source == null) {
					XDebug.LogWarning(
						"ResloveSourceAndTarget: Can't find source {0} for vfx {1}.",
						sourceIid,
						fxResourceName
					);
					return false;
				}
			}

			if (targetIid != IID.Invalid) {
				fxParams.Target.Entity = GameController.Instance.TryGetObject<Entity>(targetIid);
				if (fxParams.Target == null) {
					XDebug.LogWarning(
						"ResloveSourceAndTarget: Can't find target {0} for vfx {1}.",
						targetIid,
						fxResourceName
					);
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Picks a target without player input when the flags allow only one. No flags give true
		/// with ActionTarget.None; owner-player flags, or friendly-player flags with a single
		/// enemy, give the player; the mirrored cases give the opposing player; activator targeting
		/// gives the activator. Anything else returns false, meaning a target must be chosen.
		/// </summary>
		public bool GetInferredTarget(SGame sgame, ISEntity activator, SPlayer player, out ActionTarget target) {
			target = ActionTarget.None;
			if (!XDebug.Verify(sgame != null && activator != null && player != null)) {
				return false;
			}
			if (Data.targetFlags == TargetFlagPreset.None) {
				return true;
			}
			if (Data.targetFlags.TargetsEffectController ||
				Data.targetFlags == new TargetFlagSet(new[] { TargetFlag.Owner, TargetFlag.Player }) ||
				(sgame.SinglularEnemy && Data.targetFlags == (TargetFlagPreset.Friendly | TargetFlag.Player))) {
				target = player.BuildActionTarget();
				return true;
			}
			if (Data.targetFlags.TargetsOpposingPlayer ||
				Data.targetFlags == new TargetFlagSet(new[] { TargetFlag.Opponent, TargetFlag.Player }) ||
				(GameController.Instance.SGame.SinglularEnemy && Data.targetFlags == (TargetFlagPreset.Enemy | TargetFlag.Player))) {
				SPlayer opposingPlayer = sgame.GetOppositePlayer(player.Index);
				if (!XDebug.Verify(opposingPlayer != null)) {
					return false;
				}

				target = opposingPlayer.BuildActionTarget();
				return true;
			}
			if (Data.targetFlags.TargetsActivator) {
				target = activator.BuildActionTarget();
				return true;
			}
			return false;
		}

		/// <summary>
		/// Reduces the flags to their relation bits. Owner, or friendly with a single enemy, gives
		/// splayer's index; the opponent cases give the opposite index; anything else gives -1.
		/// </summary>
		public int GetDeducedTargetPlayer(SGame sgame, ISEntity activator, SPlayer splayer) {
			if (!XDebug.Verify(sgame != null && activator != null && splayer != null)) {
				return -1;
			}

			TargetFlagSet targetFlagSet = Data.targetFlags & TargetFlagPreset.AnyRelation;
			if (targetFlagSet == TargetFlagPreset.Owner || (targetFlagSet == TargetFlagPreset.Friendly && sgame.SinglularEnemy)) { // owner
				return splayer.Index;
			}
			if (targetFlagSet == TargetFlagPreset.Opponent || (targetFlagSet == TargetFlagPreset.Enemy && sgame.SinglularEnemy)) { // opponent
				return sgame.GetOppositePlayerIndex(splayer.Index);
			}
			return -1;
		}

		/// <summary>
		/// Returns false when the zone the ability would search or take from is blocked in the
		/// presentation queue for the deduced target player. A deduced -1 skips that zone's check.
		/// </summary>
		public static bool CheckActivateAbilityPresentationBlocked(
			SGame sgame,
			ISEntity activator,
			SPlayer splayer,
			SCardAbility ability
		) {
			if (ability.Data.targetFlags.HasAnyFlags(TargetFlagPreset.CardsInLibrary | TargetFlag.InLibrary)) {
				int targetPlayer = ability.GetDeducedTargetPlayer(sgame, activator, splayer);
				if (targetPlayer != -1 && PresentationQueue.Instance.IsBlocked(sgame.GetPlayer(targetPlayer).Iid, PresentationChannel.Library)) {
					return false;
				}
			}

			if (ability.Data.targetFlags.HasAnyFlags(TargetFlagPreset.CardsInGraveyard | TargetFlag.InGraveyard)) {
				int targetPlayer = ability.GetDeducedTargetPlayer(sgame, activator, splayer);
				if (targetPlayer != -1 && PresentationQueue.Instance.IsBlocked(sgame.GetPlayer(targetPlayer).Iid, PresentationChannel.Graveyard)) {
					return false;
				}
			}

			//IN-HAND uses two specific combos of Relation/Mask, which makes the logic a bit different.
			if (ability.Data.targetFlags.HasAnyFlags(TargetFlagPreset.CardsInHand)) {
				int targetPlayer = ability.GetDeducedTargetPlayer(sgame, activator, splayer);
				// Hand targeting checks the All channel rather than a zone-specific one.
				if (targetPlayer != -1 && PresentationQueue.Instance.IsBlocked(sgame.GetPlayer(targetPlayer).Iid, PresentationChannel.All)) {
					return false;
				}
			}

			return true;
		}

		#endregion

		/// <summary>
		/// The Conditional attributes remove calls to these empty hooks, including evaluation of
		/// their arguments, from builds without UNITY_EDITOR or DEVELOPMENT_BUILD.
		/// </summary>
		[Conditional("UNITY_EDITOR")]
		[Conditional("DEVELOPMENT_BUILD")]
		public static void DebugAbility(params object[] unused) {
		}

		[Conditional("UNITY_EDITOR")]
		[Conditional("DEVELOPMENT_BUILD")]
		public static void DebugAbilitySkip(params object[] unused) {
		}

		#region Flags

		/// <summary>
		/// Bits stored in SCardAbility.flags, with masks below that group them; bits 20 and 21 have
		/// no member.
		/// </summary>
		[Flags]
		public enum Flags {
			None = 0,

			/// <summary>
			/// Expiry bits read by SetExpiry: the phase bits choose end or beginning of turn, and
			/// ExpiresTargetNextTurn or ExpiresNextTurn choose which turn.
			/// </summary>
			ExpiresAtEndOfTurn = 1 << 0,
			ExpiresAtBeginningOfTurn = 1 << 1,
			ExpiresTargetNextTurn = 1 << 2,
			ExpiresWhenSourceLeaves = 1 << 3,
			ExpiresWhenSourceOutOfRange = 1 << 4,
			ExpiresWhenSourceUnoccupied = 1 << 5,
			PersistOutOfPlay = 1 << 6,
			GrantToDead = 1 << 7,
			ExpiresWhenSourceNotOwner = 1 << 8,
			ExpiresWhenSourceNotAlly = 1 << 9,
			ExpiresWhenSourceNotEnemy = 1 << 10,
			Unsilenceable = 1 << 11,
			TriggersFromGraveyard = 1 << 12,
			TriggersFromHand = 1 << 13,
			/// <summary>
			/// Kept in sync with persistWhileEval by calculateCachedPersistWhile.
			/// </summary>
			PersistWhileEval = 1 << 14,
			ExpiresNextTurn = 1 << 15,
			AbilityIid = 1 << 16,
			HideFromPreview = 1 << 17,
			ExecuteImmediately = 1 << 18,
			Unsourced = 1 << 19,

			/// <summary>
			/// Set or cleared by SetTagRequirements.
			/// </summary>
			IsTagRestrictedAbility = 1 << 22,

			IsConditionEvalAffectedByChangeController = 1 << 23,

			/// <summary>
			/// These bits, together with Suppressed and Removed, feed IsAlive, IsSuppressed and
			/// IsFailedConditionEval.
			/// </summary>
			FailedConditionEval = 1 << 24,
			SuppressedSourceAbility = 1 << 25,
			AbilitySource = 1 << 26,
			AbilitySourceUnoccupied = 1 << 27,
			AbilitySourceRanged = 1 << 28,

			//Local flags
			NonBaseAbility = 1 << 29,
			Suppressed = 1 << 30,
			/// <summary>
			/// Removed is the sign bit, so the enum's int value is negative whenever it is set;
			/// Checksum's cast to uint keeps the same bits.
			/// </summary>
			Removed = 1 << 31,

			//Masks
			ExpireAtPhaseMask = ExpiresAtEndOfTurn | ExpiresAtBeginningOfTurn,
			DataMask = AbilitySource | AbilitySourceRanged,
			/// <summary>
			/// Covers bits 0 to 24, up to FailedConditionEval, plus the three ability-source bits.
			/// It leaves out SuppressedSourceAbility and the local bits.
			/// </summary>
			StackingCompareMask = ((1 << 25) - 1) | AbilitySource | AbilitySourceUnoccupied | AbilitySourceRanged,
			/// <summary>
			/// Groups the three bits that end the ability when its source's relation changes.
			/// </summary>
			ExpiresWhenSourceRelationChanged = ExpiresWhenSourceNotOwner | ExpiresWhenSourceNotAlly |
				ExpiresWhenSourceNotEnemy,
			SourcedMask = ExpiresWhenSourceLeaves | ExpiresWhenSourceOutOfRange |
				ExpiresWhenSourceUnoccupied,

		}
		#endregion
	}
}
