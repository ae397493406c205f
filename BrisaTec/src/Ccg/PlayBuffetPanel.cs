/*
 * Builds a horizontal row of play-mode buttons and keeps their art, lock state, cues and info text
 * current. Awake fixes the button order: a base list, the tourney entry appended when tournaments
 * are on, and Story and then Puzzle moved to the middle when they have a cue. Clicking a button
 * routes its panel to MainMenu2.MenuClick, and hovering selects it. Each Show calls Refresh, which
 * re-validates every mode through MainMenu2, sets the select actions that fill the title and info
 * text, updates cues and re-centres the scroll view. Buttons whose panel was not in the Awake list
 * stay null, and every per-button update skips them.
 */
namespace BrisaTec.Ccg
{
  using UnityEngine.EventSystems;
  using System.Collections.Generic;
  using System.Linq;
  using Util;
  using TMPro;
  using UnityEngine.UI;
  using UnityEngine;
  using UnityEngine.Events;

  public class PlayBuffetPanel : MainMenuBuffetPanel<PlayBuffetPanel>
  {
    public ScrollRect ScrollRect;
    public Texture2D  StoryArt;
    public Texture2D  StoryHighlightArt;
    public Texture2D  GauntletArt;
    public Texture2D  GauntletHighlightArt;
    public Texture2D  ArenaArt;
    public Texture2D  ArenaHighlightArt;
    public Texture2D  BrawlArt;
    public Texture2D  BrawlHighlightArt;
    public Texture2D  PuzzleArt;
    public Texture2D  PuzzleHighlightArt;
    public Texture2D  Casual1v1Art;
    public Texture2D  Casual1v1HighlightArt;
    public Texture2D  Casual2v2Art;
    public Texture2D  Casual2v2HighlightArt;
    public Texture2D  RankedArt;
    public Texture2D  RankedHighlightArt;
    public Texture2D  EventArt;
    public Texture2D  EventHighlightArt;
    public Texture2D  TourneyArt;
    public Texture2D  TourneyHighlightArt;

    public TextMeshProUGUI     InfoTitle;
    public TextMeshProUGUI     InfoText;

    public Color DisabledTitleColor = Color.gray;

    /// <summary>
    /// Assigned in Awake only for panels present in the built list, otherwise left null.
    /// </summary>
    private MainMenuProxyButton StoryButton;
    private MainMenuProxyButton Casual1v1Button;
    private MainMenuProxyButton RankedButton;
    private MainMenuProxyButton Casual2v2Button;
    private MainMenuProxyButton BrawlButton;
    private MainMenuProxyButton TrialsButton;
    private MainMenuProxyButton TourneyButton;
    private MainMenuProxyButton PuzzleButton;
    private MainMenuProxyButton GauntletButton;
    private MainMenuProxyButton ArenaButton;
    private MainMenuProxyButton EventButton;

    protected override void Awake()
    {
      base.Awake();

      var subpanels = new List<EPanel>
      {
        EPanel.Story,
        EPanel.Casual2v2,
        EPanel.Ranked,
        EPanel.Casual1v1,
        EPanel.Brawl,
        EPanel.Gauntlet,
        EPanel.Arena,
        EPanel.Puzzle,
      };

      // Appended last, so when tournaments are on the list has nine entries instead of eight.
      if (ClientController.Instance.TournamentsEnabled)
        subpanels.Add(EPanel.TourneySchedule);

      // Story moves first and Puzzle second, so Puzzle's target slot is worked out on the list
      // that Story has already changed.
      if (ClientController.Instance.HasMissionState && ClientController.Instance.MissionState.HasCombatMission)
      {
        // Story has a cue.
        moveToCenter(subpanels, EPanel.Story);
      }

      if (Puzzle.PuzzleHasCue(ClientController.Instance.PuzzleProgress, ClientController.Instance.PlayerLevel))
      {
        // Puzzle has a cue.
        moveToCenter(subpanels, EPanel.Puzzle);
      }

      // The switch runs in list order, so buttons are added in the order the list now holds.
      foreach (var subpanel in subpanels)
      {
        switch (subpanel)
        {
        case EPanel.Story:
          this.StoryButton = this.addButton(subpanel);
          break;

        case EPanel.Casual1v1:
          this.Casual1v1Button = this.addButton(subpanel);
          break;

        case EPanel.Ranked:
          this.RankedButton = this.addButton(subpanel);
          break;

        case EPanel.Casual2v2:
          this.Casual2v2Button = this.addButton(subpanel);
          break;

        case EPanel.Brawl:
          this.BrawlButton = this.addButton(subpanel);
          break;

        case EPanel.Trials:
          this.TrialsButton = this.addButton(subpanel);
          break;

        case EPanel.Puzzle:
          this.PuzzleButton = this.addButton(subpanel);
          break;

        case EPanel.Gauntlet:
          this.GauntletButton = this.addButton(subpanel);
          break;

        case EPanel.Arena:
          this.ArenaButton = this.addButton(subpanel);
          break;

        case EPanel.TourneySchedule:
          this.TourneyButton = this.addButton(subpanel);
          break;
        }
      }
    }

    /// <summary>
    /// Computes the target slot from the count before removal, then removes the item. It shifts the
    /// slot one right when the shortened list is even and the item came from the right of the slot,
    /// so an item from either side ends near the middle. With nine entries the slot is 9/2-1=3.
    /// Story at 0 leaves eight entries, but 0 is not past 3, so it goes to 3. Puzzle at 7 then
    /// gives 7&gt;3, so it shifts to 4, the centre of nine. An item not in the list is still
    /// inserted at the slot.
    /// </summary>
    private static void moveToCenter(List<EPanel> list, EPanel ii)
    {
      var index = XMath.Max((list.Count / 2) - 1, 0);
      var trueIndex = list.FindIndex(jj => jj == ii);

      if (trueIndex >= 0)
      {
        list.RemoveAt(trueIndex);

        if (((list.Count % 2) == 0) && (trueIndex > index))
          index += 1;
      }

      list.Insert(index, ii);
    }

    public override void Show(bool immediate = false, object param = null)
    {
      // Refresh runs after the base Show on every showing, so lock states and cues reflect the
      // current menu state.
      base.Show(immediate, param);
      this.Refresh();
    }

    private MainMenuProxyButton addButton(EPanel panel, object param = null)
    {
      // The panel and param are captured per button, so each click reports its own mode.
      var buffetItem = this.AddItem(() => MainMenu2.Instance.MenuClick(panel, false, param));

      // Hovering moves the event-system selection to the enclosing XButton. That fires the select
      // action set in updateItem, so hover also updates the info text.
      buffetItem.Instance.SetPointerEnterAction(
        delegate(PointerEventData args)
        {
          var button = args.pointerEnter.GetComponentInParent<XButton>();

          if (button != null)
            EventSystem.current.SetSelectedGameObject(button.gameObject);
        });

      return buffetItem;
    }

    private void setInfoText(bool enabled, string titleKey, string tooltip, string tooltip2, Color tooltip2Color)
    {
      if (XDebug.Verify(this.InfoTitle != null))
      {
        var title = Localization.Get(titleKey);

        // Only the first line of the localized title is shown.
        title = title.Split('\n')[0];

        this.InfoTitle.text = title;
      }

      if (XDebug.Verify(this.InfoText != null))
      {
        if (string.IsNullOrEmpty(tooltip2))
          this.InfoText.text = tooltip;
        else
          this.InfoText.text = string.Format("{0}\n<color=#{1}>{2}</color>", tooltip, ColorUtility.ToHtmlStringRGB(tooltip2Color), tooltip2);
      }
    }

    private void updateCue(MainMenuProxyButton button, bool enableCue)
    {
      if (button != null)
        button.SetCueEnabled(enableCue);
    }

    private void updateItem(MainMenuProxyButton button, EPanel panel, string titleKey, Texture2D artTexture, Texture2D highlightTexture)
    {
      if (button != null)
      {
        var tooltip2      = default(string);
        var tooltip2Color = default(Color);

        // MenuValidate decides whether the mode is usable and fills both tooltips and the second
        // tooltip's colour. A false result locks the button.
        var itemEnabled = MainMenu2.Instance.MenuValidate(panel, out var tooltip, out tooltip2, out tooltip2Color);

        button.UpdateItem(titleKey, artTexture, highlightTexture, tooltip2, tooltip2Color, this.Tooltip2Size);
        button.SetLocked(!itemEnabled);

        // The delegate captures this call's validation results, so the info text shown on
        // selection matches this Refresh.
        button.Instance.SetSelectAction(
          delegate(BaseEventData args)
          {
            this.setInfoText(itemEnabled, titleKey, tooltip, tooltip2, tooltip2Color);
          });
      }
    }

    public void Refresh()
    {
      // Update info text.
      if (XDebug.Verify(this.InfoTitle != null))
        this.InfoTitle.text = Localization.Get("Menu_PlayTitle");

      if (XDebug.Verify(this.InfoText != null))
        this.InfoText.text = Localization.Get("Menu_PlayDescription");

      // Update Play Buttons.
      updateItem(this.StoryButton, EPanel.Story, "Menu_Story", this.StoryArt, this.StoryHighlightArt);
      updateItem(this.BrawlButton, EPanel.Brawl, "Menu_Brawl", this.BrawlArt, this.BrawlHighlightArt);
      updateItem(this.TourneyButton, EPanel.TourneySchedule, "Menu_Tourney", this.TourneyArt, this.TourneyHighlightArt);
      updateItem(this.PuzzleButton, EPanel.Puzzle, "Menu_Puzzle", this.PuzzleArt, this.PuzzleHighlightArt);
      updateItem(this.Casual1v1Button, EPanel.Casual1v1, "Menu_Casual1v1", this.Casual1v1Art, this.Casual1v1HighlightArt);
      updateItem(this.Casual2v2Button, EPanel.Casual2v2, "Menu_Casual2v2", this.Casual2v2Art, this.Casual2v2HighlightArt);
      updateItem(this.RankedButton, EPanel.Ranked, "Menu_Ranked", this.RankedArt, this.RankedHighlightArt);
      updateItem(this.GauntletButton, EPanel.Gauntlet, "Menu_Gauntlet", this.GauntletArt, this.GauntletHighlightArt);
      updateItem(this.ArenaButton, EPanel.Arena, "Menu_Arena", this.ArenaArt, this.ArenaHighlightArt);
      updateItem(this.EventButton, EPanel.Casual1v1, "Event", this.EventArt, this.EventHighlightArt);

      // Update Cues.
      updateCue(this.StoryButton, MainMenu2.Instance.StoryHasCue());
      updateCue(this.BrawlButton, MainMenu2.Instance.BrawlHasCue());
      updateCue(this.TrialsButton, MainMenu2.Instance.TrialsHasCue());
      updateCue(this.TourneyButton, MainMenu2.Instance.TourneyHasCue());
      updateCue(this.PuzzleButton, MainMenu2.Instance.PuzzleHasCue());
      updateCue(this.GauntletButton, MainMenu2.Instance.GauntletHasCue());
      updateCue(this.ArenaButton, MainMenu2.Instance.ArenaHasCue());
      updateCue(this.Casual1v1Button, MainMenu2.Instance.Casual1v1HasCue());
      updateCue(this.Casual2v2Button, MainMenu2.Instance.Casual2v2HasCue());
      updateCue(this.RankedButton, MainMenu2.Instance.RankedHasCue());
      updateCue(this.EventButton, false);

      // Re-center the scroll rect for the buttons.
      if (XDebug.Verify(this.ScrollRect != null))
        this.ScrollRect.horizontalNormalizedPosition = 0.5f;
    }
  }
}
