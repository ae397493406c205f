/*
 * Read-only icon data contract with change notification, declared alongside the AbilityCascadeType
 * enum.
 */
using UnityEngine;

namespace BrisaTec.Ccg {
	public interface ICyclingIconData : INotifyPropertyChanged {
		Sprite Sprite { get; }
		string Text { get; }

		ulong SortOrder { get; }

		string AnimationNameBase { get; }
	}

	public enum AbilityCascadeType {
		Independent,
		PriorDependency,
	}
}
