using BrisaTec.Ccg;
using Caldavo;
using UnityEngine;
using UnityEngine.EventSystems;

namespace BrisaTec.Util;

/// <summary>
/// Lets you show or hide a panel without destroying it.
/// You manually control whether the panel exists or not.
/// For example, when transitioning between main menu and deck building, you don't care if the BandPanels are hidden before the transition, you just want maintain their positions....
/// Main reason for this base class is a problem where the MainMenu back button doesn't back...
/// </summary>
public class XBandPanel<T> : XPanel where T : XBandPanel<T>
{
	/// <summary>
	/// Duration of the slide in seconds, used for both showing and hiding.
	/// </summary>
	protected const float MoveTime = 0.3f;

    // This parameter can be passed into InstantiateAndShow
    // and we'll pass it to the show function when we actually call it
    // this prevents sending param data at the root of the panel
    // and allows us to have panels with multiple entry points
    // with potentially different data being passed
	protected object startParam;
	protected bool EnableOffscreenMove = true;
	private bool bBandPanelShow;
	/// <summary>
	/// Until Start runs, showing is deferred; Hide while this is set just deactivates the object.
	/// </summary>
	private bool bCallShowOnStart = true;

	private Vector2 getOffscreenPosition(MoveDirection direction) {
		if ( XDebug.Verify(GetComponent<RectTransform>() != null) ) {
			var canvas = GetComponentInParent<Canvas>();
			if ( XDebug.Verify(canvas != null) ) {
				var rootRect = canvas.rootCanvas.GetComponent<RectTransform>();
				switch (direction) {
					case MoveDirection.Down:
						return new Vector2(0.0f, -rootRect.rect.height);
					case MoveDirection.Left:
						return new Vector2(-rootRect.rect.width, 0.0f);
					case MoveDirection.Right:
						return new Vector2(rootRect.rect.width, 0.0f);
					case MoveDirection.Up:
						return new Vector2(0.0f, rootRect.rect.height);
				}
			}
		}
		return Vector2.zero;
	}
	
	protected override void Awake() {
		// We don't want to do this in panels with buttons, but for population objects that need to animate out, that should be okay.
		DisableInteractableDuringFade = false;
	}

	protected override void Start()
	{
		base.Start();
		if ( bCallShowOnStart ) {
			bCallShowOnStart = false;
			if (IsActive()) {
				// Any startParam given before Start is delivered once here, then cleared.
				Show(false, startParam);
			} else {
				Hide(true);
			}
			startParam = null;
		}
	}

	public bool PanelShown { get { return bBandPanelShow; } }

	public bool PanelHidden { get { return !bBandPanelShow; } }

	public sealed override void Show(bool immediate = false) {
		Show(immediate, null);
	}
		
	public virtual void Show(bool immediate, object param = null) {
		// Repeated Show calls are ignored, so the sound and slide play only once.
		if ( bBandPanelShow ) return;
		
		bBandPanelShow = true;
		base.Show(immediate);
		// This sound can happen for inner panels, which may even hide children panels afterwards.
        var sound = GlobalSingleton<AudioData>.Instance.UiPanelTransition;
        sound?.Play2D();

		if ( !immediate ) {
			if ( EnableOffscreenMove ) {
				// The panel always enters from the right; it leaves to the left in Hide.
				AnchoredPosition = getOffscreenPosition(MoveDirection.Right);
				MoveTo(Vector2.zero, AnchoredPosition, MoveTime);
			} else {
				AnchoredPosition = Vector2.zero;
			}
		} else {
			AnchoredPosition = Vector2.zero;
		}
	}

	public override void Hide(bool immediate = false) {
		if ( !bBandPanelShow ) {
			if (bCallShowOnStart) {
				gameObject.SetActive(false);
				return;
			}
			// An already-hidden panel is re-hidden only for immediate requests on an active
			// object.
			if (immediate && isActiveAndEnabled) {
				base.Hide(immediate);
			}
			return;
		} 
		
		bBandPanelShow = false;
        var sound = GlobalSingleton<AudioData>.Instance.UiPanelTransition;
        sound?.Play2D();

        if ( !immediate ) {
			if (EnableOffscreenMove) {
				// Hide at the end of the slide is completed by OnMoveEnd.
				MoveTo(getOffscreenPosition(MoveDirection.Left), Vector2.zero, MoveTime);
			} else {
				AnchoredPosition = Vector2.zero;
			}
		} else {
			AnchoredPosition = Vector2.zero;
		}
		// base.Hide is called before the slide finishes; the final immediate Hide comes from
		// OnMoveEnd or OnFadeEnd.
		base.Hide(immediate);
	}
		
	//----------------------------------------------------------------------------
	protected static T instance;
	public static bool IsInstantiated { get { return instance != null; } }

	public static T Instance { get { return instance; } }

    public static bool InstantiateAndShow(EPanel panel, T prefab, Transform parent, bool pushed, bool immediate = false , object param = null) {
		// If we're already instantiated, just show it.
		if ( instance != null ) {
			instance.startParam = param;
			// When the panel is already the active modal, the modal state is re-set only for new
			// navigation, not back navigation.
			if ( ModalStates.Instance.IsActive( ModalState.MainMenuLoadInPanel, instance ) )
			{
				//if this view state is not returning from another state in the history
				// (ie not pushed via back button) then set it to active
				if (!pushed)
					ClientController.SetModalStateForPanel(panel, ModalState.MainMenuLoadInPanel, instance, pushed);
				
				if(instance.PanelHidden)
				{
					// callShowOnStart is supposed to hide preferred size objects that should
					// not take space in a layout until they need to be visible and the
					// code calling Show handles activating the GO
					if (instance.bCallShowOnStart)
						instance.gameObject.SetActive(true);
					else
						instance.Show(immediate, param);
				}
			}
			else
			{
				ClientController.SetModalStateForPanel(panel, ModalState.MainMenuLoadInPanel, instance, pushed);
				instance.Show(immediate, param);
			}
			return true;
		}

		// Instantiate only if we don't have an existing instance.
		if (instance == null) {
			if (XDebug.Verify(prefab != null && parent != null)) {
				instance = Instantiate(prefab, parent.transform);
			}
		}
		
		if (!XDebug.Verify(instance != null)) return false;

		instance.startParam = param;

		// We shouldn't need animation time, but if the GameObject is active, some of the Layout objects might be active for a few frames.
		instance.Hide(true);
		
		// Notes: callShowOnStart is supposed to hide preferred size objects that should not take space in a layout until they need to be visible and the code calling Show handles activating the GO
		instance.gameObject.SetActive(true);

		ClientController.SetModalStateForPanel(panel, ModalState.MainMenuLoadInPanel, instance, pushed);

        // If Start has not run yet, Start performs the show using startParam.
        if (!instance.bCallShowOnStart)
			instance.Show(immediate, param);
		
		return true;
	}

	public static void HideIfVisible(bool popped) {
		if (instance != null) {
			ClientController.ClearOrSuppressModalStateForPanel(ModalState.MainMenuLoadInPanel, instance, popped);
            if (instance.IsActive())
            {
	            instance.InternalHide(popped);
            }
        }
	}

	//----------------------------------------------------------------------------
	protected override void OnDestroy() {
		// Only the registered instance clears the static reference; a duplicate being destroyed
		// leaves it in place.
		if (instance == this) {
			instance = null;
		}
		base.OnDestroy();
	}
	
    private void InternalHide(bool popped, bool immediate = false)
	{
		Hide(immediate);
	}

	public override void OnMoveEnd() {
		base.OnMoveEnd();
		if ( !bBandPanelShow ) {
			// Once a hide's slide or fade ends, an immediate Hide finishes deactivation; the show
			// flag is already false, so it only re-hides.
			Hide(true);
		}
	}
	
	public override void OnFadeEnd() {
		base.OnFadeEnd();
		if ( !bBandPanelShow ) {
			Hide(true);
		}
	}
}
