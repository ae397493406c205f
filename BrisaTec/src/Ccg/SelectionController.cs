using System;
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
	[System.Serializable]
	public class SelectionChangedArgs : System.EventArgs
	{
		public readonly ISelectableObject OldSelection;
		public readonly ISelectableObject NewSelection;

		public SelectionChangedArgs(ISelectableObject oldSelection, ISelectableObject newSelection)
		{
			OldSelection = oldSelection;
			NewSelection = newSelection;
		}
	}

	/// <summary>
	/// Main selection component that handles presentation and discretion between UI rendering path and
	/// native code path along with managing and ownership of local selection.
	/// </summary>
	[System.Serializable]
	public class SelectionController
	{
		private ISelectableObject selectedObject;
		[System.NonSerialized]
		public readonly Player Player;
		// double click as well
		[System.NonSerialized]
		private float lastButtonDown0;
		[System.NonSerialized]
		private ISelectableObject lastClickedObject;

		public event EventHandler<SelectionChangedArgs> SelectionChanged;

		public SelectionController(Player player)
		{
			this.Player = player;
		}

		public ISelectableObject SelectedObject
		{
			// A selection whose object has left the scene reads as null, even though the field
			// still holds it.
			get { return (selectedObject != null && selectedObject.ExistsInScene()) ? selectedObject : null; }
		}
		public ISelectableObject PendingSelectObject { get; private set; }

		/// <summary>
		/// Get the object that is being zoomed. CardZoom need to be the active modal state to do that.
		/// </summary>
		/// <returns>The object that is currently being zoomed.</returns>
		public ISelectableObject GetZoomedObject()
		{
			return ModalStates.Instance.IsActive(ModalState.CardZoom) ? (ISelectableObject)ModalStates.Instance.GetActorForState(ModalState.CardZoom) : null;
		}

		public bool CanBeZoomed()
		{
			var selectable = SelectedObject;
			return (selectable != null && selectable.CanBeZoomed());
		}

		public bool CanBeUnzoomed()
		{
			var selectable = SelectedObject;
			return (selectable != null && selectable.CanBeUnzoomed());
		}

		public void Zoom()
		{
			var selected = SelectedObject;
			if (selected != null)
			{
				selected.Zoom();
			}
		}

		public void Unzoom()
		{
			var selected = SelectedObject;
			if (selected != null)
			{
				selected.Unzoom();
			}
		}

		/// <summary>
		/// Removes any selections - can't be 'NONE'
		/// </summary>
		public void Clear()
		{
			// Unselect does nothing when nothing is selected, so no change event fires.
			Unselect(SelectedObject);
		}

		/// <summary>
		/// Selects if given object is selectable
		/// </summary>
		public bool TrySelect(ISelectableObject obj)
		{
			if (IsSelectable(obj))
			{
				Select(obj);
				return true;
			}
			return false;
		}

		private bool IsSelectable(ISelectableObject obj, bool ignoreSelectionDisabled = false)
		{
			// Selecting the object that is already selected fails, so TrySelect returns false
			// rather than firing a redundant event.
			return (ignoreSelectionDisabled || !ModalStates.Instance.IsSelectionDisabled()) && 
				(obj != null && !IsSelected(obj) && obj.IsSelectable(this));
		}

		public bool IsSelected(ISelectableObject obj)
		{
			return (obj != null && selectedObject == obj);
		}

		/// <summary>
		/// Expensive... but unless receiving player object, just used to reset. Called via menus or via
		/// touch screen.
		/// </summary>
		public void Select(ISelectableObject obj, bool ignoreSelectionDisabled = false)
		{
			// PendingSelectObject is visible only while the old object is being unselected and the
			// new one notified.
			PendingSelectObject = obj;
			var oldSelection = selectedObject;
			if (selectedObject != null)
			{
				// The old selection is unselected quietly; a single change event carrying both old
				// and new selection is raised afterwards.
				InternalUnselect(selectedObject);
			}
			selectedObject = obj;
			// Throws if obj is null, because no null check happens before this call.
			obj.OnSelected(this);

			OnSelectionChanged(new SelectionChangedArgs(oldSelection, obj));
			PendingSelectObject = null;
		}

		/// <summary>
		/// Unselect specific deck object
		/// </summary>
		public void Unselect(ISelectableObject obj)
		{
			if (InternalUnselect(obj))
			{
				OnSelectionChanged(new SelectionChangedArgs(obj, null));
			}
		}

		private bool InternalUnselect(ISelectableObject obj)
		{
			if (IsSelected(obj))
			{
				selectedObject = null;
				obj.OnUnselected(this);
				return true;
			}
			return false;
		}

		public static void AllPlayersUnselect(ISelectableObject obj)
		{
			foreach (var iter in SceneSingleton<GameController>.Instance.Players)
			{
				iter.SelectionController.Unselect(obj);
			}
		}

		public void ClearDoubleClick()
		{
			lastClickedObject = null;
			lastButtonDown0 = 0.0f;
		}

		/// <summary>
		/// Used to determine if player double clicked to directly target.
		/// </summary>
		/// <returns>
		/// 2 - if two click in a row on an already selected deckobject
		/// 1 - first single click
		/// 
		/// </returns>
		public int CheckDoubleClick(ISelectableObject selectableObject, float doubleClickTime)
		{
			var selectedObject = SelectedObject;
			// Returns 2 only when the same selected object is clicked twice within
			// doubleClickTime; any other case starts a new click sequence.
			if (selectableObject != selectedObject ||
				lastClickedObject == null ||
				lastClickedObject != selectableObject ||
				Time.time - lastButtonDown0 > doubleClickTime)
			{
				// Records the current selection rather than the clicked object, so a first click
				// on an unselected object cannot complete a double click.
				lastClickedObject = selectedObject;
				lastButtonDown0 = Time.time;
				return 1;
			}
			ClearDoubleClick();
			return 2;
		}

		protected void OnSelectionChanged(SelectionChangedArgs args)
		{
			// Only the front player's selection changes go to the scenario script; other players
			// only raise the event.
			if (this == FrontPlayer)
			{
				var game = GameController.Instance.SGame;

				using (var presentation = Presentation.Build(game, "FrontPlayerSelectionChanged"))
				{
					var selectedEntity = args.NewSelection as IEntity;
					ISEntity newSelection = null;
					if (selectedEntity != null)
					{
						newSelection = game.GetEntity(selectedEntity.Iid);
					}
					ScenarioScript.FireEvent(GameScriptContext.SelectionChanged(game, game.GetPlayer(Player.Index), newSelection, presentation));
				}
			}
			if (SelectionChanged != null)
			{
				SelectionChanged(this, args);
			}
		}

		public static SelectionController FrontPlayer
		{
			get { return (SceneSingleton<GameController>.IsInstantiated && GameController.Instance.FrontPlayer != null) ? GameController.Instance.FrontPlayer.SelectionController : null; }
		}

		public override string ToString() { return $"SelectionController({Player}, {selectedObject})"; }
	}
}
