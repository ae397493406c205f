/*
 * Team-level operations of a card game, which all act on the lanes owned by the team's primary
 * player. The primary player index comes from the game mode and the team index. It is cached when
 * the team is constructed, cloned or deserialized, so the non-serialized fields have to be
 * restored through `OnAfterJsonDeserialize` before the `lanes` property is used. Lane edits,
 * play-phase hooks, `Blight` and presentation each forward to that player's `OwnLanes`.
 */
using System.Text;

using BrisaTec.Util;
using static BrisaTec.Util.Json;

namespace BrisaTec.Ccg
{
    public class STeam
    {
        [System.NonSerialized]
        private SGame sgame;

        [System.NonSerialized]
        private int teamIndex;

        [System.NonSerialized]
        private int cachedPrimaryPlayerIndex;

        public int TeamIndex { get { return teamIndex; } }

        /// <summary>
        /// Used only by `Clone`, which fills every field itself.
        /// </summary>
        private STeam()
        {
        }

        public STeam(SGame sgame, int teamIndex)
        {
            this.sgame = sgame;
            this.teamIndex = teamIndex;
            this.cachedPrimaryPlayerIndex = GetPrimaryPlayer(sgame, teamIndex);
        }

        /// <summary>
        /// Copies the cached primary index instead of recomputing it, and rebinds the copy to the
        /// given game so that its lane lookups read that game's players.
        /// </summary>
        public STeam Clone(SGame sgame)
        {
            return new STeam()
            {
                sgame = sgame,
                teamIndex = this.teamIndex,
                cachedPrimaryPlayerIndex = this.cachedPrimaryPlayerIndex,
            };
        }

        public int PrimaryPlayerIndex
        {
            get { return cachedPrimaryPlayerIndex; }
        }

        /// <summary>
        /// In FreeForAll each team is one player, so team 1 maps to player 1. In TwoHeadedGiant
        /// teams hold consecutive pairs and the first of each pair is primary, so team 1 maps to
        /// player 2. Any other mode logs an error and returns -1.
        /// </summary>
        public static int GetPrimaryPlayer(SGame sgame, int teamIndex)
        {
            if (sgame.GameMode == GameMode.FreeForAll)
            {
                return teamIndex;
            }
            else if (sgame.GameMode == GameMode.TwoHeadedGiant)
            {
                return teamIndex * 2;
            }
            XDebug.LogError("Invalid game mode");
            return -1;
        }

        /// <summary>
        /// FreeForAll treats player 0 and player 1 as opponents, and any attacker other than 0 is
        /// answered by 0.
        /// </summary>
        public static int GetDefendingPlayer(SGame sgame, int attackingPlayer, int lane)
        {
            var gameMode = sgame.GameMode;
            if (gameMode == GameMode.FreeForAll)
            {
                return attackingPlayer == 0 ? 1 : 0;
            }
            else if (gameMode == GameMode.TwoHeadedGiant)
            {
                // The pair index is the team. For example, attacker 3 is on team 1, so team 0
                // defends.
                int attackingTeam = attackingPlayer / 2;
                int defendingTeam = attackingTeam == 0 ? 1 : 0;
                // Lanes below 6 map to the defending team's first player and lanes above 6 map to
                // its second player.
                if (lane < 6)
                {
                    return defendingTeam * 2;
                }
                else if (lane > 6)
                {
                    return defendingTeam * 2 + 1;
                }
                // Lane 6 picks the defender in the same slot as the attacker. Attacker 3 is the
                // second of team 1, so 0*2 + 1 gives defender 1.
                return (defendingTeam * 2) + (attackingPlayer == attackingTeam * 2 ? 0 : 1);
            }
            XDebug.LogError("Invalid game mode");
            return -1;
        }

        /// <summary>
        /// Looked up on every access, so it always reflects the current `players` array of the
        /// bound game.
        /// </summary>
        internal SLanes lanes { get { return sgame.players[PrimaryPlayerIndex].OwnLanes; } }

        public bool CanControl(SGame sgame, int playerIndex, int laneIndex)
        {
            return lanes.CanControl(sgame, playerIndex, laneIndex);
        }

        public SLaneEntity GetLaneEntity(int laneIndex)
        {
            return lanes.GetLaneEntity(laneIndex);
        }

        public void AddCreatureToLane(SCreature creature, int laneIdx)
        {
            lanes.SetCreature(laneIdx, creature);
        }

        public void RemoveCreatureFromLane(SCreature creature)
        {
            lanes.RemoveCreature(creature);
        }

        public SCreature GetCreatureFromLane(int laneIdx)
        {
            return lanes.GetCreature(laneIdx);
        }

        public SLaneEnchantment GetEnchantmentFromLane(int laneIdx)
        {
            return lanes.GetEnchantment(laneIdx);
        }

        public void AddEnchantmentToLane(SLaneEnchantment enchantment, int laneIdx)
        {
            lanes.SetEnchantment(laneIdx, enchantment);
        }

        public void RemoveEnchantmentFromLane(SLaneEnchantment enchantment)
        {
            lanes.RemoveEnchantment(enchantment);
        }
        public void BeginPlayPhase(SGame sgame, bool isActiveTurn)
        {
            lanes.BeginPlayPhase(sgame, isActiveTurn);
        }

        public void EndPlayPhase(SGame sgame, bool isActiveTurn)
        {
            lanes.EndPlayPhase(sgame, isActiveTurn);
        }
        public void Blight(SGame sgame)
        {
            lanes.Blight(sgame);
        }

        /// <summary>
        /// Draws nothing unless the presentation is active. For each lane, the enchantment is
        /// presented before the creature.
        /// </summary>
        public void Present(SGame sgame, Presentation presentation)
        {
            if (presentation.IsActive)
            {
                var lanes = this.lanes;
                for (int i = 0; i < lanes.Count; ++i)
                {
                    if (lanes[i].enchantment != null)
                    {
                        lanes[i].enchantment.Present(sgame, presentation);
                    }
                    if (lanes[i].creature != null)
                    {
                        lanes[i].creature.Present(sgame, presentation);
                    }
                }
            }
        }

        /// <summary>
        /// Restores the three non-serialized fields from the owning game and always reports
        /// success.
        /// </summary>
        public bool OnAfterJsonDeserialize(SGame sgame, int teamIndex)
        {
            this.sgame = sgame;
            this.teamIndex = teamIndex;
            this.cachedPrimaryPlayerIndex = GetPrimaryPlayer(this.sgame, this.teamIndex);
            return true;
        }

        public uint Checksum(uint crc, ChecksumFlags checksumFlags)
        {
            return crc;
        }

        public uint Print(StringBuilder strb, uint crc, ChecksumFlags checksumFlags)
        {
            return crc;
        }
    }
}
