/*
 * Turns ability data into card UI: icons come from one sprite sheet, loaded on first use into a
 * name-keyed dictionary, and card text is built into a StringBuilder from localized format
 * strings, cost glyphs and keyword names. BuildCardText drives the text. It writes abilities with
 * a negative keywordOrder on the first line, then action, move and energy counts, then every
 * keyword whose effect flags or cached value is present, and then each other ability through
 * appendAbilityDesc. appendAbilityDesc uses appendCost for Activate-triggered abilities. Material
 * strings from CardTextMaterials are placed around glyph characters to switch text styles. Other
 * static helpers evaluate target counts, play effects when condition-evaluated abilities change,
 * and combine effect flags.
 */
using BrisaTec;
using BrisaTec.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BrisaTec.Ccg
{
    public class CardAbilities
    {
        /// <summary>
        /// Passed to AssetBundleLoader when the sprite sheet is loaded for the first time.
        /// </summary>
        string AbilityIconPath = @"Sprites/ability"; // Do not localize!!!
        /// <summary>
        /// Created by initialize on the first icon lookup; every static icon method goes through
        /// this one instance.
        /// </summary>
        static CardAbilities instance { get; set; }

        /// <summary>
        /// Maps sprite name to sprite. Dictionary.Add throws if the sheet holds two sprites with
        /// the same name.
        /// </summary>
        Dictionary<string, Sprite> byname;

        /// <summary>
        /// Keeps only the sub-assets that are Sprites: the as cast yields null for other types, and
        /// Unity's bool conversion is false for null. A null load result leaves the dictionary
        /// empty.
        /// </summary>
        void loadIcons(string path)
        {
            UnityEngine.Object[] icons = AssetBundleLoader.Instance.LoadAssetWithSubAssets(path);
            if(icons != null)
            {
                foreach (UnityEngine.Object asset in icons)
                {
                    Sprite sprite = asset as Sprite;
                    if(sprite)
                        byname.Add(sprite.name, sprite);
                }
            }
        }

        /// <summary>
        /// The dictionary is created before loading, so even an empty result stops later calls from
        /// loading again.
        /// </summary>
        void loadIcons()
        {
            if(byname == null)
            {
                byname = new Dictionary<string, Sprite>();
                loadIcons(AbilityIconPath);
            }
        }

        static void initialize()
        {
            if(instance == null)
            {
                instance = new CardAbilities();
                instance.loadIcons();
            }
        }

        /// <summary>
        /// Returns null in three cases. First, the ability is tooltip-only and tooltip is false;
        /// for example, tooltipOnlyIcon true with the default tooltip false skips the lookup.
        /// Second, iconName is empty. Third, the name is missing from the sheet, which also logs a
        /// warning.
        /// </summary>
        public static Sprite GetAbilityIcon(CardAbilityData abilityData, bool tooltip = false)
        {
            initialize();
            Sprite ret = null;
            if(tooltip || abilityData.tooltipOnlyIcon == false)
            {
                if(string.IsNullOrEmpty(abilityData.iconName) == false)
                {
                    if(instance.byname.TryGetValue(abilityData.iconName, out ret) == false)
                        XDebug.LogWarning("Icon name '{0}' not found in sprite sheet", abilityData.iconName);
                }
            }
            return ret;
        }

        /// <summary>
        /// Same lookup as GetAbilityIcon but keyed on actionIcon, with no tooltip gating.
        /// </summary>
        public static Sprite GetActionIcon(CardAbilityData abilityData)
        {
            initialize();
            Sprite ret = null;
            if (string.IsNullOrEmpty(abilityData.actionIcon) == false)
            {
                if (instance.byname.TryGetValue(abilityData.actionIcon, out ret) == false)
                    XDebug.LogWarning("Action Icon '{0}' not found in sprite sheet", abilityData.actionIcon);
            }
            return ret;
        }

        /// <summary>
        /// Returns false and appends nothing when the keyword's name has no localization entry.
        /// Otherwise it formats with args; AppendFormat throws FormatException if the string refers
        /// to an argument index beyond args.
        /// </summary>
        public static bool BuildKeyword(StringBuilder strb, CardEffect.KeywordData keyworddata, object[] args)
        {
            if (Localization.ContainsKey(keyworddata.data.name) == false)
                return false;
            
            string formatstr = Localization.Get(keyworddata.data.name);
            strb.AppendFormat(formatstr, args);
            return true;
        }

        /// <summary>
        /// Returns false when the ability name has no localization entry. Otherwise it formats the
        /// localized name with the ability's values.
        /// </summary>
        public static bool BuildAbilityName(StringBuilder strb, SCardAbility ability)
        {
            if (Localization.ContainsKey(ability.Data.name) == false)
                return false;

            var localizedName = Localization.Get(ability.Data.name);
            // Each value is copied into an object array so AppendFormat receives them as separate
            // format arguments {0}, {1} and so on.
            object[] values = new object[ability.Values.Length];
            for(int i = 0; i < ability.Values.Length; ++i)
                values[i] = ability.Values[i];
            try
            {
                strb.AppendFormat(localizedName, values);
            }
            catch(FormatException e)
            {
                // The log uses GUID.Invalid when Data is null.
                GUID logID = GUID.Invalid;
                var abilityData = ability.Data;
                if (abilityData != null)
                    logID = abilityData.guid;
                // Arguments are listed bracketed; values 2 and 5 print as "[2], [5]".
                var message = string.Format("Failed to format ability name: {0}[{1}] with args: {2}",
                    localizedName, logID,
                    string.Join(", ", values.Select(a => string.Format("[{0}]", a)).ToArray()));


                XDebug.LogError(message);
                // The error is logged and then rethrown with the original as inner exception, so
                // callers still see the failure.
                throw new FormatException(message, e);
            }
            return true;
        }

        /// <summary>
        /// Offsets the cost by 16 to get the glyph character: cost 0 gives char 16, cost 3 gives
        /// char 19.
        /// </summary>
        public static char ToManaCharCode(int clearManaCost)
        {
            return (char)(16 + clearManaCost);
        }

        /// <summary>
        /// Builds the cost prefix in its own builder so that, for a removed ability, the whole
        /// prefix can be grayed in one pass before it is appended.
        /// </summary>
        static void appendCost(StringBuilder strb, CardData carddata, SCardAbility ability, CardTextMaterials cardTextMaterials)
        {
            StringBuilder strbCost = new StringBuilder();
            SCardAbilityCost cost = ability.Cost;
            // Stays true until any cost part is written; it decides both the ", " separators and
            // the zero-cost fallback.
            bool bCostNone = true;

            if (cost != null)
            {
                if(cost.costMana != null)
                {
                    // The length check guards the Clear index before it is read; a positive clear
                    // cost becomes one numbered glyph via ToManaCharCode.
                    if(cost.costMana.Length > (int)ManaType.Clear && cost.costMana[(int)ManaType.Clear] > 0)
                    {
                        strbCost.AppendFormat("{0}{1}{2}", cardTextMaterials.GlyphTextMaterial, 
                            ToManaCharCode(cost.costMana[(int)ManaType.Clear]), cardTextMaterials.NormalTextMaterial);
                        bCostNone = false;
                    }
                    // For every mana index below both the array length and ManaTypeCount, the
                    // type's char code is repeated once per point: a cost of 2 in one type appends
                    // its glyph twice.
                    for (int i = 0; i < cost.costMana.Length && i < ManaTypes.ManaTypeCount; ++i)
                    {
                        if(cost.costMana[i] > 0)
                        {
                            for(int count = 0; count < cost.costMana[i]; ++count)
                                strbCost.Append(ManaTypeExtensions.ManaTypeToTextEntry[i].FormattedCharCode);
                            bCostNone = false;
                        }
                    }
                }
                if(cost.costEnergy > 0)
                {
                    strbCost.AppendFormat("{0}{1}{2}{3}", cost.costEnergy, cardTextMaterials.GlyphTextMaterial,
                        '\u000F', cardTextMaterials.NormalTextMaterial);
                    bCostNone = false;
                }
                // A negative energy cost only logs a warning. It still counts as a written cost,
                // so the zero-mana glyph is not added even though nothing was appended.
                if(cost.costEnergy < 0) 
                {
                    XDebug.LogWarning(ability.Data.name + " needs update");
                    bCostNone = false;
                }
                if(cost.costAction && carddata.type != CardType.Power)
                {
                    strbCost.AppendFormat("{0}{1}{2}", cardTextMaterials.GlyphTextMaterial,
                        '\u0001', cardTextMaterials.NormalTextMaterial);
                    bCostNone = false;
                }
                if(cost.costEnergyAction)
                {
                    strbCost.AppendFormat("{0}{1}{2}", cardTextMaterials.GlyphTextMaterial,
                        '\u001A', cardTextMaterials.NormalTextMaterial);
                    bCostNone = false;
                }
                if(cost.costDiscardCards > 0)
                {
                    // The textual costs are joined with ", " only after something was written. For
                    // example, energy 2 plus one discard gives the energy text, ", ", the
                    // formatted Discard1Desc, and then ": ".
                    if(bCostNone == false)
                        strbCost.Append(", ");
                    strbCost.AppendFormat(Localization.Get(cost.costDiscardCards == 1 ? "Discard1Desc" : "DiscardNDesc"), cost.costDiscardCards);
                    bCostNone = false;
                }
                if(cost.costSacrificeGem > 0)
                {
                    if(bCostNone == false)
                        strbCost.Append(", ");
                    strbCost.AppendFormat(Localization.Get(cost.costSacrificeGem == 1 ? "Sac1GemDesc" : "SacNGemDesc"), cost.costSacrificeGem);
                    bCostNone = false;
                }
                if(cost.costCreatureLife > 0)
                {
                    if(bCostNone == false)
                        strbCost.Append(", ");
                    strbCost.AppendFormat(Localization.Get("CreatureLifeCostDesc"), cost.costCreatureLife);
                    bCostNone = false;
                }
                if(cost.costPlayerLife > 0)
                {
                    if(bCostNone == false)
                        strbCost.Append(", ");
                    strbCost.AppendFormat(Localization.Get("PlayerLifeCostDesc"), cost.costPlayerLife);
                    bCostNone = false;
                }
                if(cost.costSacrificeSelf == true)
                {
                    if (bCostNone == false)
                        strbCost.Append(", ");
                    strbCost.AppendFormat(Localization.Get("SacrificeSelf"));
                    bCostNone = false;
                }
                if(cost.costSacrificeCreature > 0)
                {
                    if(bCostNone == false)
                        strbCost.Append(", ");
                    strbCost.AppendFormat(Localization.Get(cost.costSacrificeCreature == 1 ? "SacACreature" : "SacNCreatures"), cost.costSacrificeCreature);
                    bCostNone = false;
                }
            }
            // When no part was written, a zero-mana glyph is shown, so an activated ability always
            // shows a cost before its ": ".
            if(bCostNone)
            {
                strbCost.AppendFormat("{0}{1}{2}", cardTextMaterials.GlyphTextMaterial, ToManaCharCode(0), cardTextMaterials.NormalTextMaterial);
            }

            strbCost.Append(": ");
            string cost_str = strbCost.ToString();
            if (ability.IsRemoved)
                cost_str = CardTextMaterials.ReplaceWithGrayMaterials(cost_str);

            strb.Append(cost_str);
        }

        /// <summary>
        /// When lines is null, everything goes into strb as one stream, with ability descriptions
        /// separated by "\n". When lines is given, the header is added as the first entry if it is
        /// non-empty, then strb is cleared for each ability and each non-empty description becomes
        /// its own entry. In that mode strb ends holding only the last ability's text.
        /// </summary>
        public static void BuildCardText(StringBuilder strb, List<string> lines, CardData carddata, SActivationContext activationContext,
            SAbilities sabilities, ushort standardActions, ushort moveActions, int energy, CardTextMaterials cardTextMaterials,
            IBuildCardTextData buildData)
        {
            SCardAbility[] cardAbilities = sabilities.GetAbilities(carddata);
            for (int i = 0; i < cardAbilities.Length; i++)
            {
                SCardAbility ability = cardAbilities[i];
                // Abilities with a negative keywordOrder are written first, comma-separated on the
                // header line, before the counts and keywords.
                if(ability.Data.keywordOrder < 0 )
                {
                    appendAbilityDesc(strb, lines, carddata, activationContext, i, ability, cardTextMaterials, buildData, true);
                }
            }
            string glyphMat = cardTextMaterials.GlyphTextMaterial;
            string normMat = cardTextMaterials.NormalTextMaterial;

            // A single standard action adds nothing; only counts of 2 or more are shown, as number
            // and glyph.
            if (standardActions > 1)
            {
                if (strb.Length > 0)
                    strb.Append(", ");
                strb.Append($"{normMat}{standardActions}{glyphMat}{'\u0001'}{normMat}");
            }

            if (moveActions > 0)
            {
                if (strb.Length > 0)
                    strb.Append(", ");
                strb.Append($"{normMat}{moveActions}{glyphMat}{'\uE002'}{normMat}");
            }

            if(carddata.HasEnergy && energy >= 0)
            {
                if (strb.Length > 0)
                    strb.Append(", ");
                // Argument order gives normal material, energy, glyph material, glyph character,
                // normal material. A negative energy value hides the entry entirely.
                strb.AppendFormat("{2}{0}{1}{3}{2}", energy, glyphMat, normMat, '\u000F');
            }

            CardEffectFlagSet effectFlags;

            // The editor shows the flags of every ability. In play, VisibleCardEffectFlags drops
            // abilities that are not alive or not revealed, and removes suppressed flags.
            if(buildData.IsEditor)
            {
                effectFlags = sabilities.GetEffectFlags(carddata);
            }
            else
            {
                effectFlags = VisibleCardEffectFlags(sabilities, carddata);
            }

            foreach (CardEffect.KeywordData pair in CardEffect.KeywordList)
            {
                bool bDisplayKeyword = false;
                object[] values = new object[0];

                // Only the keyword's first effect is consulted. A matching flag shows the keyword
                // with no arguments; otherwise a non-zero cached value shows it with that value as
                // {0}, so a cached 3 fills {0} with 3.
                CardEffectFlagSet keywordEffectFlags = pair.data.effects[0].Effect.Flags;
                CardEffect.EffectCache cache = pair.data.effects[0].Effect.CacheIndex;

                if (keywordEffectFlags != CardEffectFlagSet.None && (effectFlags & keywordEffectFlags).HasAnyFlags)
                {
                    bDisplayKeyword = true;
                }
                else if (cache != CardEffect.EffectCache.None)
                {
                    int value = sabilities.GetCachedValue(carddata, cache);
                    if (value != 0)
                    {
                        values = new object[1] { value };
                        bDisplayKeyword = true;
                    }
                }

                // The Silenced keyword is hidden while the card carries the Unsilenceable flag,
                // even if its flag or value matched.
                if(pair.type == CardEffect.Type.Silenced && effectFlags.HasFlags(CardEffectFlag.Unsilenceable))
                    bDisplayKeyword = false;

                if (bDisplayKeyword)
                {
                    if (strb.Length > 0)
                        strb.Append(", ");

                    // With broken stealth, the Stealth keyword gets the same "\\3" prefix used for
                    // removed abilities, in place of the link material.
                    if(pair.type == CardEffect.Type.Stealth && buildData.HasBrokenStealth)
                        strb.Append("\\3");
                    else
                        strb.Append(cardTextMaterials.LinkTextMaterial);

                    try
                    {
                        // Any formatting error is swallowed so one bad keyword string does not
                        // stop the rest of the card text; the normal material is still appended
                        // afterwards.
                        BuildKeyword(strb, pair, values);
                    }
                    catch { }
                    strb.Append(cardTextMaterials.NormalTextMaterial);
                }
            }

            if (lines != null && strb.Length > 0)
                lines.Add(strb.ToString());

            // Abilities with keywordOrder 0 or more come after the header, in ability order.
            for (int i = 0; i < cardAbilities.Length; i++)
            {
                SCardAbility ability = cardAbilities[i];
                if(ability.Data.keywordOrder >= 0)
                {
                    if (lines == null)
                        appendAbilityDesc(strb, lines, carddata, activationContext, i, ability, cardTextMaterials, buildData);
                    else
                    {
                        strb.Clear();
                        appendAbilityDesc(strb, lines, carddata, activationContext, i, ability, cardTextMaterials, buildData);
                        if(strb.Length > 0)
                            lines.Add(strb.ToString());
                    }
                }
            }
        }
		
		/// <summary>
		/// Appends one ability's description. The highlighted ability uses the default materials;
		/// when some ability is highlighted, every other one is grayed.
		/// </summary>
		static void appendAbilityDesc(StringBuilder strb, List<string> lines, CardData carddata,
            SActivationContext activationContext, int ii, SCardAbility ability,
            CardTextMaterials originalCardTextMaterials, IBuildCardTextData buildData, bool keywordLine = false)
        {
            CardTextMaterials cardTextMaterials = (ii == buildData.HighlightedAbilityIndex) ?
                CardTextMaterials.Default : originalCardTextMaterials;
            string description;

            // The editor override is used in the editor, or when there is no game or the match
            // type is None, and only if the override is non-empty.
            if((buildData.IsEditor ||
                (activationContext.sgame == null ||
                activationContext.sgame.MatchType == MatchType.None)) &&
                !string.IsNullOrEmpty(ability.Data.EditorDescriptionOverride))
                description = ability.Data.EditorDescriptionOverride;
            else if (ability.Data.alternativeDescriptionEval != null)
            {
                long alternativeValue = ability.Data.alternativeDescriptionEval
                    .Evaluate(ref activationContext);
                // The evaluated number is appended to the description key itself, so key "Desc"
                // with value 2 looks up "Desc2".
                description = ability.Data.description + alternativeValue;
            }
            else
                description = ability.Data.description;
			
            // Visible only when every one of these holds: not suppressed; a failed condition is
            // allowed unless HideIfFailedConditionEval is set; a removed ability only when
            // DisableOnActivate is set; and revealed to the local player, or in the editor.
            bool bAbilityVisible = ability.IsSuppressed == false &&
                (ability.IsFailedConditionEval == false ||
                (ability.IsFailedConditionEval && !ability.Data.HideIfFailedConditionEval)) &&
                ((!ability.IsRemoved) ||
                (ability.IsRemoved && ability.IsRemoved && ability.Data.DisableOnActivate)) &&
                (Player.IsAbilityRevealedToLocalPlayer(ability) || buildData.IsEditor);

            if (bAbilityVisible && !string.IsNullOrEmpty(description))
            {
                // Header-line abilities are separated by ", ". In stream mode, with lines null,
                // each description starts on a new line. In separate-lines mode no separator is
                // added, since each ability is its own entry.
                if (keywordLine)
                {
                    if (strb.Length > 0)
                        strb.Append(", ");
                }
                else if (lines == null)
                    strb.Append("\n");

                strb.Append(ability.IsRemoved ? "\\3" : cardTextMaterials.NormalTextMaterial);

                string descriptionFormat = Localization.Get(description);
                // Removed abilities, and abilities other than the highlighted one, get their
                // format string grayed.
                if (ability.IsRemoved ||
                    (buildData.HighlightedAbilityIndex >= 0 && ii != buildData.HighlightedAbilityIndex))
                    descriptionFormat = CardTextMaterials.ReplaceWithGrayMaterials(descriptionFormat);

                if(ability.IsTriggered(Trigger.Activate))
                    appendCost(strb, carddata, ability, cardTextMaterials);
				
                // Slots 0 to 2 hold the ability's three values and slots from 3 hold evaluated
                // values. With two evals the array has 5 entries and the format can use {3} and
                // {4}; a null eval leaves an empty string.
                int numValueEvals = ability.Data.descriptionValueEvals != null ?
                    ability.Data.descriptionValueEvals.Length : 0;
                string[] values = new string[3 + numValueEvals];
                // Slot 0 may be a card GUID, shown as the localized card name with "UnknownCard"
                // when the lookup fails; a localization key, shown localized; or a raw string.
                if (ability.Data.IsValuesCardGuid)
                {
                    string cardName = Localization.Get("UnknownCard");
                    var guid = ability.Values[0].EvaluateGuid(ref activationContext);
                    var cardData = CardDatabase.Instance.GetCardData(guid, "BuildCardText");
                    if(cardData != null)
                        cardName = Localization.Get(cardData.name);
                    values[0] = cardName;
                }
                else if (ability.Data.IsValuesStringKey)
                    values[0] = Localization.Get(ability.Values[0].String);
                else
                    values[0] = ability.Values[0].String;
                values[1] = ability.Values[1].String;
                values[2] = ability.Values[2].String;
                
				for (int dvi = 0; dvi < numValueEvals; dvi++)
                {
                    if (ability.Data.descriptionValueEvals[dvi] != null)
                    {
                        var evalValue = ability.Data.descriptionValueEvals[dvi]
                            .EvaluateUntyped(ref activationContext).ToString();
                        values[3 + dvi] = evalValue;
                    }
                    else
                        values[3 + dvi] = string.Empty;
                }
                
                // The card and ability names are passed to TryAppendFormat with the format and
                // values, so a failed format can be reported with them.
                var errorMsg = string.Format("Error building text for card:{0}  ability:{1}",
                    carddata.name, ability.Data.name);
                XString.TryAppendFormat(strb, errorMsg, descriptionFormat, values);
            }
        }

        /// <summary>
        /// Returns false at the first ability whose min or max target count is not 1 and that does
        /// not target player cards; abilities that target player cards are exempt. No abilities at
        /// all gives true. Each ability is evaluated with a fresh context.
        /// </summary>
        public static bool UseSingleTargetTargetingController(SGame sgame, ISEntity sentity, TriggerSet triggers)
        {
            SCardAbility[] abilities = sentity.Abilities.GetAbilitiesForTrigger(sentity.CardData, triggers);

            for (int i = 0; i < abilities.Length; ++i)
            {
                SCardAbility ability = abilities[i];

                var tempActivationContext = new SActivationContext(sgame, sentity, triggers);
                int targetsMin = (int)ability.TargetsMin.Evaluate(ref tempActivationContext);
                int targetsMax = (int)ability.TargetsMax.Evaluate(ref tempActivationContext);
                if (targetsMin != 1 || targetsMax != 1)
                    if (ability.Data.targetFlags.HasAnyFlags(TargetFlagPreset.PlayerCard) == false)
                        return false;
            }

            return true;
        }

        /// <summary>
        /// Both counts default to 1. Every ability targeting player cards overwrites them, so the
        /// last such ability wins; starget is in the context so the counts can depend on the
        /// target.
        /// </summary>
        public static void GetPlayerCardTargetCounts(SGame sgame, ISEntity sentity, TriggerSet triggers,
            ISEntity starget, out int targetsMin, out int targetsMax)
        {
            targetsMin = 1;
            targetsMax = 1;

            SCardAbility[] abilities = sentity.Abilities.GetAbilitiesForTrigger(sentity.CardData, triggers);
            for (int i = 0; i < abilities.Length; ++i)
            {
                SCardAbility ability = abilities[i];

                if (ability.Data.targetFlags.HasAnyFlags(TargetFlagPreset.PlayerCard))
                {
                    var activationContext = new SActivationContext(sgame, sentity, triggers, starget);
                    int min = (int)ability.TargetsMin.Evaluate(ref activationContext);
                    int max = (int)ability.TargetsMax.Evaluate(ref activationContext);
                    targetsMin = min;
                    targetsMax = max;
                }
            }
        }

        /// <summary>
        /// Does nothing for a null set. For each changed ability it plays the add or the remove
        /// effect, skipping abilities whose effect name is empty.
        /// </summary>
        public static void TryPlayConditionEvalAbilitiesFx(HashSet<GUID> changedConditionEvalAbilities,
            Entity entity, bool added)
        {
            if (changedConditionEvalAbilities != null)
            {
                foreach (GUID guid in changedConditionEvalAbilities)
                {
                    CardAbilityData abilityData = CardAbilityDatabase.Instance.GetCardAbilityData(guid);
                    if(XDebug.Verify(abilityData != null))
                    {
                        string fx = added ? abilityData.ConditionEvalFxAdd : abilityData.ConditionEvalFxRemove;
                        if (!string.IsNullOrEmpty(fx))
                        {
                            FxRoot.PlayFromResource(fx, new FxParams(entity, entity));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// ORs the effect and suppressed flags of alive, revealed abilities, then removes the
        /// suppressed ones: effects {A, B} with suppressed {B} give {A}. Suppression comes only
        /// from those same abilities, and a null ability list gives None.
        /// </summary>
        public static CardEffectFlagSet VisibleCardEffectFlags(SAbilities sabilities, CardData carddata)
        {
            var abilities = sabilities.GetAbilities(carddata);
            var effect = CardEffectFlagSet.None;
            var suppressedEffect = CardEffectFlagSet.None;

            if (abilities != null)
            {
                foreach (SCardAbility sCardAbility in abilities)
                {
                    if (sCardAbility.IsAlive && Player.IsAbilityRevealedToLocalPlayer(sCardAbility))
                    {
                        effect |= sCardAbility.Data.effectFlags;
                        suppressedEffect |= sCardAbility.Data.suppressedEffectFlags;
                    }
                }

                effect = effect & ~suppressedEffect;
            }

            return effect;
        }

        /// <summary>
        /// Unlike VisibleCardEffectFlags, this filters with IsActiveAbility rather than IsAlive and
        /// removes no suppressed flags.
        /// </summary>
        public static CardEffectFlagSet ActiveAndVisibleCardEffectFlags(CardData carddata, SAbilities abilities)
        {
            var effect = CardEffectFlagSet.None;
            foreach (var ability in abilities.GetAbilities(carddata))
            {
                if (abilities.IsActiveAbility(carddata, ability) && Player.IsAbilityRevealedToLocalPlayer(ability))
                {
                    effect |= ability.Data.effectFlags;
                }
            }

            return effect;
        }
    }
}
