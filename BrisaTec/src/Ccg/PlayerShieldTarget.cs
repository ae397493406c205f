/*
 * Shield target of a player, which creatures attack through one of the team's lanes. While a
 * creature is being dragged and the pointer is over the shield, OnDragCreature projects the mouse
 * onto the ground plane and picks, from the creature's lane and its two neighbours, the lane
 * nearest the drag ray. The chosen lane index is stored in attackViaLaneIndex, and the lane
 * previews are swapped to match. Pointer enter and exit show or hide that lane's preview. A drop,
 * or a click while the creature action menu is open, hands the attacker to the chosen lane's
 * OnDrop. The value -1 means no lane is chosen.
 */
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.EventSystems;

namespace BrisaTec.Ccg
{
  public class PlayerShieldTarget : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler, IDropHandler
  {
    public Player Player;
    /// <summary>
    /// Centre and radius of the circle that GetAttackTarget projects onto.
    /// </summary>
    public Vector3 Position;
    public float Radius;
    public Animator Animator;

    private static readonly int AnimatorParamSelected = Animator.StringToHash("Selected");
    private static readonly int AnimatorParamTargeting = Animator.StringToHash("Targeting");

    private int attackViaLaneIndex = -1;

    public GameObject ModalSelectionCanvas;

    /// <summary>
    /// An unassigned canvas reads as disabled, and writes to it are ignored.
    /// </summary>
    private bool ModalSelectionCanvasEnabled
    {
      get
      {
        return ModalSelectionCanvas != null && ModalSelectionCanvas.activeSelf;
      }
      set
      {
        if (ModalSelectionCanvas != null)
        {
          ModalSelectionCanvas.SetActive(value);
        }
      }
    }

    private bool pointerInside;

    public int AttackViaLaneIndex
    {
      get { return attackViaLaneIndex; }
      set { attackViaLaneIndex = value; }
    }

    /// <summary>
    /// The lane is looked up again on every read, so it follows the current index.
    /// </summary>
    public Lane AttackViaLane
    {
      get
      {
        if (AttackViaLaneIndex == -1)
        {
          return null;
        }
        return Player.Team.Lanes.Get(AttackViaLaneIndex);
      }
    }

    public void Init()
    {
    }

    public void ShowTargetingHighlight(bool enabled)
    {
      Animator.SetBool(AnimatorParamTargeting, enabled);
    }

    public void ShowTargetedHighlight(bool enabled)
    {
      Animator.SetBool(AnimatorParamSelected, enabled);
    }

    /// <summary>
    /// Returns the point on the circle facing the lane. For example, with Position at the origin,
    /// Radius 2 and the lane at (3,0,4), dir is (0.6,0,0.8) and the result is (1.2,0,1.6). If the
    /// lane is at Position, the normalized direction is zero and Position is returned.
    /// </summary>
    public Vector3 GetAttackTarget(Vector3 lanePosition)
    {
      Vector3 dir = lanePosition - Position;
      dir.Normalize();
      return Position + dir * Radius;
    }

    public void ShowAttackPreview(int laneIndex)
    {
      CreateAttackGuide(laneIndex);
      ShowTargetedHighlight(true);
    }

    public void HideAttackPreview(int laneIndex)
    {
      DestroyAttackGuide(laneIndex);
      ShowTargetedHighlight(false);
    }

    private void CreateAttackGuide(int laneIndex)
    {
    }

    private void DestroyAttackGuide(int laneIndex)
    {
    }

    /// <summary>
    /// The modal canvas is shown only for the length of a creature drag.
    /// </summary>
    public void OnBeginDragCreature(Creature creature)
    {
      ModalSelectionCanvasEnabled = true;
    }

    public void OnEndDragCreature(Creature creature)
    {
      ModalSelectionCanvasEnabled = false;
    }

    public void OnDragCreature(Creature creature)
    {
      // Runs only while the pointer is over the shield and the creature is actively being dragged.
      if (pointerInside && creature != null && creature.Dragging)
      {
        Vector3 from = creature.lane.GetCreaturePosition(creature.GetLaneLine());
        Vector3 to;
        Vector3 mp = new Vector3();
        // The mouse position is clamped so the ray always starts on the screen.
        mp.x = Mathf.Clamp(Input.mousePosition.x, 0, Screen.width);
        mp.y = Mathf.Clamp(Input.mousePosition.y, 0, Screen.height);
        Ray ray = Camera.main.ScreenPointToRay(mp);
        // The plane is the ground at y = 0. If the ray is parallel to it or points away from it,
        // the method returns without changing the chosen lane.
        Plane groundPlane = new Plane(Vector3.up, 0);
        float distance;
        if (groundPlane.Raycast(ray, out distance))
        {
          to = ray.GetPoint(distance);
        }
        else
        {
          return;
        }

        Ray aRay = new Ray(from, to - from);
        // This is the starting minimum, so a lane farther than 9999 from the ray is never picked.
        float minDistance = 9999;
        Lane closestLane = null;
        // Each neighbour is compared only when Get returns a lane. Every lane is measured at its
        // creature position 2, and the strict less-than means a tie goes to the earlier lane in
        // the order above, middle, below.
        Lane aboveLane = Player.Team.Lanes.Get(creature.lane.Index - 1);
        if (aboveLane != null)
        {
          float distanceAbove = PlayerShieldTarget.DistanceToLine(aRay, aboveLane.GetCreaturePosition(2));
          if (distanceAbove < minDistance)
          {
            minDistance = distanceAbove;
            closestLane = aboveLane;
          }
        }
        Lane middleLane = Player.Team.Lanes.Get(creature.lane.Index);
        if (middleLane != null)
        {
          float distanceMiddle = PlayerShieldTarget.DistanceToLine(aRay, middleLane.GetCreaturePosition(2));
          if (distanceMiddle < minDistance)
          {
            minDistance = distanceMiddle;
            closestLane = middleLane;
          }
        }
        Lane belowLane = Player.Team.Lanes.Get(creature.lane.Index + 1);
        if (belowLane != null)
        {
          float distanceBelow = PlayerShieldTarget.DistanceToLine(aRay, belowLane.GetCreaturePosition(2));
          if (distanceBelow < minDistance)
          {
            minDistance = distanceBelow;
            closestLane = belowLane;
          }
        }
        // The lane changes only when the nearest lane is a new one. The old preview is hidden
        // first. If the creature cannot attack the new lane, the index stays -1, and the next drag
        // event tries again.
        if (closestLane != null && attackViaLaneIndex != closestLane.Index)
        {
          //clear the current attack guide and start a new one.
          Lane currentLane = AttackViaLane;
          if (currentLane != null)
          {
            currentLane.HideAttackPreview(creature);
            attackViaLaneIndex = -1;
          }

          if (creature.CanAttackLane(closestLane))
          {
            attackViaLaneIndex = closestLane.Index;
            AttackViaLane.ShowAttackPreview(creature);
          }
        }
      }
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
      pointerInside = true;
      if (AttackViaLane != null)
      {
        Creature creature = GetDragOrModalAttacker(eventData);

        if (creature != null)
        {
          AttackViaLane.ShowAttackPreview(creature);
        }
      }
    }

    public void OnPointerExit(PointerEventData eventData)
    {
      // When the game is not valid, pointerInside is left unchanged.
      if(!GameController.IsGameValid)
      {
        return;
      }
      pointerInside = false;
      if (AttackViaLane != null)
      {
        Creature creature = GetDragOrModalAttacker(eventData);

        if (creature != null)
        {
          AttackViaLane.HideAttackPreview(creature);
          // The lane choice is cleared only when an attacker was found to hide the preview for.
          attackViaLaneIndex = -1;
        }
      }
    }

    public void OnPointerClick(PointerEventData eventData)
    {
      // A click only works while the creature action menu is open. The attacker is marked as
      // having acted before the drop, and the menu is cleared afterwards.
      Creature attacker = ModalStates.Instance.GetActorForState<Creature>(ModalState.CreatureActionMenu);
      if (attacker != null && AttackViaLane != null)
      {
        attacker.PerformedTargetedAction = true;
        AttackViaLane.OnDrop(attacker);
        ModalStates.Instance.Clear(ModalState.CreatureActionMenu);
      }
    }

    private Creature GetDragOrModalAttacker(PointerEventData eventData)
    {

      // An active drag takes priority. If any object is being dragged, the modal actor is not
      // checked, even when the dragged object is not a creature.
      if (eventData.pointerDrag != null)
      {
        Creature creature = eventData.pointerDrag.GetComponent<Creature>();
        if (creature != null && creature.Dragging)
        {
          return creature;
        }
      }
      else if (ModalStates.Instance.IsActive(ModalState.CreatureActionMenu))
      {
        return ModalStates.Instance.GetActorForState(ModalState.CreatureActionMenu) as Creature;
      }

      return null;

    }

    public void OnDrop(PointerEventData eventData)
    {
      if (eventData.pointerDrag != null)
      {
        Creature creature = eventData.pointerDrag.GetComponent<Creature>();
        if (creature != null && creature.Dragging)
        {
          if (AttackViaLane != null)
          {
            AttackViaLane.OnDrop(creature);
          }
        }

      }
    }

    public static float DistanceToLine(Ray ray, Vector3 point)
    {
      // Unity's Ray keeps its direction normalized, so this is the perpendicular distance to the
      // infinite line, including the part behind the origin. For example, origin 0, direction
      // (1,0,0) and point (3,0,4) give 4.
      return Vector3.Cross(ray.direction, point - ray.origin).magnitude;
    }
  }
}
