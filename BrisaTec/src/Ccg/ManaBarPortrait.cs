/*
 * Compact mana bar showing one pip per mana type that has gems or unused mana, packed into pip
 * slots from slot 0. Types are visited in display order, forward or reversed by LeftToRight. Pips
 * are created from a prefab the first time a slot needs one and hidden when the slot has nothing
 * to show.
 */
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    public class ManaBarPortrait : ManaBarBase
    {
        public Transform[] pips;

        public ManaBarPortraitPip pipPrefab;

        public bool LeftToRight;

        public override void UpdateMana(RefreshCause refreshCause, int[] gems, int[] mana, int[] temp)
        {
            // Base first so the bubble and stored counts update; this bar keeps no previous state
            // of its own.
            base.UpdateMana(refreshCause, gems, mana, temp);

            if (!XDebug.Verify(pips != null))
            {
                return;
            }

            int index = 0;

            // Right to left starts at the last display entry: with six entries it visits 5 down to
            // 0.
            int startIndex = LeftToRight ? 0 : BrisaTec.Util.GlobalSingleton<GameDatabase>.Instance.uiData.ManaDisplayOrder.Length - 1;
            int increment = LeftToRight ? 1 : -1;

            // Iterate the mana types in order.
            for (int displayIndex = startIndex; displayIndex >= 0 && displayIndex < BrisaTec.Util.GlobalSingleton<GameDatabase>.Instance.uiData.ManaDisplayOrder.Length; displayIndex += increment)
            {
                int manaTypeIndex = (int)BrisaTec.Util.GlobalSingleton<GameDatabase>.Instance.uiData.ManaDisplayOrder[displayIndex];
                // Display entries at or past ManaTypeCount get no pip.
                if (manaTypeIndex < ManaTypes.ManaTypeCount)
                {
                    int tempCount = temp != null ? temp[manaTypeIndex] : 0;
                    int gemCount = gems != null ? gems[manaTypeIndex] : 0;
                    // The shown count includes temp: mana 2 and temp 1 display 3.
                    int unusedCount = (mana != null ? mana[manaTypeIndex] : 0) + tempCount;

                    if (unusedCount > 0 || gemCount > 0)
                    {
                        setPip(index++, (ManaType)manaTypeIndex, gemCount, unusedCount);
                    }
                }
            }

            // Slots past the last used one are cleared so pips from an earlier update are hidden.
            while (index < pips.Length)
            {
                setPip(index, ManaType.Clear, 0, 0);
                ++index;
            }
        }

        /// <summary>
        /// Reuses the slot's existing pip if there is one. No pip is created for an empty slot. A
        /// type past manaSymbols keeps its previous sprite, and the Count value gets the blank gem.
        /// </summary>
        private void setPip(int index, ManaType manaType, int gemCount, int unusedCount)
        {
            if (!XDebug.Verify(pips != null && index < pips.Length))
            {
                return;
            }

            // Check for an already existing pip.
            ManaBarPortraitPip pip = pips[index].GetComponentInChildren<ManaBarPortraitPip>();
            if (pip == null)
            {
                if (gemCount <= 0 && unusedCount <= 0)
                {
                    return;
                }

                if (!XDebug.Verify(pipPrefab != null))
                {
                    return;
                }

                pip = Instantiate(pipPrefab, pips[index]);
            }

            if (!XDebug.Verify(pip != null))
            {
                return;
            }

            if (gemCount <= 0 && unusedCount <= 0)
            {
                // No mana, so disable the pip.
                pip.gameObject.SetActive(false);
            }
            else
            {
                pip.gameObject.SetActive(true);

                if (XDebug.Verify(pip.Gem != null))
                {
                    if (manaType == ManaType.Count)
                    {
                        pip.Gem.sprite = BrisaTec.Util.GlobalSingleton<GameDatabase>.Instance.uiData.BlankManaGem;
                    }
                    else if ((int)manaType < BrisaTec.Util.GlobalSingleton<GameDatabase>.Instance.uiData.manaSymbols.Length)
                    {
                        pip.Gem.sprite = BrisaTec.Util.GlobalSingleton<GameDatabase>.Instance.uiData.manaSymbols[(int)manaType];
                    }

                    pip.Gem.color = BrisaTec.Util.GlobalSingleton<GameDatabase>.Instance.uiData.UnspentManaGemColor;
                }

                if (XDebug.Verify(pip.Count != null))
                {
                    pip.Count.Text = unusedCount.ToString();
                }
            }
        }
    }
}
