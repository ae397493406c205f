using System;
using UnityEngine;

namespace BrisaTec.Ccg {
	public interface IEntity {
		IID Iid { get; }

		/// <summary>
		/// Returns the player index that owns the card occupying this entity.
		/// </summary>
		int PlayerIdx { get; }

		/// <summary>
		/// When HasCard is false the card properties have no card to describe.
		/// </summary>
		bool HasCard { get; }

		BaseCard Card { get; }
		GUID CardGuid { get; }
		CardData CardData { get; }

		/// <summary>
		/// Returns Lane.Invalid when the entity has no lane.
		/// </summary>
		int Lane { get; } //optional, returns Lane.Invalid if not applicable
		ActionTarget.Type ActionTargetType { get; }
		ActionTarget BuildActionTarget();

		SAbilities Abilities { get; }

		string Desc { get; }

		/// <summary>
		/// Gives access to the Unity component behind the entity.
		/// </summary>
		MonoBehaviour ToMonoBehaviour();

		Transform Transform { get; }
	}
}
