/*
 * Holds a library card's persistent state. SLibCard stores identity, reveal bits, burn state and
 * flags, looks up its CardData in the card database, and folds its fields into a running CRC32
 * checksum; Print reproduces that checksum step by step. SLibCardEntity wraps a library card as a
 * game entity that carries out-of-play abilities but has no in-play card, lane or value store.
 * SLibSetupCard pairs a card GUID with a phantom flag.
 */
using BrisaTec.Util;
using System.Text;

namespace BrisaTec.Ccg
{
    [System.Serializable]
    public struct SLibSetupCard
    {
        public readonly GUID cardguid;
        public readonly bool phantom;
        
        public SLibSetupCard(GUID guid, bool phant)
        {
            cardguid = guid;
            phantom = phant;
        }
    }

    [System.Serializable]
    public struct SLibCard
    {
        public IID          iid;
        [OmitIfDefault] public uint revealed; // bit per player
        [OmitIfDefault] public BurnState BurnState;
        [SerializeToJson]
        GUID cardguid;
        [SerializeToJson]
        [OmitIfDefault] public CardFlags flags;
        
        public GUID Guid { get { return cardguid; } } 
        public IID Iid { get { return iid; } }

        public CardData Data { get; private set; }

        public CardFlags Flags { get { return flags; } }

        public SLibCard(SLibCard other)
        {
            iid = other.iid;
            revealed = other.revealed;
            BurnState = other.BurnState;
            cardguid = other.cardguid;
            flags = other.flags;
            Data = other.Data;
        }

        public SLibCard(IID iid, GUID cardguid, BurnState burnState,
            uint revealed = 0,
            CardFlags flags = CardFlags.None)
        {
            this.iid = iid;
            this.cardguid = cardguid;
            this.flags = flags;
            Data = null;
            // The lookup is skipped for GUID.Invalid, and a skipped or failed lookup falls back to
            // CardData.Invalid, so Data is never null after this constructor.
            if (cardguid != GUID.Invalid)
            {
                Data = CardDatabase.Instance.GetCardData(cardguid, "SLibCard");
            }

            if (Data == null)
            {
                Data = CardData.Invalid;
            }
            BurnState = burnState;
            this.revealed = revealed;
        }

        public uint Checksum(uint cur, ChecksumFlags checksumFlags)
        {
            // Fields are folded in a fixed order: GUID, IID value, revealed, BurnState as a float,
            // then flags. Changing the order or the types changes every checksum that includes
            // this card.
            uint sum = cur;
            sum = CRC32.Add(Guid, sum);
            sum = CRC32.Add(iid.value, sum);
            sum = CRC32.Add(revealed, sum);
            sum = CRC32.Add((float)BurnState, sum);
            // Flags are added only when set, so a card with CardFlags.None hashes the same as a
            // card whose flags were never touched.
            if (flags != CardFlags.None)
            {
                sum = CRC32.Add((uint)flags, sum);
            }
            return sum;
        }

        public uint Print(StringBuilder strb, uint cur, ChecksumFlags checksumFlags)
        {
            // Mirrors Checksum field for field and prints each value beside the running CRC after
            // it is added. The two methods must change together; the returned value equals
            // Checksum's for the same start value.
            uint sum = cur;
            strb.AppendFormat("Guid: {0} [{1:x}]\n", Guid, (sum = CRC32.Add(Guid, sum)));
            strb.AppendFormat("IID: {0} [{1:x}]\n", iid.value, (sum = CRC32.Add(iid.value, sum)));
            strb.AppendFormat("revealed: {0} [{1:x}]\n", revealed, (sum = CRC32.Add(revealed, sum)));
            strb.AppendFormat("BurnState: {0} [{1:x}]\n", BurnState, (sum = CRC32.Add((float)BurnState, sum)));
            if (flags != CardFlags.None)
            {
                strb.AppendFormat("Flags: {0} [{1:x}]\n", flags, (sum = CRC32.Add((uint)flags, sum)));
            }
            return sum;
        }

        public bool OnAfterJsonDeserialize1Self(SGame sgame)
        {
            // A card deserialized with IID.Invalid gets a new IID from the game; any other card
            // keeps its stored IID.
            if (iid==IID.Invalid)
            {
                iid = sgame.GenerateIID();
            }
            Data = CardDatabase.Instance.GetCardData(cardguid, "Library::OnAfterJsonDeserialize");
            // Returns false when the GUID is not in the card database, leaving Data null, unlike
            // the constructor, which substitutes CardData.Invalid.
            if (!XDebug.Verify(Data!=null, "Card Database GUID[{0}] not found", cardguid, XDebug.P)) return false;
            return true;
        }

        public bool OnAfterJsonDeserialize2Post()
        {
            return true;
        }

        /// <summary>
        /// Tests bit playerIndex of revealed; for example, revealed = 5 (binary 101) gives true for
        /// players 0 and 2 and false for player 1.
        /// </summary>
        public bool IsRevealed(int playerIndex) { return (revealed & (1<<playerIndex))!=0; }

        static int fieldCount = typeof(SLibCard).GetFieldCount();
    }

    public class SLibCardEntity : SEntity, ISEntity
    {
        IID iid;
        int playerIndex;
        CardData cardData;
        SAbilities abilities;

        public IID Iid { get { return iid; } }
        public string Desc
        {
            get
            {
                return string.Format("SLibCardEntity [Player:{0} IID:{1} GUID:{2}]", playerIndex, Iid, CardGuid);
            }
        }

        public SGame SGame
        {
            get { return null; }
        }

        public int GetPlayerIdx(SGame sgame) { return playerIndex; }
        public int GetTeamIndex(SGame sgame) { return sgame.GetTeamIndex(playerIndex); }
        public bool HasCard { get { return false; } }
        public SCard SCard { get { return null; } }
        /// <summary>
        /// Read from cardData, so the entity must have been built with card data.
        /// </summary>
        public GUID CardGuid { get { return CardData.guid; } }
        public CardData CardData { get { return cardData; } }
        public SAbilities Abilities { get { return abilities; } }
        
        public bool HasEffectFlag(CardEffectFlagSet flag) { return false; }
        public int Lane { get { return -1; } }

        public ActionTarget.Type ActionTargetType { get { return ActionTarget.Type.LibraryCard; } }

        public ActionTarget BuildActionTarget()
        {
            // The target carries IID, owner and card GUID, which identify a library card without
            // an in-play SCard.
            return ActionTarget.BuildLibraryCard(iid, playerIndex, cardData.guid);
        }

        public void OnAddOrRemoveAbilities(ref AddOrRemoveAbilityContext context)
        {
        }
        bool ISEntity.ImplementsValuesStore { get { return false; } }
        SValueStore ISEntity.ValueStoreImmutable { get { return default; } }
        SValueStore ISEntity.ValueStoreMutable { get { return default; } }

        /// <summary>
        /// Returns the running value unchanged, so library card entities add nothing to a checksum.
        /// </summary>
        public uint Checksum(uint cur, ChecksumFlags checksumFlags) { return cur; }

        public override ISEntity ISEntity { get { return this; } }

        public SCardAbility[] GetAbilities()
        {
            return Abilities.GetAbilities(CardData);
        }

        /// <summary>
        /// Resolves the card data from the GUID and then defers to the CardData constructor.
        /// </summary>
        public SLibCardEntity(SGame sgame, int playerIndex, IID iid, GUID guid, SCardAbility[] persistOutOfPlayAbilities)
            : this(sgame, playerIndex, iid, CardDatabase.Instance.GetCardData(guid, ""), persistOutOfPlayAbilities)
        {
        }
        public SLibCardEntity(SGame sgame, int playerIndex, IID iid, CardData cardData, SCardAbility[] persistOutOfPlayAbilities)
        {
            this.iid = iid;
            this.playerIndex = playerIndex;
            this.cardData = cardData;
            // Out-of-play abilities are attached last, after iid, player and card data are set,
            // because the call passes this entity and CardData.
            abilities.AddPersistOutOfPlayAbilities(sgame, this, CardData, persistOutOfPlayAbilities);
        }
        public void AddPersistOutOfPlayAbilities(SGame sgame, SCardAbility[] persistOutOfPlayAbilities)
        {
            abilities.AddPersistOutOfPlayAbilities(sgame, this, CardData, persistOutOfPlayAbilities);
        }
        public bool AddAbility(SCardAbility ability, ref AddOrRemoveAbilityContext context)
        {
            return abilities.AddAbility(CardData, ability, ref context);
        }
    }
}
