/*
 * Wraps an IPlayerData so it can be passed where the game expects an ISEntity. Each member returns
 * a neutral value: invalid IDs and GUIDs, -1 for indices and lane, null card data, no effect flags
 * and a fixed description. Rules code therefore sees an entity with no card, seat or abilities.
 */
using System;

namespace BrisaTec.Ccg
{
    class PlayerDataSEntityAdapter : ISEntity
    {
        public readonly IPlayerData PlayerData;
        public PlayerDataSEntityAdapter(IPlayerData playerData)
        {
            this.PlayerData = playerData;
        }

        public IID Iid
        {
            get { return IID.Invalid; }
        }
        public string Desc
        {
            get { return "PlayerDataSEntityAdapter"; }
        }

        /// <summary>
        /// -1 means the adapter belongs to no player or team in the SGame.
        /// </summary>
        public int GetPlayerIdx(SGame sgame)
        {
            return -1;
        }

        public int GetTeamIndex(SGame sgame)
        {
            return -1;
        }

        // Unsupported
        public bool HasCard
        {
            get { return false; }
        }
        public SCard SCard
        {
            get { return null; }
        }
        public GUID CardGuid
        {
            get { return GUID.Invalid; }
        }
        public CardData CardData
        {
            get { return null; }
        }
        public SAbilities Abilities
        {
            // A new value on each call, so changes made through it are not kept; the same holds
            // for both value stores below.
            get { return new SAbilities(); }
        }
        public int Lane
        {
            get { return -1; }
        }
        public ActionTarget.Type ActionTargetType
        {
            get { return ActionTarget.Type.None; }
        }
        public ActionTarget BuildActionTarget()
        {
            return ActionTarget.None;
        }

        // Irrelevant
        public void OnAddOrRemoveAbilities(ref AddOrRemoveAbilityContext context)
        {
        }
        bool ISEntity.ImplementsValuesStore
        {
            get { return false; }
        }
        SValueStore ISEntity.ValueStoreImmutable
        {
            get { return new SValueStore(); }
        }
        SValueStore ISEntity.ValueStoreMutable
        {
            get { return new SValueStore(); }
        }

        public bool HasEffectFlag(CardEffectFlagSet flag)
        {
            return false;
        }

        /// <summary>
        /// Returns the running checksum unchanged, so the adapter adds nothing to it.
        /// </summary>
        public uint Checksum(uint cur, ChecksumFlags checksumFlags)
        {
            return cur;
        }

        public override string ToString()
        {
            return "PlayerDataSEntityAdapter";
        }
    }
}
