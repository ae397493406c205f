/*
 * Shows a player's path relic on the board. When InstantiateInWorld is set, Init, or CreateDefault
 * through a presentation step, loads the relic's front-player or back-player asset under
 * PathTargetTransform. It then caches the asset's Animator and records which of two animator
 * parameters it has. The play-phase and end-game callbacks drive the turn bool. UpdateEnergy
 * drives the energy integer and the portrait icon text, which is chosen by the card's guid. Each
 * load replaces the spawned object, and the object is destroyed along with this component.
 */
using System.Linq;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.EventSystems;
using XDebug = BrisaTec.Util.XDebug;

namespace BrisaTec.Ccg {
  public class PathObject : RelicObject, IBeginPlayPhaseHandler, IEndPlayPhaseHandler, IEndGameHandler
  {
    /// <summary>
    /// The spawned asset instance belongs to this component and is released only through
    /// destroyWorldObject.
    /// </summary>
    private GameObject worldObject;
    private Animator worldObjectAnimator;

    public Transform PathTargetTransform;
    public bool InstantiateInWorld = false;
    private static readonly int ParamIsOwnerTurn = Animator.StringToHash("IsOwnerTurn");
    private static readonly int ParamEnergy = Animator.StringToHash("Energy");
    public BoxCollider Collider;

    /// <summary>
    /// These flags are checked before SetBool and SetInteger, so an asset without the matching
    /// parameter is not driven.
    /// </summary>
    private bool hasIsOwnerTurnParam = false;
    private bool hasEnergyParam = false;

    /// <summary>
    /// This table is indexed by energy clamped to 0..4 to build one path's icon text.
    /// </summary>
    private static readonly string[] TurnOfSeasonsLookup = { "F", "Sp", "Su", "F", "W" };

    protected override void Start()
    {
      base.Start();
    }

    /// <summary>
    /// The spawn is queued as a presentation step under the player's Iid. Only the index is
    /// captured, so the player is looked up when the step runs. Nothing happens if the presentation
    /// is inactive.
    /// </summary>
    public static void CreateDefault(Presentation presentation, SPlayer splayer)
    {
      if (!XDebug.Verify(presentation.IsActive))
        return;
      int playerIndex = splayer.Index;
      presentation.Sequence(splayer.Iid, 0, () => {
        var player = GameController.GetPlayer(playerIndex);
        // The asset comes from the database's default path guid, not from the player's own card.
        if (XDebug.Verify(player.Path != null && MTSingleton<CardDatabase>.Instance.Relics.DefaultPath != null)
          && player.Path.InstantiateInWorld)
        {
          player.Path.instanceWorldObject(player, MTSingleton<CardDatabase>.Instance.Relics.DefaultPath.guid);
        }
      });
    }

    public override void Init(Player player, IID iid, PathCard card, Transform tooltipTarget)
    {
      base.Init(player, iid, card, tooltipTarget);

      // Any object from an earlier Init is removed first, even when nothing new will be spawned.
      destroyWorldObject();

      if (InstantiateInWorld)
      {
        if (XDebug.Verify(Owner != null && PathTargetTransform != null))
        {
          instanceWorldObject(Owner, card.CardGuid);
          // instanceWorldObject leaves worldObject null when either the relic lookup or the asset
          // load fails.
          if (worldObject == null)
            XDebug.LogWarning("Path card {0} missing world asset.", card.Name);
        }
      }

      if (XDebug.Verify(player != null && player.Portrait != null) && player.Portrait.PathIcon != null)
        player.Portrait.PathIcon.InitTooltipCard(card);
    }

    private void instanceWorldObject(Player player, GUID cardGuid)
    {
      // A second call replaces the previous instance rather than stacking another one.
      destroyWorldObject();

      if (MTSingleton<CardDatabase>.Instance.Relics.ByCardGuid.TryGetValue(cardGuid, out var relic))
      {
        // Back players and front players use different assets; for example, a back player loads
        // relic.assetback.
        string path = player.IsBackPlayer ? relic.assetback : relic.assetfront;

        GameObject asset = GlobalSingleton<AssetBundleLoader>.Instance.Load<GameObject>(path);
        if (asset != null)
        {
          worldObject = Instantiate(asset, PathTargetTransform);
          if (worldObject != null)
          {
            worldObjectAnimator = worldObject.GetComponentInChildren<Animator>();

            // Parameters are scanned only when the Animator has any.
            if (worldObjectAnimator != null && worldObjectAnimator.parameterCount > 0)
            {
              hasEnergyParam = worldObjectAnimator.parameters.Any(value => value.nameHash == ParamEnergy);
              hasIsOwnerTurnParam = worldObjectAnimator.parameters.Any(value => value.nameHash == ParamIsOwnerTurn);
            }

            initSpecialEvents(player, cardGuid);
          }
        }
      }
    }

    private void destroyWorldObject()
    {
      if (worldObject != null)
      {
        Destroy(worldObject);
        worldObject = null;
        worldObjectAnimator = null;
      }
    }

    public override void OnDestroy()
    {
      base.OnDestroy();

      destroyWorldObject();
    }

    /// <summary>
    /// Fills corners with the collider footprint in the XZ plane at the object's height, in the
    /// order (-x,-z), (-x,+z), (+x,+z), (+x,-z). For example, a position at the origin, lossyScale
    /// 1 and collider size 2x2 give x,z = ±1. The footprint is centred on the transform position
    /// and ignores rotation. Returns false if corners is null, its length is not 4, or Collider is
    /// missing.
    /// </summary>
    public bool GetGetWorldCorners(Vector3[] corners, Camera camera)
    {
      if (XDebug.Verify(corners != null))
      {
        if (XDebug.Verify(corners.Length == 4)
        && Collider != null)
        {
          corners[0] = new Vector3(
                  transform.position.x - (transform.lossyScale.x * Collider.size.x * 0.5f),
                  transform.position.y,
                  transform.position.z - (transform.lossyScale.z * Collider.size.z * 0.5f));
          corners[1] = new Vector3(
                  transform.position.x - (transform.lossyScale.x * Collider.size.x * 0.5f),
                  transform.position.y,
                  transform.position.z + (transform.lossyScale.z * Collider.size.z * 0.5f));
          corners[2] = new Vector3(
                  transform.position.x + (transform.lossyScale.x * Collider.size.x * 0.5f),
                  transform.position.y,
                  transform.position.z + (transform.lossyScale.z * Collider.size.z * 0.5f));
          corners[3] = new Vector3(
                  transform.position.x + (transform.lossyScale.x * Collider.size.x * 0.5f),
                  transform.position.y,
                  transform.position.z - (transform.lossyScale.z * Collider.size.z * 0.5f));

          return true;
        }
      }

      return false;
    }

    public void OnBeginPlayPhase(bool resume)
    {
      UpdatePhase();
    }

    public void OnEndPlayPhase()
    {
      UpdatePhase();
    }

    public void OnEndGame(int winnerIndex)
    {
      UpdatePhase();
    }

    private void UpdatePhase()
    {
      // The value is true only during the owner's turn while the game is on, so the end-game
      // callback turns it off.
      if (worldObjectAnimator != null && hasIsOwnerTurnParam)
      {
        bool value = Owner.IsCurrentTurn && SceneSingleton<GameController>.Instance.SGame.IsGameOn;
        worldObjectAnimator.SetBool(ParamIsOwnerTurn, value);
      }
    }

    public override void UpdateEnergy(int energy)
    {
      base.UpdateEnergy(energy);

      if (worldObjectAnimator != null && hasEnergyParam)
      {
        worldObjectAnimator.SetInteger(ParamEnergy, energy);
      }

      // The icon text is optional; a missing portrait or icon skips it silently.
      if (Controller != null
      && Controller.Portrait != null
      && Controller.Portrait.PathIcon != null)
      {
        if (XDebug.Verify(Controller.Portrait.PathIcon.Text != null))
        {
          // Each known path guid selects a text format. An unlisted guid logs an error and leaves
          // the text unchanged.
          switch (CardData.guid.value)
          {
            case 283432959796209129:
            case 772182121413973265:
              Controller.Portrait.PathIcon.Text.text = energy.ToString();
              break;
            case 744025280027763960:
              // The text follows parity: energy 4 shows "N" and energy 3 shows "D".
              Controller.Portrait.PathIcon.Text.text = (energy % 2 == 0) ? "N" : "D";
              break;
            case 831228504288151294:
              // Clamping keeps the index in range: energy 7 reads entry 4 and a negative value
              // reads entry 0.
              Controller.Portrait.PathIcon.Text.text = TurnOfSeasonsLookup[XMath.Clamp(energy, 0, 4)];
              break;
            // These paths leave the icon text untouched.
            case 969589472071753652:
            case 1022784975247314530:
              break;
            default:
              XDebug.LogError($"Unrecognized path: {CardData.guid}");
              break;
          }
        }
      }
    }

    /// <summary>
    /// For one guid, an extra asset is spawned when the server's UTC time falls inside a fixed
    /// window of days, except in TwoHG matches. The asset is picked by front or back player and is
    /// not tracked in worldObject, so destroyWorldObject never removes it.
    /// </summary>
    private void initSpecialEvents(Player player, GUID cardGuid)
    {
      System.DateTime currentTime = GlobalSingleton<ClientController>.Instance.ServerTimeUtc;
      if (currentTime.Month == 3 && currentTime.Day >= 12 && currentTime.Day <= 18 && cardGuid == new GUID(1022784975247314530) && SceneSingleton<GameController>.Instance.MatchType != MatchType.TwoHG)
      {
        string path = "SpecialEvents/StPatricks/" + (player.IsFrontPlayer ? "LeprechaunFrontPlayer" : "LeprechaunBackPlayer");
        GameObject asset = GlobalSingleton<AssetBundleLoader>.Instance.Load<GameObject>(path);
        if (XDebug.Verify(asset != null))
          XDebug.Verify(Instantiate(asset, PathTargetTransform) != null);
      }
    }
  }
}
