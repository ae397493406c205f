/*
 * Gem-based mana bar that places one gem prefab in each socket and updates each gem's type and
 * state whenever mana changes. UpdateMana compares the new counts with the previous counts still
 * held by the base class. It then fills gems in display order and lets the base call store the new
 * counts. Cast-cost glows are kept as per-type counters, so highlights that find no matching gem
 * yet are placed on a later update.
 */
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
    public class ManaBar : ManaBarBase
    {
        public RectTransform[] gemSockets;
        /// <summary>
        /// One gem per socket, same index as gemSockets; null until Init runs.
        /// </summary>
        private ManaBarGem[] manaGems;
        /// <summary>
        /// Per mana type, the number of casting-cost units still waiting to highlight a gem.
        /// </summary>
        private readonly int[] glowsRemaining = new int[ManaTypes.TotalManaTypes];

        /// <summary>
        /// Init must run before UpdateMana can place gems; until then UpdateMana only updates the
        /// base state.
        /// </summary>
        public override void Init(Player player)
        {
            base.Init(player);

            manaGems = new ManaBarGem[gemSockets.Length];

            // Instantiate the mana gem prefabs into place.
            if (XDebug.Verify(GemPrefab != null))
            {
                for (int i = 0; i < gemSockets.Length; ++i)
                {
                    manaGems[i] = Instantiate(GemPrefab, gemSockets[i]);

                    if (XDebug.Verify(manaGems[i] != null))
                    {
                        manaGems[i].Init(this, i);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the first socket whose gem sorts after manaType, or the last socket if none
        /// does. Example: a type with order 1 against gem orders [0, 0, 2, ...] returns 2.
        /// </summary>
        public int GetBurnGemSocket(ManaType manaType)
        {
            int displayOrder = GetManaDisplayOrder(manaType);

            for (int i = 0; i < manaGems.Length; ++i)
            {
                if (displayOrder < GetManaDisplayOrder(manaGems[i].ManaType))
                {
                    return i;
                }
            }

            return manaGems.Length - 1;
        }

        /// <summary>
        /// Assumes the summed unused, temp and used counts fit in the sockets, since gemIndex is
        /// not bounds-checked before each Set.
        /// </summary>
        public override void UpdateMana(RefreshCause refreshCause, int[] gems, int[] mana, int[] temp)
        {
            if (manaGems == null)
            {
                base.UpdateMana(refreshCause, gems, mana, temp);
                return;
            }

            int gemIndex = 0;

            // Iterate the mana types in order.
            for (int displayIndex = 0; displayIndex < ManaTypes.ManaTypeCount; ++displayIndex)
            {
                ManaType manaType = BrisaTec.Util.GlobalSingleton<GameDatabase>.Instance.uiData.ManaDisplayOrder[displayIndex];
                int unusedCount = mana[(int)manaType];
                int unusedDisplayCount = this.mana[(int)manaType];

                // UnusedGem
                while (unusedCount > 0 && unusedDisplayCount > 0)
                {
                    manaGems[gemIndex].Set(refreshCause, manaType, ManaBarGem.GemState.Unused);

                    --unusedCount;
                    --unusedDisplayCount;
                    ++gemIndex;
                }

                // UnusedFlare
                while (unusedCount > 0)
                {
                    bool flare = refreshCause != RefreshCause.Burn;

                    manaGems[gemIndex].Set(refreshCause, manaType, ManaBarGem.GemState.Unused, flare);

                    --unusedCount;
                    ++gemIndex;
                }

                int tempCount = temp != null ? temp[(int)manaType] : 0;
                int tempDisplayCount = this.temp[(int)manaType];

                // TempGem
                while (tempCount > 0 && tempDisplayCount > 0)
                {
                    manaGems[gemIndex].Set(refreshCause, manaType, ManaBarGem.GemState.Temp);

                    --tempCount;
                    --tempDisplayCount;
                    ++gemIndex;
                }

                // TempFlare
                while (tempCount > 0)
                {
                    manaGems[gemIndex].Set(refreshCause, manaType, ManaBarGem.GemState.Temp);

                    --tempCount;
                    ++gemIndex;
                }

                // Used is total gems minus unused, clamped at zero.
                int usedCount = XMath.Max(0, gems[(int)manaType] - mana[(int)manaType]);
                int usedDisplayCount = XMath.Max(0, this.gems[(int)manaType] - this.mana[(int)manaType]);

                // UsedFlare
                while (usedCount > 0 && usedCount > usedDisplayCount)
                {
                    manaGems[gemIndex].Set(refreshCause, manaType, ManaBarGem.GemState.Used);

                    --usedCount;
                    ++gemIndex;
                }

                // UsedGem
                while (usedCount > 0 && usedDisplayCount > 0)
                {
                    manaGems[gemIndex].Set(refreshCause, manaType, ManaBarGem.GemState.Used);

                    --usedCount;
                    --usedDisplayCount;
                    ++gemIndex;
                }
            }

            // Empties
            while (gemIndex < manaGems.Length)
            {
                manaGems[gemIndex].Set(refreshCause, ManaType.Clear, ManaBarGem.GemState.Empty);

                ++gemIndex;
            }

            // The base call copies the new counts into the fields, so the previous values are read
            // before it.
            base.UpdateMana(refreshCause, gems, mana, temp);

            // Runs after the base call so pending glows can land on the gems just set.
            updateGlows();
        }

        /// <summary>
        /// Glows are only shown when the player's hand or the card is visible and the player can
        /// pay the card's cost. If the game entity is not found, the counters stay zero from
        /// ClearGlows and nothing glows.
        /// </summary>
        public override void InitGlows(Card card)
        {
            ClearGlows();

            if (!player.Hand.IsVisible() && !card.IsVisible)
            {
                return;
            }

            if (player.CanPayCastingCost(card))
            {
                SCard scard = BrisaTec.Util.SceneSingleton<GameController>.Instance.SGame.GetEntity<SCard>(card.Iid);
                if (scard != null)
                {
                    for (int i = 0; i < ManaTypes.TotalManaTypes; ++i)
                    {
                        glowsRemaining[i] = scard.GetCastingCost((ManaType)i);
                    }
                }

                updateGlows();
            }
        }

        public override void ClearGlows()
        {
            foreach (ManaBarGem gem in manaGems)
            {
                if (gem != null)
                {
                    gem.Threaten(false);
                }
            }

            for (int i = 0; i < ManaTypes.TotalManaTypes; ++i)
            {
                glowsRemaining[i] = 0;
            }
        }

        /// <summary>
        /// Stops a type at its first failed placement and keeps the remainder for the next call.
        /// </summary>
        private void updateGlows()
        {
            for (int manaTypeIndex = 0; manaTypeIndex < ManaTypes.TotalManaTypes; manaTypeIndex++)
            {
                while (glowsRemaining[manaTypeIndex] > 0)
                {
                    if (!initGlow((ManaType)manaTypeIndex))
                    {
                        break;
                    }

                    --glowsRemaining[manaTypeIndex];
                }
            }
        }

        /// <summary>
        /// Clear cost units count as placed without highlighting any gem. Other types search from
        /// the bar's end for an unused or temp gem of that type that is not yet threatened.
        /// </summary>
        private bool initGlow(ManaType manaType)
        {
            if (manaType == ManaType.Clear)
            {
                return true;
            }

            for (int index = manaGems.Length - 1; index >= 0; --index)
            {
                if (manaGems[index].ManaType == manaType &&
                    (manaGems[index].State == ManaBarGem.GemState.Unused || manaGems[index].State == ManaBarGem.GemState.Temp) &&
                    manaGems[index].displayState != ManaBarGem.DisplayState.Threaten)
                {
                    manaGems[index].Threaten(true);
                    return true;
                }
            }

            return false;
        }
    }
}
