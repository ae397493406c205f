/*
 * Sets up one team's lane zone and player slots for a 1v1 or 2v2 game. Init picks the lanes zone
 * that matches the mode, hides the other one, and hands the team to its Lanes. In four-player
 * games it also shows both hand buttons when both teammates are local. After that, the lookup,
 * refresh and validation methods all forward to that Lanes instance, so none of them can run
 * before Init.
 */
using System.Collections.Generic;
using UnityEngine;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public class Team : MonoBehaviour, ILinkedChildren
	{
		public GameObject lanesZone1v1;
		public GameObject lanesZone2v2;
		public int TeamIndex { get { return teamIndex; } }
		public Lanes Lanes { get { return lanes;  } }
		public List<GameObject> Links { get { return links;  } }

		/// <summary>
		/// In four-player games teams own consecutive player pairs, so team 1 gets players 2 and 3.
		/// In two-player games the team index is the player index.
		/// </summary>
		public int PrimaryPlayerIndex
		{
			get
			{ 
				return SceneSingleton<GameController>.Instance.IsFourPlayer ? teamIndex * 2 : teamIndex;
			}
		}

		/// <summary>
		/// The value -1 means there is no second player outside four-player mode.
		/// </summary>
		public int SecondaryPlayerIndex
		{
			get
			{ 
				return SceneSingleton<GameController>.Instance.IsFourPlayer ? teamIndex * 2 + 1 : -1;
			}
		}

		/// <summary>
		/// The zone that is not used is turned off first. The chosen zone is then turned on before
		/// its Lanes is searched for.
		/// </summary>
		public void Init(GameSetup gameSetup, int teamIndex, int laneCount)
		{
			this.teamIndex = teamIndex;
			bool isFourPlayer = gameSetup.IsFourPlayer;

			GameObject lanesZone;
			if (isFourPlayer)
			{
				lanesZone = lanesZone2v2;
				if (XDebug.Verify(lanesZone1v1 != null && lanesZone1v1 != lanesZone))
				{
					lanesZone1v1.gameObject.SetActive(false);
				}
			}
			else
			{
				lanesZone = lanesZone1v1;
				if (XDebug.Verify(lanesZone2v2 != null && lanesZone2v2 != lanesZone))
				{
					lanesZone2v2.gameObject.SetActive(false);
				}
			}

			if (XDebug.Verify(lanesZone != null))
			{
				lanesZone.gameObject.SetActive(true);
				// The true argument also finds a Lanes component whose object is inactive, which
				// is why it is explicitly turned on afterwards.
				lanes = lanesZone.GetComponentInChildren<Lanes>(true);
				if (XDebug.Verify(lanes != null))
				{
					lanes.gameObject.SetActive(true);
					// Lanes is recorded in Links so it is reported as a linked child of this team.
					links.Add(lanes.gameObject);
					lanes.Init(this, laneCount);
				}
			}

			if (isFourPlayer)
			{
				var primaryPlayer = GameController.GetPlayer(PrimaryPlayerIndex);
				var secondaryPlayer = GameController.GetPlayer(SecondaryPlayerIndex);
				// Hand buttons are only shown when both teammates play on this device.
				if (XDebug.Verify(primaryPlayer != null && secondaryPlayer != null) && primaryPlayer.IsLocal && secondaryPlayer.IsLocal)
				{
					if (primaryPlayer.HandButton != null)
					  primaryPlayer.HandButton.gameObject.SetActive(true);
					if (secondaryPlayer.HandButton != null)
					  secondaryPlayer.HandButton.gameObject.SetActive(true);
				}
			}
		}
		
		public bool IsSharedLane(int laneIndex)
		{
			// In four-player mode only lane index 6 counts as shared.
			if (SceneSingleton<GameController>.Instance.IsFourPlayer && laneIndex == 6)
			{
				return true;
			}

			return false;
		}

		public Creature GetCreatureInLaneByIndex(int index)
		{
			return lanes.GetCreature(index);
		}

		public LaneEnchantment GetEnchantmentInLaneByIndex(int index)
		{
			return lanes.GetEnchantment(index);
		}

		public Lane GetLaneByIndex(int index)
		{
			return lanes.Get(index);
		}

		public void UpdateCreatureActionIndicators()
		{
			foreach (var creature in this.Lanes.Creatures)
			{
				creature.UpdateActionIndicators();
			}
		}

		public void ChangedShadowQuality()
		{
			foreach (var creature in this.Lanes.Creatures)
			{
				creature.ChangedShadowQuality();
			}
		}

		/// <summary>
		/// Compares this team's lanes against the lane data of the given STeam.
		/// </summary>
		public bool Validate(STeam steam)
		{
			return lanes.Validate(steam.lanes);	
		}

		public override string ToString()
		{
			return string.Format("Team {0}", teamIndex);
		}

		int teamIndex;

		Lanes lanes;
		List<GameObject> links = new List<GameObject>();
	}
}
