/*
 * Turns a configured anchor for a visual effect into a world position, rotation and scale. Resolve
 * asks getRefPosition for the anchor. That method either reads the source or target entry of the
 * effect's FxParams directly, or finds a scene Transform through getRefTransform and its player,
 * creature, side and lane helpers. Resolve then applies, in order, the rotation and scale options,
 * optional camera raycasts onto a plane, and the position offset. The last successful anchor is
 * kept in the struct so that later calls can reuse it once the anchor can no longer be found, and
 * ResolveToTransform writes a resolved result onto a Transform.
 */
using System;
using UnityEngine;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Because this is a struct, the cached last* fields belong to each copy: Resolve updates them
    /// only on the instance it is called on, so calling it through a copy loses the fallback for
    /// later calls.
    /// </summary>
    [Serializable]
    public struct FxPosition
    {
        /// <summary>
        /// Selects which anchor getRefPosition looks up; the TransformInPrefab member resolves to
        /// the TransformInPrefab field below.
        /// </summary>
        public FxPosition.Type FxPositionType;

        public Transform TransformInPrefab;
        /// <summary>
        /// Added after every other step, so it shifts the raycast result rather than the raw
        /// anchor.
        /// </summary>
        public Vector3 PositionOffset;
        /// <summary>
        /// With Local, the offset is rotated by the final rotation, which is zero unless
        /// UseReferenceRotation is set, so Local then behaves like Global.
        /// </summary>
        public FxPosition.ReferenceFrame PositionOffsetFrame;
        /// <summary>
        /// Only takes effect for FxSource, FxTarget and their Initial variants, where an entity is
        /// known; transform-based anchors ignore it.
        /// </summary>
        public bool RelativeToArtFrame;

        public bool UseReferenceRotation;
        /// <summary>
        /// Multiplied on the right of the reference rotation, so these angles turn the effect about
        /// the reference's own axes.
        /// </summary>
        public Vector3 PostReferenceRotation;

        public bool UseReferenceScale;

        /// <summary>
        /// Moves the position along the main camera's line of sight onto the world plane y = 0, so
        /// its spot on the screen stays the same.
        /// </summary>
        public bool RaycastToBoard;

        /// <summary>
        /// Like RaycastToBoard, but the plane passes through the anchor named by
        /// RaycastToTargetType with the normal below; if both flags are set, this runs second on
        /// the board result.
        /// </summary>
        public bool RaycastToPlane;
        public Vector3 RaycastToPlaneNormal;
        public FxPosition.Type RaycastToTargetType;

        /// <summary>
        /// Fields of this type are serialized, so new members belong at the end; inserting or
        /// reordering would change what stored values mean.
        /// </summary>
        public enum Type
        {
            FxSource,
            FxSourceSide,
            FxTarget,
            FxTargetSide,
            MidBoard,
            TransformInPrefab,
            FxSourceEnemySide,
            FxTargetEnemySide,
            FxSourceLibrary,
            FxTargetLibrary,
            FxSourceManaBarEmber,
            FxTargetManaBarEmber,
            FxSourceGraveyard,
            FxTargetGraveyard,
            FxSourceManaCount,
            FxTargetManaCount,
            FxSourcePortrait,
            FxTargetPortrait,
            FxSourceAttackNumber,
            FxTargetAttackNumber,
            FxSourceHealthNumber,
            FxTargetHealthNumber,
            FxSourceInitial,
            FxTargetInitial,
            TopBarPacks,
            TopBarEssence,
            TopBarGold,
            TopBarMythril,
            FxSourcePower,
            FxSourceSideCenter,
            FxTargetSideCenter,
            FxSourceEnemySideCenter,
            FxTargetEnemySideCenter,
            FxSourcePath,
            FxTargetPath,
            FxSourceBurnGemSocket,
            FxTargetBurnGemSocket,
            FxSourceLane,
            FxTargetLane,
        }
       
        public enum ReferenceFrame
        {
            Global,
            Local
        }

        /// <summary>
        /// Last successful anchor values; hasLast stays false until the first success, and until
        /// then a failed lookup makes Resolve fail.
        /// </summary>
        private bool hasLast;
        private Vector3 lastPosition;
        private Vector3 lastEulerAngles;
        private Vector3 lastScale;

        /// <summary>
        /// A struct constructor must assign every field. These defaults leave all options off, the
        /// offset at zero, the plane normal forward, and a unit cached scale.
        /// </summary>
        public FxPosition(FxPosition.Type type)
        {
            FxPositionType = type;
            TransformInPrefab = null;

            PositionOffset = Vector3.zero;
            PositionOffsetFrame = ReferenceFrame.Global;
            RelativeToArtFrame = false;

            UseReferenceRotation = false;
            PostReferenceRotation = Vector3.zero;

            UseReferenceScale = false;

            hasLast = false;
            lastPosition = Vector3.zero;
            lastEulerAngles = Vector3.zero;
            lastScale = Vector3.one;

            RaycastToBoard = false;

            RaycastToPlane = false;
            RaycastToPlaneNormal = Vector3.forward;
            RaycastToTargetType = FxPosition.Type.FxSource;
        }

        /// <summary>
        /// Returns false and leaves the transform unchanged when Resolve fails; otherwise position
        /// is always written, rotation and scale only when their flags are set.
        /// </summary>
        public bool ResolveToTransform(FxRoot fxRoot, Transform transform)
        {
            Vector3 position, eulerAngles, scale;
            if (!Resolve(fxRoot, out position, out eulerAngles, out scale))
                return false;

            transform.position = position;
            if (UseReferenceRotation)
                transform.eulerAngles = eulerAngles;

            // Sets localScale so that the world scale equals the anchor's: with localScale at one,
            // lossyScale equals the parent chain's scale. For example, a parent at (2,2,2) and an
            // anchor scale of (1,1,1) give localScale (0.5,0.5,0.5).
            if (UseReferenceScale)
            {
                transform.localScale = Vector3.one;
                Vector3 selfScale = transform.lossyScale;
                transform.localScale = new Vector3(scale.x / selfScale.x, scale.y / selfScale.y, scale.z / selfScale.z);
            }

            return true;
        }        

        /// <summary>
        /// Outputs the anchor with options applied; returns false only when the anchor is missing
        /// and nothing has been cached yet.
        /// </summary>
        public bool Resolve(FxRoot fxRoot, out Vector3 position, out Vector3 eulerAngles, out Vector3 scale)
        {
            if (getRefPosition(fxRoot.FxParams, FxPositionType, out position, out eulerAngles, out scale))
            {
                lastPosition = position;
                lastEulerAngles = eulerAngles;
                lastScale = scale;
                hasLast = true;
            }
            else if (hasLast)
            {
                position = lastPosition;
                eulerAngles = lastEulerAngles;
                scale = lastScale;
            }
            else
            {
                XDebug.LogError("Error resolving FxPosition type {0} in {1}", FxPositionType, fxRoot.name);
                return false;
            }

            // After either branch above, lastEulerAngles holds the rotation just used, so the
            // composition below works for both fresh and cached anchors.
            eulerAngles = Vector3.zero;
            if (UseReferenceRotation)
                eulerAngles = (Quaternion.Euler(lastEulerAngles) * Quaternion.Euler(PostReferenceRotation)).eulerAngles;

            // Unit scale is the neutral value; ResolveToTransform ignores scale entirely when the
            // flag is off.
            if (!UseReferenceScale)
                scale = Vector3.one;

            if (RaycastToBoard)
            {
                Camera cam = Camera.main;

                // Projecting to the screen and casting back gives the camera ray through the
                // point, so the hit keeps the point's screen location.
                Vector3 screenPos = cam.WorldToScreenPoint(position);
                Ray ray = cam.ScreenPointToRay(screenPos);

                Plane plane = new Plane(Vector3.up, 0.0f);
                float distance;
                // When the ray is parallel to the plane or the plane lies behind the camera,
                // Raycast returns false and the position is kept.
                if (plane.Raycast(ray, out distance))
                    position = ray.GetPoint(distance);
            }

            if (RaycastToPlane)
            {
                Camera cam = Camera.main;

                Vector3 screenPos = cam.WorldToScreenPoint(position);
                Ray ray = cam.ScreenPointToRay(screenPos);

                Vector3 planeTarget, dummy1, dummy2;
                // The plane anchor is looked up fresh on each call and never cached; if the lookup
                // fails, an error is logged and the position is left as is.
                if (getRefPosition(fxRoot.FxParams, RaycastToTargetType, out planeTarget, out dummy1, out dummy2))
                {
                    Plane plane = new Plane(RaycastToPlaneNormal, planeTarget);
                    float distance;
                    if (plane.Raycast(ray, out distance))
                        position = ray.GetPoint(distance);
                }
                else
                {
                    XDebug.LogError("Failed to get raycast plane target from: {0}", RaycastToTargetType);
                }
            }

            // Example: offset (0,0,1) with Local frame and final euler angles (0,90,0) adds
            // (1,0,0); with Global it adds (0,0,1).
            if (PositionOffsetFrame == ReferenceFrame.Global)
                position += PositionOffset;
            else
                position += Quaternion.Euler(eulerAngles) * PositionOffset;

            return true;
        }

        /// <summary>
        /// Returns false when no anchor exists. Outputs start at zero position and rotation with
        /// unit scale, so the callers' failure paths get defined values.
        /// </summary>
        private bool getRefPosition(FxParams fxParams, FxPosition.Type type, out Vector3 position, out Vector3 eulerAngles, out Vector3 scale)
        {
            position = eulerAngles = Vector3.zero;
            scale = Vector3.one;

            Entity entityRef = null;
            switch (type)
            {
                case FxPosition.Type.FxSource:
                    entityRef = fxParams.Source.Entity;
                    position = fxParams.Source.Position;
                    eulerAngles = fxParams.Source.EulerAngles;
                    scale = fxParams.Source.Scale;
                    break;
                // The Initial variants read the entity's stored starting values instead of its
                // current ones.
                case Type.FxSourceInitial:
                    entityRef = fxParams.Source.Entity;
                    position = fxParams.Source.InitialPosition;
                    eulerAngles = fxParams.Source.InitialEulerAngles;
                    scale = fxParams.Source.InitialScale;
                    break;
                case FxPosition.Type.FxTarget:
                    entityRef = fxParams.Target.Entity;
                    position = fxParams.Target.Position;
                    eulerAngles = fxParams.Target.EulerAngles;
                    scale = fxParams.Target.Scale;
                    break;
                case Type.FxTargetInitial:
                    entityRef = fxParams.Target.Entity;
                    position = fxParams.Target.InitialPosition;
                    eulerAngles = fxParams.Target.InitialEulerAngles;
                    scale = fxParams.Target.InitialScale;
                    break;
                // Transform-based anchors return early with world values, so RelativeToArtFrame is
                // never applied to them.
                default:
                    bool warnOnFail;
                    Transform posTransform = getRefTransform(fxParams, type, out warnOnFail);
                    if (posTransform == null)
                        return false;
                    position = posTransform.position;
                    eulerAngles = posTransform.eulerAngles;
                    scale = posTransform.lossyScale;
                    return true;
            }

            if (RelativeToArtFrame && entityRef != null)
            {
                Renderer entityRenderer = null;
                // The first matching type wins, so the order of these checks decides which
                // renderer is used for an entity that matches more than one.
                if (entityRef is LaneEnchantment)
                {
                    entityRenderer = ((LaneEnchantment)entityRef).art;
                }
                else if (entityRef is Creature)
                {
                    entityRenderer = ((Creature)entityRef).art;
                }
                else if (entityRef is BaseCard)
                {
                    entityRenderer = ((BaseCard)entityRef).artMesh;
                }
                else if (entityRef is PlayerModifier)
                {
                    entityRenderer = ((PlayerModifier)entityRef).Art.GetComponent<Renderer>();
                }

                // For unsupported entity types the entity position is kept, and only a warning is
                // logged.
                if (entityRenderer == null)
                {
                    XDebug.LogWarning("FxPosition relative to art frame for entity type {0} not supported.", entityRef.GetType());
                }
                else
                {
                    Vector2 artOffset = entityRenderer.material.mainTextureOffset;
                    Vector2 artScale = entityRenderer.material.mainTextureScale;
                    // Converts the texture offset into the renderer's local space. For example,
                    // offset (0.25,0) with scale (0.5,1) gives local point (-0.5,0,0), which
                    // TransformPoint then maps into world space.
                    Vector3 offset = new Vector3(-artOffset.x / artScale.x, -artOffset.y / artScale.y, 0.0f);
                    position = entityRenderer.transform.TransformPoint(offset);
                }
            }

            return true;
        }

        /// <summary>
        /// Finds the scene Transform for every anchor type not handled directly in getRefPosition,
        /// returning null when it cannot be found. warnOnFail is cleared for anchors whose absence
        /// is expected.
        /// </summary>
        private Transform getRefTransform(FxParams fxParams, FxPosition.Type type, out bool warnOnFail)
        {
            warnOnFail = true;

            Player player = null;
            // Resolves the owning player up front for all player-owned anchors. FxSourcePower has
            // no target counterpart.
            switch (type)
            {
                case Type.FxSourceLibrary:
                case Type.FxSourceManaBarEmber:
                case Type.FxSourceGraveyard:
                case Type.FxSourceManaCount:
                case Type.FxSourcePortrait:
                case Type.FxSourcePower:
                case Type.FxSourcePath:
                case Type.FxSourceBurnGemSocket:
                    player = getRefPlayer(fxParams, true);
                    break;
                case Type.FxTargetLibrary:
                case Type.FxTargetManaBarEmber:
                case Type.FxTargetGraveyard:
                case Type.FxTargetManaCount:
                case Type.FxTargetPortrait:
                case Type.FxTargetPath:
                case Type.FxTargetBurnGemSocket:
                    player = getRefPlayer(fxParams, false);
                    break;
            }

            Creature creature = null;
            // A missing or removed creature is an expected case, so warnOnFail is cleared for it.
            if (type == Type.FxSourceAttackNumber || type == Type.FxSourceHealthNumber)
            {
                creature = getRefCreature(fxParams, true);
                if (creature == null || creature.RemovedFromGame)
                    warnOnFail = false;
            }

            if (type == Type.FxTargetAttackNumber || type == Type.FxTargetHealthNumber)
            {
                creature = getRefCreature(fxParams, false);
                if (creature == null || creature.RemovedFromGame)
                    warnOnFail = false;
            }

            // Side anchors use the source or target player, switch to the opponent for Enemy
            // types, and pick the centre point for Center types.
            switch (type)
            {
                case Type.FxSourceSide:
                    return getSideTransform(fxParams, true, false, false);
                case Type.FxSourceSideCenter:
                    return getSideTransform(fxParams, true, false, true);
                case Type.FxSourceEnemySide:
                    return getSideTransform(fxParams, true, true, false);
                case Type.FxSourceEnemySideCenter:
                    return getSideTransform(fxParams, true, true, true);
                case Type.FxTargetSide:
                    return getSideTransform(fxParams, false, false, false);
                case Type.FxTargetSideCenter:
                    return getSideTransform(fxParams, false, false, true);
                case Type.FxTargetEnemySide:
                    return getSideTransform(fxParams, false, true, false);
                case Type.FxTargetEnemySideCenter:
                    return getSideTransform(fxParams, false, true, true);
                case Type.MidBoard:
                    GameController controller = SceneSingleton<GameController>.Instance;
                    if (!XDebug.VerifyWarn(controller != null))
                        return null;
                    return controller.MidBoardTarget;
                case Type.TransformInPrefab:
                    return TransformInPrefab;
                case Type.FxSourceLibrary:
                case Type.FxTargetLibrary:
                    if (player == null)
                        return null;
                    return player.Library.transform;
                // The ember and mana-count anchors both resolve to the same mana bubble transform.
                case Type.FxSourceManaBarEmber:
                case Type.FxTargetManaBarEmber:
                    if (player == null)
                        return null;
                    return player.ManaBar.ManaBubble.transform;
                case Type.FxSourceGraveyard:
                case Type.FxTargetGraveyard:
                    if (player == null)
                        return null;
                    return player.Graveyard.transform;
                case Type.FxSourceManaCount:
                case Type.FxTargetManaCount:
                    if (player == null)
                        return null;
                    return player.ManaBar.ManaBubble.transform;
                case Type.FxSourcePortrait:
                case Type.FxTargetPortrait:
                    if (player == null)
                        return null;
                    return player.Portrait.portraitImage.transform;
                case Type.FxSourceAttackNumber:
                case Type.FxTargetAttackNumber:
                    if (creature == null)
                        return null;
                    return creature.PowerText.transform;
                case Type.FxSourceHealthNumber:
                case Type.FxTargetHealthNumber:
                    if (creature == null)
                        return null;
                    return creature.HealthText.transform;
                // Each top-bar anchor needs the TopBar singleton to exist and the matching icon to
                // be set; otherwise it yields null.
                case Type.TopBarPacks:
                    if (!SceneSingleton<TopBar>.IsInstantiated)
                        return null;

                    GameObject packPos = SceneSingleton<TopBar>.Instance.BoosterIcon;

                    if (packPos == null) return null;

                    return packPos.transform;
                case Type.TopBarEssence:
                    if (!SceneSingleton<TopBar>.IsInstantiated)
                        return null;

                    GameObject essencePos = SceneSingleton<TopBar>.Instance.EssenceIcon;

                    if (essencePos == null) return null;

                    return essencePos.transform;
                case Type.TopBarGold:
                    if (!SceneSingleton<TopBar>.IsInstantiated)
                        return null;

                    GameObject goldPos = SceneSingleton<TopBar>.Instance.GoldIcon;

                    if (goldPos == null) return null;

                    return goldPos.transform;
                case Type.TopBarMythril:
                    if (!SceneSingleton<TopBar>.IsInstantiated)
                        return null;

                    GameObject mythrilPos = SceneSingleton<TopBar>.Instance.PremiumIcon;

                    if (mythrilPos == null) return null;

                    return mythrilPos.transform;
                case Type.FxSourcePower:
                    if (player == null || player.Power == null)
                        return null;
                    return player.Power.transform;
                case Type.FxSourcePath:
                case Type.FxTargetPath:
                    if (player == null || player.Path == null)
                        return null;
                    return player.Path.transform;
                case Type.FxSourceBurnGemSocket:
                case Type.FxTargetBurnGemSocket:
                    // Needs the player's mana bar to be a ManaBar and Intensity to hold a defined
                    // ManaType value; a negative socket index means the mana type has no burn gem
                    // socket.
                    ManaBar burnManaBar = player?.ManaBar as ManaBar;
                    if (burnManaBar == null || !Enum.IsDefined(typeof(ManaType), fxParams.Intensity))
                        return null;

                    int index = burnManaBar.GetBurnGemSocket((ManaType)fxParams.Intensity.Value);
                    if (index < 0)
                        return null;

                    return burnManaBar.gemSockets[index];
                // Missing lanes are expected here, so no warning is requested; the
                // null-conditional chain tolerates a missing source, target or entity.
                case Type.FxSourceLane:
                    warnOnFail = false;
                    return getLaneTransform(fxParams.Source?.Entity?.IEntity);
                case Type.FxTargetLane:
                    warnOnFail = false;
                    return getLaneTransform(fxParams.Target?.Entity?.IEntity);
            }

            // FxSource, FxTarget, their Initial variants and any unlisted type reach here and
            // yield null.
            return null;
        }

        /// <summary>
        /// sourceOrTarget true selects the source player; returns null when no GameController
        /// exists or the player index is negative.
        /// </summary>
        private static Transform getSideTransform(FxParams fxParams, bool sourceOrTarget, bool enemy, bool center)
        {
            if (!XDebug.VerifyWarn(SceneSingleton<GameController>.IsInstantiated))
                return null;
           
            Player player = getRefPlayer(fxParams, sourceOrTarget);
            if (player == null)
                return null;
            if (enemy)
                player = SceneSingleton<GameController>.Instance.GetOppositePlayer(player.Index);

            if (!center)
            {
                return player.SideTarget;
            }
            else
            {
                return player.SideCenterTarget;
            }
        }

        /// <summary>
        /// A negative PlayerIdx means no player is attached, giving null without a warning; a
        /// missing GameController gives null with a warning.
        /// </summary>
        private static Player getRefPlayer(FxParams fxParams, bool sourceOrTarget)
        {
            if (!XDebug.VerifyWarn(SceneSingleton<GameController>.IsInstantiated))
                return null;

            int playerIdx;
            if (sourceOrTarget)
                playerIdx = fxParams.Source.PlayerIdx;
            else
                playerIdx = fxParams.Target.PlayerIdx;

            if (playerIdx < 0)
                return null;

            return GameController.GetPlayer(playerIdx);
        }

        private Transform getLaneTransform(IEntity ientity)
        {
            if (ientity != null)
            {
                Player player = GameController.GetPlayer(ientity.PlayerIdx);
                if (player != null)
                {
                    player.GetLaneIndexes(out var minIdx, out var maxIdx);
                    var lane = ientity.Lane;
                    // The entity's lane must fall inside the owner's inclusive lane index range
                    // before it is looked up.
                    if (lane >= minIdx && lane <= maxIdx)
                    {
                        return player.GetLaneByIndex(lane)?.FxTarget;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Yields null when the entity is not a Creature.
        /// </summary>
        private static Creature getRefCreature(FxParams fxParams, bool sourceOrTarget)
        {
            return (sourceOrTarget ? fxParams.Source.Entity : fxParams.Target.Entity) as Creature;
        }
    }
}
