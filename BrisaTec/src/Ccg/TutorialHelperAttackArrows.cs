/*
 * Draws several tutorial targeting arrows from one creature to a set of lanes, each arrow in its
 * own color. Init destroys the arrows left by any earlier call and builds one per TargetDesc. The
 * new arrows start transparent. From then on, Update rewrites every arrow's alpha each frame. It
 * shows them at 0.65 unless a creature is being dragged or HideTutorial is set. Unlike the
 * single-arrow helper, visibility goes through tint alpha directly, not through an animator flag.
 */
using BrisaTec.Util;
using System.Collections.Generic;
using UnityEngine;

namespace BrisaTec.Ccg
{
    public class TutorialHelperAttackArrows : TutorialHelperBase
    {
		/// <summary>
		/// Owned by this helper; destroyed and rebuilt on every Init.
		/// </summary>
		private List<TargetingArrowBase> CombatArrows = new List<TargetingArrowBase>();

		public struct TargetDesc
		{
			public Lane lane;
			public Color color;

			/// <summary>
			/// Uses the standard action arrow color from the game database.
			/// </summary>
			public TargetDesc(Lane _lane)
			{
				lane = _lane;
				color = GlobalSingleton<GameDatabase>.Instance.uiData.StandardActionTargetingArrowColor;
			}

			public TargetDesc(Lane _lane, Color _color)
			{
				lane = _lane;
				color = _color;
			}
		}

		public void ShowArrows()
        {
			foreach(var arrow in CombatArrows)
			{
                var color = arrow.TintColor;
                color.a = 0.65f;
				arrow.TintColor = color;
			}
        }

        public void HideArrows()
        {
			foreach (var arrow in CombatArrows)
			{
                var color = arrow.TintColor;
                color.a = 0f;
				arrow.TintColor = color;
			}
        }

        public void Init(Player tutorialPlayer, Creature creature, TargetDesc[] targets)
        {
			foreach(TargetingArrowBase arrow in CombatArrows)
			{
				// A foreach variable is read-only and can't be passed by ref, so it is copied
				// first.
				var arrowDestroy = arrow;
				MonoBehaviourUtil.SafeDestroyGameObject(ref arrowDestroy);
			}
			CombatArrows.Clear();

            gameObject.SetActive(true);
            TutorialPlayer = tutorialPlayer;
			HideTutorial = false;
            HelperAnimator = GetComponent<Animator>();

			foreach(TargetDesc targetDesc in targets)
			{
				Lane lane = targetDesc.lane;
				TargetingArrowBase arrow = Instantiate(GlobalSingleton<GameDatabase>.Instance.prefabs.TargetingArrow, transform);
				// An arrow that fails to instantiate is skipped, so the list can end up shorter
				// than targets.
				if (XDebug.Verify(arrow != null))
				{
					arrow.Begin(targetDesc.color, creature.AnimationRoot.transform, lane.Transform);
					CombatArrows.Add(arrow);
				}
			}

            // Start invisible; an empty targets array leaves nothing to show.
            HideArrows();
        }

		private void Update()
		{
			var hideArrow = false;

			if (SceneSingleton<GameController>.Instance.IsCreatureDragging())
			{
				hideArrow = true;
			}

			hideArrow |= HideTutorial;

			// Because this runs every frame, a manual ShowArrows or HideArrows call lasts only
			// until the next Update.
			if (hideArrow)
			{
				HideArrows();
				return;
			}
			ShowArrows();
		}
	}
}
