using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Compares int arrays by content; null equals only null and hashes to 0.
    /// </summary>
    internal class IntArrayEqualityComparer : IEqualityComparer<int[]>
    {
        public bool Equals(int[] array1, int[] array2)
        {
            if (array1 == array2)
                return true;
            if (array1 == null || array2 == null)
                return false;
            if (array1.Length != array2.Length)
                return false;
            for (int i = 0; i < array1.Length; i++)
            {
                if (array1[i] != array2[i])
                    return false;
            }
            return true;
        }

        public int GetHashCode(int[] array)
        {
            if (array == null)
                return 0;
            unchecked
            {
                // The hash is h*31 + element starting from 17, with overflow wrapping. E.g. {1,2}
                // gives (17*31+1)*31+2 = 16370. Equal arrays always hash equal.
                int hash = 17;
                for (int i = 0; i < array.Length; i++)
                {
                    hash = hash * 31 + array[i];
                }
                return hash;
            }
        }
    }

	public class CardDatabase : MTSingleton<CardDatabase>, ISingleton
	{
		#region database content

		[NonSerialized]
		[OmitFromChecksum]
		private const string filename = "CardDb";
		[NonSerialized]
		[OmitFromChecksum]
		public uint checksum;

		[NonSerialized]
		[OmitFromChecksum]
		public RelicsData Relics;

		public Dictionary<GUID, CardData> byguid = new Dictionary<GUID, CardData>();

		[NonSerialized]
		[OmitFromChecksum]
		public Dictionary<string, GUID> byname = new Dictionary<string, GUID>();
		[NonSerialized]
		[OmitFromChecksum]
		public Dictionary<STuple<CardSet, CardRarity, ManaType>, GUID> wildcards = new Dictionary<STuple<CardSet, CardRarity, ManaType>, GUID>();

		/// <summary>
		/// Runs for every instance, so each database carries its own player card.
		/// </summary>
		public CardDatabase()
		{
			this.PlayerCardData = CardData.BuildPlayerCard();
		}

		public ISingleton Init()
		{
			return LoadFromResource();
		}

		/// <summary>
		/// The relic database is loaded before card post-processing, which takes it as input. The
		/// instance is set pending before PostProcess runs.
		/// </summary>
		public static CardDatabase LoadFromResource()
		{			
			var db = Json.FromJsonResouceFile<CardDatabase>(filename, true, Json.OptionFlags.PerformVersioning);				
			var relicdb = RelicDatabase.LoadFromResource();

			setPendingInstance(db);

			db.PostProcess(relicdb);
			return db;
		}
		#endregion

		public CardData PlayerCardData { get; private set; }
        public CardData StealthCreatureCardData { get; private set; }
        public CardData DefyDeathCardData { get; private set; }
	    public CardData DepletionCardData { get; private set; }

	    public string FileName { get { return filename; } }

		/// <summary>
		/// Finds a card guid for the english name passed in.  Not localized!
		/// </summary>
		/// <param name="name">Card name in English.</param>
		/// <returns></returns>
		public GUID GetCardGuidFromName(string name)
		{
			// Exact match on the name key; a miss logs a warning and gives GUID.Invalid.
			if (string.IsNullOrEmpty(name)) { return GUID.Invalid; }
			GUID cardGuid;
			if (!XDebug.VerifyWarn(this.byname.TryGetValue(name, out cardGuid))) { return GUID.Invalid; }
			return cardGuid;
		}
		
		/// <summary>
		/// Fuzzy match against the English names of visible cards. A card must score above 3 to be
		/// picked, and only if no other card ties its top score. E.g. scores 4, 5, 5 give Invalid,
		/// while 4, 5 give the second card.
		/// </summary>
		public GUID GetCardGuidFromImport(string name)
		{
			if (String.IsNullOrEmpty(name)) return GUID.Invalid;

			CardData best = null;
			float bestRatio = 3;
			int bestCount = 0;

			foreach (var pair in byguid)
			{
				var cardData = pair.Value;
				if (cardData.Hide || string.IsNullOrEmpty(cardData.name)) continue;

				var cardname = Localization.Get("English_US", cardData.name);
				if(string.IsNullOrEmpty(cardname)) continue;

				name = XString.CultureInvariant(name.Trim());
				cardname = XString.CultureInvariant(cardname);
				
				float ratio = XString.MatchI(name, cardname);
				if(ratio < bestRatio)  continue;

				if(ratio > bestRatio)
				{
					best = cardData;
					bestRatio = ratio;
					bestCount = 0;
				}
				
				++bestCount;
			}

			// only allow if we found a unique one
			return (best != null && bestCount <= 1) ? best.guid : GUID.Invalid;
		}

		/// <summary>
		/// If the passed guid corresponds to a current card in the database, returns the english localized name
		/// </summary>
		/// <param name="guid">Guid of card to check.</param>
		/// <returns>card name in English</returns>
		public string GetEnglishCardNameFromGuid(GUID guid)
		{
			if (guid == GUID.Invalid) { return null; }
			CardData card = this.GetCardData(guid);
			if (card == null) { return null; }

			return Localization.Get("English_US", card.name);
		}

		/// <summary>
		/// Given a set of criteria, returns a card guid that can be used for a wildcard card of that type
		/// </summary>
		/// <param name="set">Card set for wildcard, use Wild</param>
		/// <param name="rarity">Rarity to match</param>
		/// <param name="manaType">Mana type to match</param>
		/// <returns>guid or GUID.Invalid if unable to find one matching</returns>
		public GUID GetWildCard(CardSet set, CardRarity rarity, ManaType manaType)
		{
			STuple<CardSet, CardRarity, ManaType> key = new STuple<CardSet, CardRarity, ManaType>(set, rarity, manaType);
			GUID cardGuid;
			if (!this.wildcards.TryGetValue(key, out cardGuid)) { return GUID.Invalid; }
			return cardGuid;
		}

		/// <summary>
		/// Given card data for a card to craft, retrieves the associated wildcard guid to use to make the data 
		/// </summary>
		public GUID GetWildCardToCraft(CardData data)
		{
			if (!XDebug.Verify(data != null)) { return GUID.Invalid; }
			return this.GetWildCard(data.set, data.rarity, data.burn);
		}

		/// <summary>
		/// Retrieves card data from the database
		/// </summary>
		/// <param name="guid">Guid of the card to get</param>
		/// <param name="debugSource">If warning is shown while fetching, the string passed here is included to help debugging.</param>
		/// <returns>Card data for supplied guid.</returns>
		public CardData GetCardData(GUID guid, string debugSource = "")
		{
			// Returns null on a miss, after a warning showing the guid in hex.
			CardData data;
			if(!this.byguid.TryGetValue(guid, out data))
			{
				XDebug.LogWarning("CardDatabase: GUID[{0}, 0x{1}] not found. Source:{2}", guid, guid.value.ToString("X"), debugSource);
			}
			return data;
		}
		
		private void PostProcess(RelicDatabase relicdb)
		{
			var timer = DateTime.UtcNow;
			CardData stealthCardData;
            // Fixed guids for the stealth, defy death and depletion cards; a miss only logs,
            // leaving that property null.
            byguid.TryGetValue(new GUID(64449186947135301ul), out stealthCardData);
            XDebug.Verify(stealthCardData != null, "CardDatabase couldn't find stealth card");
			this.StealthCreatureCardData = stealthCardData;
            byguid.TryGetValue(new GUID(535995503142697553ul), out stealthCardData);
            XDebug.Verify(stealthCardData != null, "CardDatabase couldn't find defy death card");
            this.DefyDeathCardData = stealthCardData;
            byguid.TryGetValue(new GUID(699775602744632207ul), out stealthCardData);
            XDebug.Verify(stealthCardData != null, "CardDatabase couldn't find defy depletion card");
		    this.DepletionCardData = stealthCardData;
            
			
			this.Relics = new RelicsData();
			foreach (var pair in byguid)
			{
				CardData cardData = pair.Value;
                
				cardData.PostProcess();
				this.Relics.PostProcess(cardData);

				// Dictionary.Add throws on a repeated name, so card names must be unique across
				// the database.
				this.byname.Add(cardData.name, pair.Key);

				if(cardData.type == CardType.Wild)
				{
					var key = new STuple<CardSet, CardRarity, ManaType>(cardData.set, cardData.rarity, cardData.burn);
					// On a repeated set, rarity and burn, the first wildcard is kept and Verify
					// reports the clash.
					XDebug.Verify(this.wildcards.TryAdd(key, cardData.guid));
				}
			}

			this.Relics.PostProcess(relicdb);
			
			// Taken after every card is post-processed, so the checksum reflects processed data.
			checksum = CRC32.AddObject(this, 0, null, null);
			XDebug.Log("CardDatabase card count: {0}   crc: {1:x} {2}", byguid.Count, checksum, DateTime.UtcNow - timer);

			GameDatabase.Backup(this, filename, checksum);
		}
	}

	[Serializable]
	public class RelicData
	{
		public string cardname;
		public string assetfront;
		public string assetback;
		public string textart; // text on the back of the card
		public string icon;
	}

	[Serializable]
	public class RelicDatabase
	{
		[NonSerialized] [OmitFromChecksum] private const string filename = "RelicDb";
		[NonSerialized] [OmitFromChecksum] public uint checksum;

		public List<RelicData> data = new List<RelicData>();

		/// <summary>
		/// The checksum and backup are done right after loading.
		/// </summary>
		private void PostSerialize() 
		{
			checksum = CRC32.AddObject(this, 0, null, null);
			XDebug.Log("RelicDb count: {0}   crc: {1:x}", data.Count, checksum);
			WorldDatabase.Backup(filename, this, checksum);
		}

		public static RelicDatabase LoadFromResource()
		{
			var db = Json.FromJsonResouceFile<RelicDatabase>(filename, true, Json.OptionFlags.PerformVersioning);
			db.PostSerialize();

			return db;
		}
	}
}
