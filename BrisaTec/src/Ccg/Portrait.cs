/*
 * UI portrait for one player. Init, which uses the Animator cached in Awake, fills in the name and
 * its colour, the art, health, hit effects, path icon and a hidden disconnect timer. It also
 * routes the targetable state to the animator and to canvas sorting. ShowDisconnectedEffect starts
 * a coroutine that counts down the grace period on the timer text every tenth of a second.
 * Hovering selects the portrait through the front player's SelectionController, and clicking opens
 * a context menu, created once, unless something else blocks it. The zoom interface always reports
 * the portrait as not zoomable.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using BrisaTec;
using BrisaTec.Util;
using TMPro;
using Debug = UnityEngine.Debug;
using System.Collections;
using System;

namespace BrisaTec.Ccg
{
  public class Portrait : MonoBehaviour, ISelectableObject, IZoomableObject, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
  {
    public TextMeshProUGUI nameText;

    public GameObject healthObject;

    public RawImage portraitImage, portraitFlair;

    public Canvas portraitCanvas;

    public bool flipped = false;

    public FxRoot turnIndicatorFx;

    public GameObject[] hitFxs = null;

    public PathIcon pathIcon;

    public PortraitContextMenu ContextMenuPrefab;

    public RectTransform ContextMenuTarget;

    public GameObject staticObject;

    /// <summary>
    /// Handle for the countdown, so that each new call can stop the previous one.
    /// </summary>
    private Coroutine disconnectedTimerUpdateCo;

    /// <summary>
    /// Passed to ArtDatabase when the UV rect for the portrait art is worked out.
    /// </summary>
    public float aspectRatio = 1f;

    // Properties

    public Player Player { get; private set; }

    // Components

    public Animator Animator { get; private set; }

    public FxRoot TurnIndicatorFx { get { return turnIndicatorFx; } }

    public PathIcon PathIcon { get { return pathIcon; } }

    public PortraitContextMenu ContextMenu { get; set; }

    public PortraitHealth Health { get; private set; }

    public TextMeshPro DisconnectedTimeRemainingText { get; private set; }

    public void Init(Player player)
    {
      Player = player;

      TargetableObject targetableObject = gameObject.GetComponent<TargetableObject>();
      if(targetableObject != null)
      {
        targetableObject.Init(Player);
        // Target state changes are sent to setTargetState, which drives the animator and the
        // canvas sorting.
        targetableObject.SetTargetState = setTargetState;
      }

      if (XDebug.Verify(nameText != null, "Missing name text"))
      {
        nameText.text = Player.SetupData.name;

        // The flags are checked in order, so Developer wins when both Developer and QMode are set.
        if ((Player.SetupData.flags & PlayerSetupFlags.Developer) != 0)
        {
          nameText.color = GameDatabase.UiData.PortraitNameColorDeveloper;
        }
        else if ((Player.SetupData.flags & PlayerSetupFlags.QMode) != 0)
        {
          nameText.color = GameDatabase.UiData.PortraitNameColorQMode;
        }
        else
        {
          nameText.color = GameDatabase.UiData.PortraitNameColorDefault;
        }
      }

      SetupArt(portraitImage, player.SetupData.portrait, flipped, aspectRatio);

      if (healthObject != null)
      {
        // Health stays null when healthObject is unassigned. ShowDamageEffect then only fails its
        // check.
        Health = healthObject.GetComponentInChildrenCreateProxies<PortraitHealth>();
        if (XDebug.Verify(Health != null))
        {
          Health.Init(Player);
        }
      }

      if (XDebug.Verify(hitFxs != null, "Missing hit fx"))
      {
        foreach (var hitFx in hitFxs)
        {
          // Hit effects start hidden. ShowHitFx turns each one off and then on, so it is enabled
          // again even if it was already active.
          hitFx.SetActive(false);
        }
      }

      if (pathIcon != null)
      {
        pathIcon.Init(player);
      }
      
      if (XDebug.Verify(staticObject != null))
      {
        DisconnectedTimeRemainingText = staticObject.GetComponentInChildrenCreateProxies<TextMeshPro>();
        if (XDebug.Verify(DisconnectedTimeRemainingText != null))
        {
          DisconnectedTimeRemainingText.gameObject.SetActive(false);
        }
      }
    }

    public void Awake()
    {
      Animator = GetComponent<Animator>();
    }

    public static void SetupArt(RawImage image, GUID portraitGuid, bool flipX, float aspectRatio)
    {
      // An invalid GUID, or a texture that fails to load, leaves the image unchanged.
      if (XDebug.Verify(image != null, "Missing image") && portraitGuid.IsValid)
      {
        var texture = CardUtil.LoadTexture(portraitGuid);
        if (texture != null)
        {
          image.texture = texture;
          image.uvRect = ArtDatabase.Instance.GetUVRect(portraitGuid, texture, aspectRatio, flipX);
        }
      }
    }

    private void setTargetState(TargetableObject.TargetStateT targetState)
    {
      // Targetable is true for every state except None, and Targeted only for Targeted.
      Animator.SetBool("Targetable", targetState != TargetableObject.TargetStateT.None);
      Animator.SetBool("Targeted", targetState == TargetableObject.TargetStateT.Targeted);
      if(XDebug.Verify(portraitCanvas != null))
      {
        // Sorting is overridden only while the portrait is targetable or targeted and the
        // TargetingDarken modal state is active. The layer is always set. IsAboveOverlay reports
        // true only when both the override and the layer hold.
        portraitCanvas.overrideSorting = (targetState == TargetableObject.TargetStateT.Targetable || targetState == TargetableObject.TargetStateT.Targeted) && ModalStates.Instance.IsActive(ModalState.TargetingDarken);
        portraitCanvas.sortingLayerID = SortingLayers.AboveOverlay;
      }
    }

    public void ShowDisconnectedEffect(bool isConnected, float disconnectedGracePeriodRemaining)
    {
      // Any earlier countdown is stopped first, so at most one runs at a time.
      this.SafeStopCoroutine(ref disconnectedTimerUpdateCo);
      if (DisconnectedTimeRemainingText != null)
      {
        // The text is shown only while there is time left, and a negative value is displayed as
        // 0:00.
        DisconnectedTimeRemainingText.gameObject.SetActive(disconnectedGracePeriodRemaining > 0);
        updateDisconnectedTime(Mathf.Max(0, disconnectedGracePeriodRemaining));

        if (!isConnected)
        {
          // Start a timer to give steady updates
          this.SafeStartSingleCoroutine(ref disconnectedTimerUpdateCo, disconnectedTimerUpdate((long)(disconnectedGracePeriodRemaining * 1000), XTime.Milliseconds));
        }
      }
      if(Animator != null)
      {
        Animator.SetBool("Disconnected", !isConnected);
      }
    }

    private void updateDisconnectedTime(float disconnectedGracePeriodRemaining)
    {
      if(XDebug.Verify(DisconnectedTimeRemainingText != null))
      {
        TimeSpan ts = TimeSpan.FromSeconds(disconnectedGracePeriodRemaining);
        // Only the Minutes and Seconds parts of the TimeSpan are used. For example, 75 s shows
        // "1:15" and 5 s shows "0:05".
        DisconnectedTimeRemainingText.text = string.Format("{0}:{1}", ts.Minutes, ts.Seconds.ToString("D2"));
      }
    }
    private IEnumerator disconnectedTimerUpdate(long remainingTime, long startTime)
    {
      WaitForSeconds delay = new WaitForSeconds(0.1f);
      // Every 0.1 s, the remaining time is the total minus the time elapsed, clamped to between 0
      // and the total. When the deadline passes, the loop ends and the text is set to 0:00.
      while(XTime.Milliseconds < startTime + remainingTime)
      {
        long timeRemaining = (remainingTime - (XTime.Milliseconds - startTime)).Clamp<long>(0, remainingTime);
        updateDisconnectedTime(timeRemaining/1000f);
        yield return delay;
      }
      updateDisconnectedTime(0f);
    }

    public void ShowHitFx()
    {
      if (hitFxs != null)
      {
        foreach (var hitFx in hitFxs)
        {
          hitFx.SetActive(false);
          hitFx.SetActive(true);
        }
      }
    }

    public void ShowDamageEffect(int newHealth, int healthDelta)
    {
      if(XDebug.Verify(Health != null))
      {
        Health.ShowHealthEffect(newHealth, healthDelta);
      }
    }

    /// <pre>
    /// controller != null
    /// </pre>
    public bool IsSelectable(SelectionController controller)
    {
      // The portrait is selectable when selection is not disabled and either no targeting is in
      // progress or this player is a valid target.
      return (!ModalStates.Instance.IsSelectionDisabled() && (!TargetingController.Instance.IsTargeting || TargetingController.Instance.IsValidTarget(this.Player)));
    }

    /// <pre>
    /// controller != null
    /// </pre>
    void ISelectableObject.OnSelected(SelectionController controller)
    {
    }

    /// <pre>
    /// controller != null
    /// </pre>
    void ISelectableObject.OnUnselected(SelectionController controller)
    {
    }

    /// <summary>
    /// The zoom members always report that the portrait is not zoomable, and Zoom and Unzoom do
    /// nothing.
    /// </summary>
    public bool IsZoomed { get { return false; } }

    public bool CanBeZoomed()
    {
      return false;
    }

    public bool CanBeUnzoomed()
    {
      return false;
    }

    public void Zoom()
    {
    }

    public void Unzoom()
    {
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
      // Enter checks IsInstantiated, while exit and click check IsGameValid.
      if (!GameController.IsInstantiated || SelectionController.FrontPlayer == null)
      {
        return;
      }
      SelectionController.FrontPlayer.TrySelect(this);
    }

    public void OnPointerExit(PointerEventData eventData)
    {
      if (!GameController.IsGameValid || SelectionController.FrontPlayer == null)
      {
        return;
      }
      SelectionController.FrontPlayer.Unselect(this);
    }

    public void OnPointerClick(PointerEventData eventData)
    {
      if (!GameController.IsGameValid || Player == null)
      {
        return;
      }
      // No menu opens while any modal state or a tutorial is active.
      if (ModalStates.Instance.IsActive() || TutorialController.IsTutorialActive())
      {
        return;
      }

      // only bring up the context menu if no other players have their context
      // menu open
      foreach (var player in GameController.Instance.Players)
      {
        if (player.HasActiveContextMenu)
        {
          return;
        }
      }

      // The menu is created at most once and reused on later clicks.
      instantiateContextMenu();
      if (ContextMenu != null)
      {
        ContextMenu.Show(false);
      }
    }

    public bool IsAboveOverlay { get 
    {
        return portraitCanvas != null && portraitCanvas.overrideSorting && portraitCanvas.sortingLayerID == SortingLayers.AboveOverlay;
    } }

    private void instantiateContextMenu()
    {
      if (ContextMenu != null)
      {
        return;
      }
      ContextMenu = PortraitContextMenu.Instantiate(this);
    }
  }
}
