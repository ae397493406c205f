using System.Collections.Generic;
using System.Xml.Serialization;
using UnityEngine;
using XRandom = System.Random;

namespace BrisaTec.Ccg {
	// RUNTIME 에서 필요한 데이터 만 추출.
	[System.Serializable]
	public class	AIData : ISerializationCallbackReceiver, BrisaTec.Util.IJsonSerializeReceiver {
		/// <summary>
		/// Shared instance built once with an empty override list, so its lookup starts empty and
		/// GetRating falls back to each card's own rating.
		/// </summary>
		public static readonly AIData	Default;
		static AIData() {
			Default	= new AIData();
			Default.Initialize();
		}

		public			int		halfDepths					= 4;
		// creatue AI evaluation

		public			float	scoreIfDead					= -100000f;
		public			float	scorePerUnplayableCard		= 0.25f;
		public			float	scorePerPlayableCard		= 0.35f;
		public			float	scorePerUnknownCard			= 3.0f;

		public			float	scorePerCardInLane			= 1.0f;

		public			float	scorePerCreatureHealthBuff	= 0.25f;
		public			float	scorePerCreatureAttackBuff	= 0.25f;

		public			float	scorePerEnergy				= 0.1f;
		public			float	scorePerOccupiedEnchantment = 0.5f;

		// 오버런 방지 위해서 CurHealt > InitialHealth 에서도 Damage 를 주도록 변경
		public			float	scorePerHealthM				= 3.0f;		// Base Damage Factor
		public			float	scorePerHealthP				= 0.5f;		// AddOn Total Damage Factor
		public			float	scorePerHealthB;

		public			float	scorePerManaGemM			= 1.1f;		// Creature가 있는 경우 강화되는 양 생명의 보석
		public			float	scorePerManaGemP			= 0.25f;	// Creature가 보유하는 양 만큼 강화되는 양
		public			float	scorePerManaGemB			= -0.33f;	// Creature가 없을 때, 모든 생명의 보석이 상대에게 입히는 데미지 총합 > 이 값음수가 커야 빨리 상대 생명의 보석 파괴
																		// 더이상 없어진다고 생각해서 지키지 않음, > 이 값이 양수여야 생명의 보석을 지키려고 함.

		// game status ai evaluation
		public			float	scoreIfOpponentDead			= 100000f;
		public			float	scorePerOppHealthM			= -2.0f;
		public			float	scorePerOppHealthP			=  0.5f;
		public			float	scorePerOppHealthB;

		// game tree search
		public			float	quickKillScoreFactor		= 0.99f;	// If an action leads to a death, penalize it for wasting resources, but not as much as for an unavoidable death
		public			float	aiPruneThreshold			= -100000f;	// Prune node if Score is lesser than here.
																		// Needed to prune risky nodes where the action of concern may lead to disconnection
		public			bool	considerMoving				= true;

		public			long	AIThinkTime					= 4000;
		public			long	AIThinkMin					= 1000;
		public			long	AIThinkThreshold			= 500;
		public			long	AIThinkTimeEndTurnBuffer	= 100;

		public			long	AIMoveDelay					= 750;

		public	AIType			aiType;

		[System.Serializable]
		public struct	CardRating {
			public	GUID		cardguid;
			public	float		rating;
		}

		public List<CardRating>					ratingOverrides		= new List<CardRating>();
		[OmitFromChecksum]
		public Dictionary<GUID, float>			overrideLookup		= new Dictionary<GUID, float>();

		/// <summary>
		/// Rebuilds overrideLookup from ratingOverrides; must run after any change to the list. Two
		/// entries with the same cardguid make Dictionary.Add throw.
		/// </summary>
		public void	Initialize() {
			if( overrideLookup == null )
				overrideLookup	= new Dictionary<GUID, float>();
			overrideLookup.Clear();

			if( ratingOverrides != null )
				for( int i = 0; i < ratingOverrides.Count; i++ ) {
					var guid	= ratingOverrides[i].cardguid;
					var rating	= ratingOverrides[i].rating;
					overrideLookup.Add(guid, rating);
				}
		}
		/// <summary>
		/// Nothing to prepare: only ratingOverrides holds override data, and overrideLookup is
		/// rebuilt from it on load.
		/// </summary>
		public void OnBeforeSerialize() {
		}
		/// <summary>
		/// Unity cannot serialize the Dictionary, so the lookup is rebuilt from the list after
		/// every load.
		/// </summary>
		public void OnAfterDeserialize() {
			Initialize();
		}
		public void OnBeforeJsonSerialize(BrisaTec.Util.Json.OptionFlags flags) {
			OnBeforeSerialize();
		}
		public void OnAfterJsonDeserialize(BrisaTec.Util.Json.OptionFlags flags) {
			OnAfterDeserialize();
		}
		/// <summary>
		/// An override replaces the card's rating outright. TryGetValue writes its default into
		/// cardRating on a miss, so the fallback must be assigned again.
		/// </summary>
		public float GetRating(CardData cardData) {
			float	cardRating	= cardData.rating;
			if( overrideLookup.TryGetValue( cardData.guid, out cardRating ) == false ) {
				cardRating	= cardData.rating;
			}
			return	cardRating;
		}

	}
}
