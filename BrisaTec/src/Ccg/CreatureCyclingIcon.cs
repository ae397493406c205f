/*
 * Displays one icon of a creature's cycling icon set and defines the data types it can show.
 * CreatureCyclingIcon.Bind copies an ICyclingIconData's sprite and text into its renderers and
 * listens to the data's PropertyChanged event to keep the text current. Three data types implement
 * the interface: a shared generic icon from the UI database, an energy counter whose text follows
 * its value, and an ability icon cached per CardAbilityData. Each supplies a SortOrder.
 */
using System;
using System.Collections.Generic;
using BrisaTec;
using BrisaTec.Util;
using TMPro;
using UnityEngine;

namespace BrisaTec.Ccg
{
    public class CreatureCyclingIcon : MonoBehaviour
    {
        /// <summary>
        /// Each shared generic icon is created on first access from the UI database and reused
        /// afterwards. The standard-action icons sort at 0 and the move icon at 1.
        /// </summary>
        private static ICyclingIconData standardAction2;
        public static ICyclingIconData StandardAction2
        {
            get
            {
                if (standardAction2 == null)
                    standardAction2 = new CyclingIconDataGeneric(GlobalSingleton<GameDatabase>.Instance.uiData.CyclingIconStandardAction2, 0);
                return standardAction2;
            }
        }

        private static ICyclingIconData standardAction3;
        public static ICyclingIconData StandardAction3
        {
            get
            {
                if (standardAction3 == null)
                    standardAction3 = new CyclingIconDataGeneric(GlobalSingleton<GameDatabase>.Instance.uiData.CyclingIconStandardAction3, 0);
                return standardAction3;
            }
        }

        private static ICyclingIconData standardActionPlus;
        public static ICyclingIconData StandardActionPlus
        {
            get
            {
                if (standardActionPlus == null)
                    standardActionPlus = new CyclingIconDataGeneric(GlobalSingleton<GameDatabase>.Instance.uiData.CyclingIconStandardActionPlus, 0);
                return standardActionPlus;
            }
        }

        private static ICyclingIconData moveAction;
        public static ICyclingIconData MoveAction
        {
            get
            {
                if (moveAction == null)
                    moveAction = new CyclingIconDataGeneric(GlobalSingleton<GameDatabase>.Instance.uiData.CyclingIconMoveAction, 1);
                return moveAction;
            }
        }

        public LerpToggle LerpToggleSprite;
        public LerpToggle LerpToggleText;
        public SpriteRenderer SpriteRenderer;
        public TextMeshPro TextMeshPro;
        public Animator Animator;

        private ICyclingIconData Data;

        /// <summary>
        /// The sprite and text toggles are always set together, and the getters read only the
        /// sprite toggle.
        /// </summary>
        public bool LerpToggleIsOn
        {
            get
            {
                return LerpToggleSprite.IsOn;
            }
            set
            {
                LerpToggleSprite.IsOn = value;
                LerpToggleText.IsOn = value;
            }
        }

        public float TransitionSec
        {
            get
            {
                return LerpToggleSprite.TransitionSec;
            }
            set
            {
                LerpToggleSprite.TransitionSec = value;
                LerpToggleText.TransitionSec = value;
            }
        }

        public float ConversionProportion
        {
            get
            {
                return LerpToggleSprite.ConversionProportion;
            }
            set
            {
                LerpToggleSprite.ConversionProportion = value;
                LerpToggleText.ConversionProportion = value;
            }
        }

        public string Text
        {
            get
            {
                return TextMeshPro.text;
            }
            set
            {
                TextMeshPro.text = value;
            }
        }

        /// <summary>
        /// Unsubscribes from the previous data first so it no longer updates this icon. Binding
        /// null leaves the current sprite and text in place.
        /// </summary>
        public void Bind(ICyclingIconData data)
        {
            if (Data != null)
            {
                Data.PropertyChanged -= onDataPropertyChanged;
            }

            Data = data;

            if (Data != null)
            {
                SpriteRenderer.sprite = Data.Sprite;
                TextMeshPro.text = Data.Text;

                Data.PropertyChanged += onDataPropertyChanged;
            }
        }

        /// <summary>
        /// Property names other than Text are ignored.
        /// </summary>
        private void onDataPropertyChanged(object sender, PropertyChangedArgs args)
        {
            switch (args.PropertyName)
            {
                case "Text":
                    TextMeshPro.text = Data.Text;
                    break;
            }
        }
    }

    /// <summary>
    /// Energy counter icon with no sprite. Its text is the energy value followed by a TextMeshPro
    /// inline sprite tag, and it sorts at 2, after the generic icons.
    /// </summary>
    class CyclingEnergyIconData : ICyclingIconData
    {
        public Sprite Sprite
        {
            get
            {
                return null;
            }
        }

        private int energy = 0;
        public int Energy
        {
            get
            {
                return energy;
            }
            set
            {
                // Passes the backing field by reference with the property name Text, since the
                // displayed text is what changes with energy.
                PropertyChangedUtil.RaiseIf(this, PropertyChanged, ref energy, value, "Text");
            }
        }

        public string Text
        {
            get
            {
                // With energy 3 this produces 3<sprite name="energy">.
                return string.Format("{0}<sprite name=\"energy\">", energy);
            }
        }

        public ulong SortOrder
        {
            get
            {
                return 2;
            }
        }

        public string AnimationNameBase
        {
            get
            {
                return "energy";
            }
        }

        public event EventHandler<PropertyChangedArgs> PropertyChanged;

        /// <summary>
        /// Copies the creature's energy once, without raising PropertyChanged.
        /// </summary>
        public CyclingEnergyIconData(Creature creature)
        {
            this.energy = creature.Energy;
        }
    }

    /// <summary>
    /// Ability icon data shared per CardAbilityData through a static cache that is never cleared.
    /// </summary>
    class CyclingAbilityIconData : ICyclingIconData
    {
        private static readonly Dictionary<CardAbilityData, CyclingAbilityIconData> AbilityDataToCyclingIconData = new Dictionary<CardAbilityData, CyclingAbilityIconData>();

        public Sprite Sprite
        {
            get; private set;
        }

        public string Text
        {
            get
            {
                return null;
            }
        }

        public ulong SortOrder
        {
            get; private set;
        }

        public string AnimationNameBase
        {
            get
            {
                return this.CardAbilityData.iconName;
            }
        }

        /// <summary>
        /// The icon never changes, so handlers are discarded instead of stored.
        /// </summary>
        public event EventHandler<PropertyChangedArgs> PropertyChanged
        {
            add { }
            remove { }
        }

        public readonly CardAbilityData CardAbilityData;

        private CyclingAbilityIconData(CardAbilityData cardAbilityData, Sprite sprite)
        {
            CardAbilityData = cardAbilityData;
            Sprite = sprite;

            SortOrder = CalculateSortOrder(cardAbilityData);
        }

        /// <summary>
        /// Fills the cache on a miss. When the ability has no icon sprite, null is cached, so later
        /// calls return null without looking the sprite up again.
        /// </summary>
        public static ICyclingIconData Get(CardAbilityData abilityData)
        {
            if (!AbilityDataToCyclingIconData.TryGetValue(abilityData, out CyclingAbilityIconData cyclingIconData))
            {
                Sprite sprite = CardAbilities.GetAbilityIcon(abilityData);
                if (sprite != null)
                {
                    cyclingIconData = new CyclingAbilityIconData(abilityData, sprite);
                }

                AbilityDataToCyclingIconData.Add(abilityData, cyclingIconData);
            }

            return cyclingIconData;
        }

        /// <summary>
        /// Packs keywordOrder, with negative values clamped to 0, into the high 32 bits and the
        /// name's hash code, taken as unsigned, into the low 32. Keyword order therefore decides
        /// first and the hash only orders ties; keywordOrder 3 with a hash of -1 gives (3 &lt;&lt;
        /// 32) | 0xFFFFFFFF.
        /// </summary>
        private static ulong CalculateSortOrder(CardAbilityData abilityData)
        {
            return 
                (ulong)(abilityData.keywordOrder > 0 ? abilityData.keywordOrder : 0) << 32 | // high
                (uint)abilityData.name.GetHashCode(); // low
        }
    }

    /// <summary>
    /// Fixed sprite and sort order with no text, used for the static shared icons in
    /// CreatureCyclingIcon.
    /// </summary>
    class CyclingIconDataGeneric : ICyclingIconData
    {
        public Sprite Sprite
        {
            get; private set;
        }

        public string Text
        {
            get
            {
                return null;
            }
        }

        public ulong SortOrder
        {
            get; private set;
        }

        public string AnimationNameBase
        {
            get
            {
                return "";
            }
        }

        public event EventHandler<PropertyChangedArgs> PropertyChanged
        {
            add { }
            remove { }
        }

        public CyclingIconDataGeneric(Sprite sprite, ulong sortOrder)
        {
            Sprite = sprite;
            SortOrder = sortOrder;
        }
    }
}
