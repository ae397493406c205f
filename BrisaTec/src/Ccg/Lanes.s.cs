/*
 * Holds one player's row of board lanes, and each lane holds at most one creature and one lane
 * enchantment, next to a per-lane entity used for control checks. Only the primary player of a
 * side gets lanes. Init or the first JSON post-load step builds the lists, and the second
 * post-load step must come after the first. The placement methods keep each occupant's lane field
 * in step with the slot it sits in. The phase hooks, checksum and print walk the lanes in index
 * order and visit the creature before the enchantment.
 */
using BrisaTec.Util;
using System.Collections.Generic;
using System.Text;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// This is a value type, so a copy points to the same lists until Init, deserialization or
    /// Clone assigns new ones.
    /// </summary>
    [System.Serializable]
    public struct SLanes
    {
        /// <summary>
        /// The field is marked NonSerialized yet tagged for JSON, so the JSON path is how it
        /// persists. It stays null for players that are not primary, and IsValid reports that.
        /// </summary>
        [System.NonSerialized]
        [SerializeToJson]
        List<SLane> lanes;

        /// <summary>
        /// Not persisted. It is rebuilt from the game, the team index and the lane index after
        /// load, with one entry per lane.
        /// </summary>
        [System.NonSerialized]
        List<SLaneEntity> laneEntities;

        public const int IndexInvalid = -1;

        public int Count { get { return lanes.Count; } }

        public SLane this[int ii]
        {
            get { return lanes[ii]; }
        }

        public bool IsValid { get { return lanes != null; } }

        /// <summary>
        /// Reads lanes.Count, so lanes must exist before this is called.
        /// </summary>
        public bool IsValidIdx(int ii) { return ii>=0 && ii<lanes.Count; }

        public void Init(SPlayer player)
        {
            var sgame = player.SGame;
            if (!(XDebug.Verify(sgame != null, XDebug.P))) return;
            // Non-primary players return here with lanes still null, so the loops in this struct
            // that test lanes for null skip them.
            if (!player.IsPrimaryPlayer) return;

            var teamIdx = sgame.GetTeamIndex(player.Index);
            var lanesPerSide = sgame.LanesPerSide;
            // Every lane starts empty. Entities are keyed by team and lane position, so lane 2 of
            // team 1 gets SLaneEntity(sgame, 1, 2).
            lanes = new List<SLane>(lanesPerSide);
            laneEntities = new List<SLaneEntity>(lanesPerSide);
            for (var ii=0; ii<lanesPerSide; ++ii)
            {
                lanes.Add(new SLane(null, null));
                laneEntities.Add(new SLaneEntity(sgame, teamIdx, ii));
            }
        }

        /// <summary>
        /// First post-load step. It restores a missing lane list for primary players and rebuilds
        /// the entity list, and a false return from any lane stops the load. It must run before
        /// OnAfterJsonDeserialize2Post.
        /// </summary>
        public bool OnAfterJsonDeserialize1Self(SPlayer player)
        {
            var sgame = player.SGame;
            if (!(XDebug.Verify(sgame != null, XDebug.P))) return false;
            if (!player.IsPrimaryPlayer) return true;

            var teamIdx = sgame.GetTeamIndex(player.Index);
            // A save without lanes gets the configured number of empty lanes, just as Init would
            // create them.
            if (lanes==null)
            {
                var lanesPerSide = sgame.LanesPerSide;
                lanes = new List<SLane>(lanesPerSide);
                for (var ii=0; ii<lanesPerSide; ++ii)
                {
                    lanes.Add(new SLane(null, null));
                }
            }
            // Sized from the loaded lane count rather than LanesPerSide, so entity indices line up
            // with the stored lanes.
            laneEntities = new List<SLaneEntity>(lanes.Count);
            for (var ii=0; ii<lanes.Count; ++ii)
            {
                if (!lanes[ii].OnAfterJsonDeserialize1Self(sgame, player)) return false;
                laneEntities.Add(new SLaneEntity(sgame, teamIdx, ii));
            }
            return true;
        }

        /// <summary>
        /// Second post-load step. It relies on step one having filled lanes for primary players.
        /// </summary>
        public bool OnAfterJsonDeserialize2Post(SPlayer player)
        {
            var sgame = player.SGame;
            if (!player.IsPrimaryPlayer) return true;

            foreach (var lane in lanes)
            {
                if (!lane.OnAfterJsonDeserialize2Post(sgame, player)) return false;
            }
            return true;
        }

        /// <summary>
        /// Passes the question to the game's control rule, using the player and team of the lane's
        /// entity. An out-of-range lane index fails verification and denies control.
        /// </summary>
        public bool CanControl(
            SGame sgame,
            int playerIndex,
            int laneIndex)
        {
            if (!(XDebug.Verify(IsValidIdx(laneIndex), XDebug.P))) return false;

            var laneEntity = laneEntities[laneIndex];
            return sgame.CanControl(
                playerIndex,
                laneEntity.GetPlayerIdx(sgame), laneEntity.TeamIndex, ///< on behalf of this player
                laneIndex);
        }

        public SLaneEntity GetLaneEntity(int laneIndex)
        {
            if (!(XDebug.Verify(laneEntities != null, XDebug.P))) return null;
            return laneEntities[laneIndex];
        }

        /// <summary>
        /// Returns null for an out-of-range index, for an empty slot, or for a creature whose Iid
        /// is not valid.
        /// </summary>
        public SCreature GetCreature(int ii)
        {
            if (IsValidIdx(ii))
            {
                var creature = lanes[ii].creature;
                if (creature!=null)
                {
                    if (XDebug.Verify(creature.Iid.IsValid, XDebug.P))
                    {
                        return creature;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// An occupied slot is refused rather than overwritten, so callers must remove the old
        /// creature first.
        /// </summary>
        public void SetCreature(int ii, SCreature creature)
        {
            if (!(XDebug.Verify(IsValidIdx(ii) && creature!=null, XDebug.P))) return;
            if (!(XDebug.Verify(lanes[ii].creature==null, XDebug.P))) return;

            // The lane value is rebuilt whole and keeps the existing enchantment. The creature
            // then records its slot index, which RemoveCreature uses to find it.
            lanes[ii] = new SLane(creature, lanes[ii].enchantment);
            creature.lane = ii;
        }

        public void RemoveCreature(SCreature creature)
        {
            // The creature's own lane field locates the slot, and that slot must hold this exact
            // creature.
            if (!(XDebug.Verify(creature!=null && IsValidIdx(creature.lane), XDebug.P))) return;
            if (!(XDebug.Verify(lanes[creature.lane].creature==creature, XDebug.P))) return;

            lanes[creature.lane] = new SLane(null, lanes[creature.lane].enchantment);
            // The lane field is offset rather than reset, so adding Globals.RemovedLaneOffset back
            // gives the former index.
            creature.lane -= Globals.RemovedLaneOffset;
        }

        public SLaneEnchantment GetEnchantment(int ii)
        {
            if (IsValidIdx(ii))
            {
                var enchantment = lanes[ii].enchantment;
                if (enchantment!=null)
                {
                    if (XDebug.Verify(enchantment.Iid.IsValid, XDebug.P))
                    {
                        return enchantment;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Works like SetCreature for the enchantment slot: an occupied slot is refused and the
        /// creature is kept.
        /// </summary>
        public void SetEnchantment(int ii, SLaneEnchantment enchantment)
        {
            if (!(XDebug.Verify(IsValidIdx(ii) && enchantment!=null, XDebug.P))) return;
            if (!(XDebug.Verify(lanes[ii].enchantment==null, XDebug.P))) return;

            lanes[ii] = new SLane(lanes[ii].creature, enchantment);
            enchantment.lane = ii;
        }

        public void RemoveEnchantment(SLaneEnchantment enchantment)
        {
            if (!(XDebug.Verify(enchantment!=null && IsValidIdx(enchantment.lane), XDebug.P))) return;
            if (!(XDebug.Verify(lanes[enchantment.lane].enchantment==enchantment, XDebug.P))) return;

            lanes[enchantment.lane] = new SLane(lanes[enchantment.lane].creature, null);
            // Uses the same offset rule as RemoveCreature.
            enchantment.lane -= Globals.RemovedLaneOffset;
        }

        /// <summary>
        /// Deep-copies occupants through their own Clone and drops any with an invalid Iid. The
        /// entity list is shared with the original, not copied. If lanes is null, the result is
        /// default and so not valid.
        /// </summary>
        public SLanes Clone(SGame sgame)
        {
            SLanes other = default;
            if (lanes!=null)
            {
                other.lanes = new List<SLane>(lanes.Count);
                other.laneEntities = laneEntities;
                for (var ii=0; ii<lanes.Count; ++ii)
                {
                    var lane = lanes[ii];
                    var creature = (lane.creature!=null && lane.creature.Iid.IsValid) ? (lane.creature.Clone(sgame)) : null;
                    var enchantment = (lane.enchantment!=null && lane.enchantment.Iid.IsValid) ? (lane.enchantment.Clone(sgame)) : null;
                    other.lanes.Add(new SLane(creature, enchantment));
                }
            }
            return other;
        }

        /// <summary>
        /// Lazily yields the occupied creature slots in lane order. A struct without lanes yields
        /// nothing.
        /// </summary>
        public IEnumerable<SCreature> Creatures
        {
            get
            {
                if (lanes!=null)
                {
                    foreach (var lane in lanes)
                    {
                        if (lane.creature!=null)
                        {
                            yield return lane.creature;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// In each lane the creature's hook runs before the enchantment's.
        /// </summary>
        public void BeginPlayPhase(SGame sgame, bool activeTurn)
        {
            if (lanes!=null)
            {
                for (var ii=0; ii<lanes.Count; ++ii)
                {
                    var creature = lanes[ii].creature;
                    if (creature!=null)
                    {
                        creature.BeginPlayPhase(sgame, activeTurn);
                    }
                    var enchantment = lanes[ii].enchantment;
                    if (enchantment!=null)
                    {
                        enchantment.BeginPlayPhase(sgame, activeTurn);
                    }
                }
            }
        }

        /// <summary>
        /// Only creatures are visited; enchantments are left alone.
        /// </summary>
        public void Blight(SGame sgame)
        {
            if (lanes!=null)
            {
                for (var ii=0; ii<lanes.Count; ++ii)
                {
                    var creature = lanes[ii].creature;
                    if (creature!=null)
                    {
                        creature.Blight(sgame);
                    }
                }
            }
        }

        public void EndPlayPhase(SGame sgame, bool activeTurn)
        {
            if (lanes!=null)
            {
                for (var ii=0; ii<lanes.Count; ++ii)
                {
                    var creature = lanes[ii].creature;
                    if (creature!=null)
                    {
                        creature.EndPlayPhase(sgame, activeTurn);
                    }
                    var enchantment = lanes[ii].enchantment;
                    if (enchantment!=null)
                    {
                        enchantment.EndPlayPhase(sgame, activeTurn);
                    }
                }
                // Regeneration runs only on the active turn, after every lane's end-of-phase hooks
                // have run.
                if (activeTurn)
                {
                    foreach (var creature in Creatures)
                    {
                        creature.Regenerate(sgame);
                    }
                }
            }
        }

        /// <summary>
        /// Folds occupants into the CRC in lane order, creature before enchantment. Changing that
        /// order changes the result.
        /// </summary>
        public uint Checksum(uint crc, ChecksumFlags checksumFlags)
        {
            if (lanes!=null)
            {
                for (var ii=0; ii<lanes.Count; ++ii)
                {
                    if (lanes[ii].creature!=null)
                    {
                        crc = lanes[ii].creature.Checksum(crc, checksumFlags);
                    }
                    if (lanes[ii].enchantment!=null)
                    {
                        crc = lanes[ii].enchantment.Checksum(crc, checksumFlags);
                    }
                }
            }
            return crc;
        }

        /// <summary>
        /// Lists only occupied lanes and threads the running sum through each occupant's Print, in
        /// the same order that Checksum uses.
        /// </summary>
        public uint Print(StringBuilder strb, uint cur, ChecksumFlags checksumFlags)
        {
            var sum = cur;
            if (lanes!=null)
            {
                strb.Append("Lanes:\n");
                for (var ii=0; ii<lanes.Count; ++ii)
                {
                    var creature = lanes[ii].creature;
                    var enchantment = lanes[ii].enchantment;
                    if (creature!=null || enchantment!=null)
                    {
                        strb.AppendFormat("Lane: {0}\n", ii);
                        if (creature!=null)
                        {
                            strb.Append("Creature:\n");
                            sum = creature.Print(strb, sum, checksumFlags);
                        }
                        if (enchantment!=null)
                        {
                            strb.Append("Lane enchantment:\n");
                            sum = enchantment.Print(strb, sum, checksumFlags);
                        }
                    }
                }
            }
            return sum;
        }
    }
}
