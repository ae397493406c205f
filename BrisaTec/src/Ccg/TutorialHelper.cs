/*
 * Contract for a tutorial element whose visibility and animation trigger can be driven externally.
 */
using UnityEngine;

namespace BrisaTec.Ccg {
public interface TutorialHelper {
	bool HideTutorial { get; set; }
	GameObject gameObject { get; }
	void TriggerAnimation();
	void ResetAnimationTrigger();
}
}
