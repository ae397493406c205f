/*
 * Shows one row of the find-player list: a name tinted by whether it is interactable, a status
 * line, and hover and selection overlays driven by two LerpToggleCanvasGroup fields. The dialog
 * fills the row through SetData each time it reuses it. A click forwards the account id to the
 * owner's SelectPlayer, which then calls SetSelected on the matching row.
 */
using BrisaTec.Util;
using Caldavo;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using static BrisaTec.Util.XDebug;

namespace BrisaTec.Ccg
{
  public class FindPlayerEntry : XPanel, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
  {
    public Text NameText;
    public Text StatusText;
    public LerpToggleCanvasGroup HighlightLerpToggle;
    public LerpToggleCanvasGroup SelectedLerpToggle;
    public Color NameColorValid = Color.white;
    public Color NameColorInvalid = Color.gray;
  
    public FindPlayerDialog Owner { get; private set; }
    public string Name { get; private set; }
    public DBID AccountId { get; private set; }

    protected override void Awake()
    {
      // Both overlays snap to hidden so a new row starts unhighlighted and unselected.
      if (Verify(HighlightLerpToggle != null))
      {
        HighlightLerpToggle.SnapTo(0.0f);
      }
      if (Verify(SelectedLerpToggle != null))
      {
        SelectedLerpToggle.SnapTo(0.0f);
      }
    }

    /// <summary>
    /// Pooled rows are reused for different players, so every shown field is overwritten; the name
    /// uses NameColorInvalid when interactable is false.
    /// </summary>
    public void SetData(FindPlayerDialog owner, DBID accountId, string name, bool interactable, string status)
    {
      Owner = owner;
      Name = name;
      AccountId = accountId;
      Interactable = interactable;
      if (Verify(NameText != null))
      {
        NameText.text = name;
        NameText.color = interactable ? NameColorValid : NameColorInvalid;
      }
      if (Verify(StatusText != null))
      {
        StatusText.text = status;
      }
    }

    public void SetSelected(bool selected)
    {
      if (Verify(SelectedLerpToggle != null))
      {
        SelectedLerpToggle.IsOn = selected;
      }
    }

    public void OnPointerClick(PointerEventData eventData)
    {
      // Selection goes through the owner so it can deselect the previous row first.
      if (Verify(Owner != null))
      {
        Owner.SelectPlayer(AccountId);
      }
    
      PressSound?.Play2D();
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
      if (Verify(HighlightLerpToggle != null))
      {
        HighlightLerpToggle.IsOn = true;
      }

      HoverSound?.Play2D();
    }

    public void OnPointerExit(PointerEventData eventData)
    {
      if (Verify(HighlightLerpToggle != null))
      {
        HighlightLerpToggle.IsOn = false;
      }

      // Exit plays the same hover sound as enter.
      HoverSound?.Play2D();
    }

    public MObject HoverSound;
    public MObject PressSound;
  }
}
