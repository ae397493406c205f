/*
 * Represents a lane itself as an entity, identified by team and lane index, so a lane can serve as
 * an action target. Its IID comes from the game's static IID scheme for lanes, built from team and
 * lane. It has no card, abilities, effect flags or value store: those members return false, null,
 * invalid or default values, ability changes are ignored, and it adds nothing to a checksum.
 */
namespace BrisaTec.Ccg
{
    public class SLaneEntity : SEntity, ISEntity
    {
        private SGame sgame;

        private IID iid;

        private int team;

        private int lane;

        public SLaneEntity(SGame sgame, int team, int lane)
        {
            // Static IID derived from team and lane; this constructor does not register the entity
            // with the game.
            iid = sgame.CreateStaticIID(SGame.StaticIIDType.Lane, team, lane);
            this.sgame = sgame;
            this.team = team;
            this.lane = lane;
        }

        public override ISEntity ISEntity
        {
            get
            {
                return this;
            }
        }

        public IID Iid
        {
            get
            {
                return iid;
            }
        }

        public string Desc
        {
            get
            {
                return string.Format("SLaneEntity [Team:{0} Index:{1} IID:{2}]", team, lane, iid);
            }
        }

        public SGame SGame
        {
            get
            {
                return sgame;
            }
        }

        /// <summary>
        /// Player lookup uses the lane target type with the stored team and lane, whereas lane
        /// enchantments use their own type and a remapped lane.
        /// </summary>
        public int GetPlayerIdx(SGame sgame)
        {
            return sgame.getPlayerIdx(ActionTarget.Type.Lane, team, lane);
        }

        public int GetTeamIndex(SGame sgame)
        {
            return team;
        }

        public int TeamIndex
        {
            get
            {
                return team;
            }
        }

        public bool HasCard
        {
            get
            {
                return false;
            }
        }

        public SCard SCard
        {
            get
            {
                return null;
            }
        }

        public GUID CardGuid
        {
            get
            {
                return GUID.Invalid;
            }
        }

        public CardData CardData
        {
            get
            {
                return null;
            }
        }

        public SAbilities Abilities
        {
            get
            {
                return default(SAbilities);
            }
        }

        public bool HasEffectFlag(CardEffectFlagSet flag)
        {
            return false;
        }

        public int Lane
        {
            get
            {
                return lane;
            }
        }

        public ActionTarget.Type ActionTargetType
        {
            get
            {
                return ActionTarget.Type.Lane;
            }
        }

        public ActionTarget BuildActionTarget()
        {
            return ActionTarget.BuildLane(team, lane);
        }

        /// <summary>
        /// Returns the running checksum unchanged, so lane entities never affect state comparison.
        /// </summary>
        public uint Checksum(uint cur, ChecksumFlags checksumFlags)
        {
            return cur;
        }

        public void OnAddOrRemoveAbilities(ref AddOrRemoveAbilityContext context)
        {
        }

        /// <summary>
        /// Explicit interface members, reachable only through ISEntity, and they report no value
        /// store.
        /// </summary>
        bool ISEntity.ImplementsValuesStore
        {
            get
            {
                return false;
            }
        }

        SValueStore ISEntity.ValueStoreImmutable
        {
            get
            {
                return default(SValueStore);
            }
        }

        SValueStore ISEntity.ValueStoreMutable
        {
            get
            {
                return default(SValueStore);
            }
        }

        public override string ToString()
        {
            return string.Format("SLaneEntity (team:{0}, IID:{1}, index:{2})", team, iid, lane);
        }
    }
}
