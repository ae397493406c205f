/*
 * Moves a GameObject's transform, color and material texture offset and scale along a timed list
 * of keyframe nodes, running as a MonoBehaviour added to that object. The static Animate methods
 * find the live component through GetActive. They then either start a fresh run through init,
 * which fills the node list with AddNodes and records the start time, or they replace the end node
 * of the running path. Each frame, Update eases the elapsed time and advances curNode past reached
 * nodes, firing their actions. It then interpolates from node curNode-1 to node curNode for every
 * field the current node flags. On reaching the last node it snaps to the final pose, runs that
 * node's action and calls Cancel, which marks the component deactivated and destroys it; PathFlags
 * decide whether cancel, disable, destroy or append also run finishfn.
 */
#define DEBUG_BREAK_ANIM_PATH

using BrisaTec.Util;

namespace BrisaTec.Ccg {

  using UnityEngine;
  using System.Collections.Generic;
  using System;
  using System.Diagnostics;
  using System.Linq;

  [Serializable]
  public class AnimPath : MonoBehaviour {

    #region Member Structs

    /// <summary>
    /// One keyframe: the path time in seconds after the start at which its values are reached, and
    /// flags saying which fields it animates; AddNodes copies unflagged fields from the previous
    /// node.
    /// </summary>
    [Serializable]
    public struct Node {
      public Vector3 position;
      public Quaternion rotation;
      public Color color;
      public Vector3 scale;
      public float time;
      /// <summary>
      /// param0 and param1 hold the texture offset (UV flag) and param2 and param3 the texture
      /// scale (MaterialScale flag), as the UV constructor and Update use them.
      /// </summary>
      public float param0, param1, param2, param3;
      public FieldFlags flags;
      /// <summary>
      /// Invoked when Update moves past this node, or, for the last node, when the path ends.
      /// </summary>
      public Action action;
      public Transform target;
      public AnimationCurve animationCurve;

      /// <summary>
      /// Neutral defaults (identity rotation, white, unit scale) so unflagged fields hold sane
      /// values before AddNodes fills them from the previous node.
      /// </summary>
      private Node(float time, FieldFlags flags) {
        position = Vector3.zero;
        rotation = Quaternion.identity;
        color = Color.white;
        scale = Vector3.one;
        this.time = time;
        param0 = param1 = param2 = param3 = 0;
        this.flags = flags;
        action = null;
        target = null;
        animationCurve = null;
      }

      public Node(Vector3 position, float time = 0, FieldFlags flags = 0)
        : this(time, flags | FieldFlags.Position) {
        this.position = position;
      }

      public Node(Vector3 position, Quaternion rotation, float time = 0, FieldFlags flags = 0)
        : this(position, time, 0) {
        this.rotation = rotation;
        this.flags |= FieldFlags.Rotation | flags;
      }
      public Node(Vector3 position, Quaternion rotation, Action action, float time, FieldFlags flags = 0)
        : this(position, rotation, time, flags) {
        this.action = action;
      }

      public Node(Color color, float time)
        : this(time, FieldFlags.Color) {
        this.color = color;
      }
      public Node(Color color, Vector3 scale, float time)
        : this(color, time) {
        this.scale = scale;
        flags |= FieldFlags.Scale;
      }

      public Node(Vector3 position, Quaternion rotation, Vector3 scale, float time, FieldFlags flags = 0)
        : this(position, rotation, time, 0) {
        this.scale = scale;
        this.flags |= FieldFlags.Scale | flags;
      }

      public Node(Vector3 position, Quaternion rotation, Vector3 scale, Vector2 uv, Vector2 zoom, float time, FieldFlags flags = 0)
        : this(position, rotation, scale, time, flags) {
          param0 = uv.x;
          param1 = uv.y;
          param2 = zoom.x;
          param3 = zoom.y;
          this.flags |= FieldFlags.UV | FieldFlags.MaterialScale | flags;
      }

      public Node(Vector3 position, Quaternion rotation, Vector3 scale, Color color, float time, FieldFlags flags = 0)
        : this(position, rotation, scale, time, flags) {
        this.color = color;
        this.flags |= FieldFlags.Color | flags;
      }

      /// <summary>
      /// Copies the target's current pose as a fallback; while the target exists in the scene,
      /// Update reads its live pose instead.
      /// </summary>
      public Node(Transform target, float time, FieldFlags flags = 0)
        : this(time, flags | FieldFlags.Target) {
        this.target = target;
        position = target.transform.position;
        rotation = target.transform.rotation;
        scale = target.transform.localScale;
      }

      public override string ToString() {
        return string.Format("AnimNode(time: {0}, pos:{1}, rot:{2}, sca:{3}, color:{4}, flags:{5})", time, position, rotation, scale, color, flags);
      }
    }

    /// <summary>
    /// Besides marking animated fields: Drift adds a small random wander, CubicPos follows a spline
    /// through all node positions, SphrRot uses Slerp, and SkipTrackingLastKnownTarget stops Update
    /// from storing the target's live pose into the node.
    /// </summary>
    [Flags]
    public enum FieldFlags {
      None = 0,
      Position = 1<<0,
      Rotation = 1<<1,
      Color = 1<<2,
      Scale = 1<<3,
      Drift = 1<<4,
      CubicPos = 1<<5,
      SphrRot = 1<<6,
      UV = 1 << 7,
      MaterialScale = 1 << 8,
      Target = 1 << 10,
      SkipTrackingLastKnownTarget = 1 << 11,
    }

    /// <summary>
    /// Settings for the whole path; AllowAppend is Default without CallFinishOnDisable.
    /// </summary>
    [Flags]
    public enum PathFlags {
      CallFinishOnDestroy = 1 << 0,
      CallFinishOnDisable = 1 << 1,
      CallFinishOnCancel  = 1 << 2,
      CallFinishOnAppend  = 1 << 3,
      DisallowAppend      = 1 << 4,
      TryAppend           = 1 << 5,
      DestroyOnDisable    = 1 << 6,
      PositionLocal       = 1 << 7,
      RotationLocal       = 1 << 8,
      EaseIn              = 1 << 12,
      EaseOut             = 1 << 13,
      EaseInOut           = EaseIn | EaseOut,
      Default             = TryAppend | CallFinishOnAppend | CallFinishOnDisable | CallFinishOnCancel | CallFinishOnDestroy,
      AllowAppend         = TryAppend | CallFinishOnAppend | CallFinishOnCancel | CallFinishOnDestroy,
    }

    #endregion

    public System.Action finishfn;
    /// <summary>
    /// Index of the node being approached; init sets it to 1 so curNode-1 is always a valid segment
    /// start, and Animate treats 0 as a path that was never started.
    /// </summary>
    public int curNode = 0;
    public List<Node> nodes = new List<Node>();
    /// <summary>
    /// Time.time when init ran; Update measures path time from it.
    /// </summary>
    protected float startTime = -1;
    /// <summary>
    /// Drift state: every 0.4 s a new random offset of length 0.01 is chosen, and the position
    /// blends from prevDriftPos to driftPos over that interval.
    /// </summary>
    protected float driftTime = -1;
    protected Vector3 prevDriftPos = Vector3.zero;
    protected Vector3 driftPos = Vector3.zero;
    /// <summary>
    /// Set once by Cancel; GetActive skips such components, so a new one can be added while this
    /// one waits to be destroyed.
    /// </summary>
    protected bool deactivated = false;
    protected PathFlags flags = PathFlags.Default;
    /// <summary>
    /// CubicSpline built lazily by computeCubic; set to null whenever nodes change so it is rebuilt
    /// from the new positions.
    /// </summary>
    public object spline;

    Material material = null;
    /// <summary>
    /// Caches the renderer's material, since reading MeshRenderer.material gives the renderer its
    /// own instance.
    /// </summary>
    Material Material {
      get {
        if (material == null) {
          var mr = GetComponent<MeshRenderer>();
          if (mr != null) {
            material = mr.material;
          }
        }

        return material;
      }
    }

    #region Accessors

    public int Count {
      get {
        if (nodes == null) {
          return 0;
        }

        return nodes.Count;
      }
    }

    /// <summary>
    /// Total duration of the path, as node times are measured from its start.
    /// </summary>
    public float FinishTime {
      get {
        if (nodes == null) {
          return 0;
        }

        return nodes[nodes.Count - 1].time;
      }
    }

    #endregion

    /// <summary>
    /// When the list is empty, a start node is seeded from the current transform unless the range
    /// already begins at time 0 with more than one node. The seeded node takes its UV and texture
    /// scale from the material only if some incoming node animates them.
    /// </summary>
    public void AddNodes(IEnumerable<Node> range) {
      // Null or empty input leaves the path unchanged.
      if (range == null || !range.Any()) {
        return;
      }

      if (nodes.Count == 0) {
        // Example: a single node at time 1 gets a seeded node at time 0 in front, so the path runs
        // from the current pose; a two-node range starting at 0 supplies its own start.
        if (range.Count() == 1 || range.First().time != 0) {
          Node node = new Node();
          if ((flags & PathFlags.PositionLocal) != 0) {
            node.position = transform.localPosition;
          } else {
            node.position = transform.position;
          }
          if ((flags & PathFlags.RotationLocal) != 0) {
            node.rotation = transform.localRotation;
          } else {
            node.rotation = transform.rotation;
          }
          node.color = getColor();
          node.scale = transform.localScale;
          using (var it = range.GetEnumerator()) {
            if (it.MoveNext()) {
              // Reads the current offset so the interpolation starts from the material's present
              // state, not from zero.
              if (range.Any(n => (n.flags & FieldFlags.UV) != 0)) {
                Material material = Material;
                node.param0 = material.mainTextureOffset.x;
                node.param1 = material.mainTextureOffset.y;
              }
              if (range.Any(n => (n.flags & FieldFlags.MaterialScale) != 0)) {
                Material material = Material;
                node.param2 = material.mainTextureScale.x;
                node.param3 = material.mainTextureScale.y;
              }
            }
          }
          nodes.Add(node);
        }
      }

      nodes.AddRange(range);
      // Forward fill from index 1, each node taking unflagged values from the already filled node
      // before it. Example: nodes A(Position), B(Color), C(Position) give B the position of A, so
      // the segment B to C moves from A's position.
      for (int i = 1; i < nodes.Count; i++) {
        Node prevNode = nodes[i - 1];
        Node node = nodes[i];
        if ((node.flags & FieldFlags.Position) == 0) {
          node.position = prevNode.position;
        }
        if ((node.flags & FieldFlags.Rotation) == 0) {
          node.rotation = prevNode.rotation;
        }
        if ((node.flags & FieldFlags.Color) == 0) {
          node.color = prevNode.color;
        }
        if ((node.flags & FieldFlags.Scale) == 0) {
          node.scale = prevNode.scale;
        }
        if ((node.flags & FieldFlags.UV) == 0) {
          node.param0 = prevNode.param0;
          node.param1 = prevNode.param1;
        }
        if ((node.flags & FieldFlags.MaterialScale) == 0) {
          node.param2 = prevNode.param2;
          node.param3 = prevNode.param3;
        }
        nodes[i] = node;
      }

      spline = null;

      validate();
    }

    private void validate() {
      for (int i = 2; i < nodes.Count; i++) {
      }
    }

    void Update() {
      // Elapsed path time, clamped to the range from 0 to the last node's time.
      float curTime = Time.time - startTime;
      curTime = Mathf.Clamp(curTime, 0, nodes[nodes.Count-1].time);

      // Easing is applied to the progress of the whole path and then scaled back, not to each
      // segment. Example: EaseInOut on a 2 s path at 0.5 s gives t 0.25, eased 0.125, so curTime
      // 0.25 s. A zero-length path skips this to avoid dividing by zero.
      var time = nodes[nodes.Count - 1].time;
      if (time > Mathf.Epsilon) {
        var t = curTime / time;
        t = computeOptionalEaseInOut(t);
        curTime = t * time;
      }

      // Fires the action of every node whose time has passed, even several in one frame, but stops
      // on the last node, whose action runs at the end. Because init sets curNode to 1, node 0's
      // action is not run here.
      while (curNode < nodes.Count - 1 && nodes[curNode].time <= curTime) {
        if (nodes[curNode].action != null) {
          nodes[curNode].action();
        }

        curNode++;
      }

      // Fraction through the current segment. Example: segment 1 s to 3 s at curTime 1.5 s gives
      // t1 0.25. A zero-length segment keeps t1 at 1 and jumps to the node's values.
      float deltaTime = nodes[curNode].time - nodes[curNode-1].time;
      float t1 = 1;
      if (deltaTime > 0) {
        t1 = Mathf.Clamp((curTime - nodes[curNode-1].time) / deltaTime, 0, 1);
        // An animation curve reshapes t1, and curTime is remapped to match, which affects the
        // spline lookup and the end check.
        if (nodes[curNode].animationCurve != null) {
          t1 = nodes[curNode].animationCurve.Evaluate(t1);
          t1 = Mathf.Clamp(t1, 0, 1);
          if (curTime < nodes[curNode].time) {
            curTime = Mathf.Lerp(nodes[curNode-1].time, nodes[curNode].time, t1);
          }
        }
      }

      // Stores the target's live pose in the node, so if the target leaves the scene the path
      // keeps heading to its last known pose; SkipTrackingLastKnownTarget turns this off.
      if ((nodes[curNode].flags & (FieldFlags.Target | FieldFlags.SkipTrackingLastKnownTarget)) == FieldFlags.Target
          && nodes[curNode].target.ExistsInScene()) {
          Node node = nodes[curNode];
          node.position = node.target.position;
          node.rotation = node.target.rotation;
          node.scale = node.target.localScale;
          nodes[curNode] = node;
      }

      if ((nodes[curNode].flags & FieldFlags.Position) != 0) {
        Vector3 p0 = nodes[curNode].position;
        if ((nodes[curNode].flags & FieldFlags.Target) != 0 && nodes[curNode].target.ExistsInScene()) {
          p0 = nodes[curNode].target.transform.position;
        }

        Vector3 drift = Vector3.zero;
        // First use picks an offset at once, because driftTime starts at -1.
        if ((nodes[curNode].flags & FieldFlags.Drift) != 0) {
          float dur = 0.4f;
          if (Time.time - driftTime > dur) {
            prevDriftPos = driftPos;
            driftPos = UnityEngine.Random.insideUnitSphere.normalized * .01f;
            driftTime = Time.time;
          }

          drift = Vector3.Lerp(prevDriftPos, driftPos, XMath.Clamp((Time.time - driftTime) / dur, 0f, 1f));
        }

        Vector3 p1 = nodes[curNode - 1].position;
        if ((nodes[curNode - 1].flags & FieldFlags.Target) != 0 && nodes[curNode - 1].target.ExistsInScene()) {
          p1 = nodes[curNode - 1].target.position;
        }
        // The spline passes through the stored node positions and is sampled at absolute path
        // time, so t1 and live target positions are not used here.
        if ((nodes[curNode].flags & FieldFlags.CubicPos) != 0) {
          if (spline == null) {
            computeCubic();
          }
          var curve = (CubicSpline)spline;

          if ((flags & PathFlags.PositionLocal) != 0) {
            transform.localPosition = curve.Get(curTime) + drift;
          } else {
            transform.position = curve.Get(curTime) + drift;
          }

        } else {
          // Linear blend from the previous node's position (or its target) to the current one.
          var newPosition = Vector3.Lerp(p1, p0, t1);

          if ((flags & PathFlags.PositionLocal) != 0) {
            transform.localPosition = newPosition + drift;
          } else {
            transform.position = newPosition + drift;
          }
        }
      }

      if ((nodes[curNode].flags & FieldFlags.Rotation) != 0) {
        Quaternion q0 = nodes[curNode].rotation;
        if ((nodes[curNode].flags & FieldFlags.Target) != 0 && nodes[curNode].target.ExistsInScene()) {
          q0 = nodes[curNode].target.rotation;
        }

        Quaternion q1 = nodes[curNode - 1].rotation;
        if ((nodes[curNode - 1].flags & FieldFlags.Target) != 0 && nodes[curNode - 1].target.ExistsInScene()) {
          q1 = nodes[curNode - 1].target.rotation;
        }

        Quaternion rot;
        // Slerp turns at a constant angular speed; Lerp blends and normalizes, which is cheaper
        // but uneven over large angles.
        if ((nodes[curNode].flags & FieldFlags.SphrRot) != 0) {
          rot = Quaternion.Slerp(q1, q0, t1);
        } else {
          rot = Quaternion.Lerp(q1, q0, t1);
        }

        if ((flags & PathFlags.RotationLocal) != 0) {
          transform.localRotation = rot;
        } else {
          transform.rotation = rot;
        }
      }

      if ((nodes[curNode].flags & FieldFlags.Scale) != 0) {
        Vector3 v0 = nodes[curNode].scale;
        if ((nodes[curNode].flags & FieldFlags.Target) != 0 && nodes[curNode].target.ExistsInScene()) {
          v0 = nodes[curNode].target.localScale;
        }

        Vector3 v1 = nodes[curNode - 1].scale;
        if ((nodes[curNode - 1].flags & FieldFlags.Target) != 0 && nodes[curNode - 1].target.ExistsInScene()) {
          v1 = nodes[curNode - 1].target.localScale;
        }

        // Scale is always applied as local scale, regardless of the PositionLocal and
        // RotationLocal settings.
        transform.localScale = Vector3.Lerp(v1, v0, t1);
      }

      if ((nodes[curNode].flags & FieldFlags.Color) != 0) {
        // Colors have no target override; setColor writes to the first supported component it
        // finds.
        Color c = Color.Lerp(nodes[curNode-1].color, nodes[curNode].color, t1);
        setColor(c);
      }

      // Fetches the renderer material each frame and does nothing when the object has no
      // MeshRenderer.
      if ((nodes[curNode].flags & (FieldFlags.UV | FieldFlags.MaterialScale)) != 0) {
        Material material = null;
        MeshRenderer m = transform.GetComponent<MeshRenderer>();
        if (m != null) {
          material = m.material;
        }
        if (material != null) {
          if ((nodes[curNode].flags & FieldFlags.UV) != 0) {
            material.mainTextureOffset = new Vector2(
              Mathf.Lerp(nodes[curNode - 1].param0, nodes[curNode].param0, t1),
              Mathf.Lerp(nodes[curNode - 1].param1, nodes[curNode].param1, t1));
          }
          if ((nodes[curNode].flags & FieldFlags.MaterialScale) != 0) {
            material.mainTextureScale = new Vector2(
              Mathf.Lerp(nodes[curNode - 1].param2, nodes[curNode].param2, t1),
              Mathf.Lerp(nodes[curNode - 1].param3, nodes[curNode].param3, t1));
          }
        }
      }

      // At the end, snaps to the exact final position and rotation so drift and curve shaping
      // leave no residue, then runs the last action and cancels.
      if ((curNode >= nodes.Count - 1) && (curTime >= nodes[curNode].time)) {
        if ((nodes[curNode].flags & FieldFlags.Position) != 0) {
          Vector3 p = nodes[nodes.Count - 1].position;
          if ((nodes[nodes.Count - 1].flags & FieldFlags.Target) != 0 && nodes[nodes.Count - 1].target.ExistsInScene()) {
            p = nodes[nodes.Count - 1].target.transform.position;
          }
          if ((flags & PathFlags.PositionLocal) != 0) {
            transform.localPosition = p;
          } else {
            transform.position = p;
          }
        }

        if ((nodes[curNode].flags & FieldFlags.Rotation) != 0) {
          Quaternion q = nodes[nodes.Count - 1].rotation;
          if ((nodes[nodes.Count - 1].flags & FieldFlags.Target) != 0 && nodes[nodes.Count - 1].target.ExistsInScene()) {
            q = nodes[nodes.Count - 1].target.rotation;
          }
          if ((flags & PathFlags.RotationLocal) != 0) {
            transform.localRotation = q;
          } else {
            transform.rotation = q;
          }
        }

        // Destroy takes effect only at the end of the frame, so Update may still run after Cancel;
        // the check keeps the action from running then.
        if (!deactivated && nodes[curNode].action != null) {
          nodes[curNode].action();
        }

        Cancel();
      }
    }

    public void OnApplicationQuit() {
      // Ends the path on quit, running finishfn when CallFinishOnCancel is set.
      Cancel();
    }

    public void OnDestroy() {
      if ((flags & PathFlags.CallFinishOnDestroy) != 0) {
        // Does nothing if Cancel already ran finishfn, because doFinish clears it before calling.
        doFinish();        
      }
    }

    public void OnDisable() {
      if ((flags & PathFlags.CallFinishOnDisable) != 0) {
        doFinish();
      }
      if ((flags & PathFlags.DestroyOnDisable) != 0) {
        // Removes only this component, not the GameObject.
        Destroy(this);
      }
    }

    /// <summary>
    /// Checks components in a fixed order (TextMesh, UI Text, TypogenicText's top-left color, then
    /// a material with _Color) and returns Color.clear when none applies.
    /// </summary>
    Color getColor() {
      var tm = transform.GetComponent<TextMesh>();
      if (tm != null) {
        return tm.color;
      }

      var t = transform.GetComponent<UnityEngine.UI.Text>();
      if (t != null) {
        return t.color;
      }

      var te = transform.GetComponent<TypogenicText>();
      if (te != null) {
        return te.ColorTopLeft;
      }

      var mesh = transform.GetComponent<MeshRenderer>();
      if (mesh != null && mesh.material != null && mesh.material.HasProperty("_Color")) {
        return mesh.material.color;
      }

      return Color.clear;
    }

    void setColor(Color color) {
      // Same order as getColor, so the value read when seeding and the value written during
      // animation belong to the same component.
      var tm = transform.GetComponent<TextMesh>();
      if (tm != null) {
        tm.color = color;
        return;
      }

      var t = transform.GetComponent<UnityEngine.UI.Text>();
      if (t != null) {
        t.color = color;
        return;
      }

      var te = transform.GetComponent<TypogenicText>();
      if (te != null) {
        te.SetColor(color);
        return;
      }

      var mesh = transform.GetComponent<MeshRenderer>();
      if (mesh != null && mesh.material != null) {
        mesh.material.color = color;
      }
    }

    /// <summary>
    /// All three curves map 0 to 0 and 1 to 1. Examples: EaseInOut maps 0.25 to 0.125 and 0.75 to
    /// 0.875; EaseIn alone maps 0.5 to 0.75; EaseOut alone maps 0.5 to 0.25.
    /// </summary>
    float computeOptionalEaseInOut(float t) {
      if ((flags & PathFlags.EaseInOut) == PathFlags.EaseInOut) {
        if (t <= 0.5f) {
          return 2.0f * t * t;
        }
        t -= 0.5f;
        return 2.0f * t * (1.0f - t) + 0.5f;
      }
      if ((flags & PathFlags.EaseIn) != 0) {
        return 2 * t * (1 - t * 0.5f );
      }
      if ((flags & PathFlags.EaseOut) != 0) {
        return t * t;
      }
      return t;
    }

    /// <summary>
    /// One spline point for each node, using its stored position and time.
    /// </summary>
    void computeCubic() {
      var curve = new CubicSpline(Count);
      spline = curve;
      for (int i = 0; i < Count; ++i) {
        curve[i] = new CubicSpline.Node(nodes[i].position, nodes[i].time);
      }
    }

    // STATICS: ****************************************************************

    public static void Animate(GameObject obj, Vector3 dest, Quaternion rot, float time, System.Action fn = null, PathFlags flags = PathFlags.Default) {
      // Wraps one node. A new path gets its start seeded from the current transform, while an
      // append only replaces the running path's end.
      Animate(obj, new[] { new Node(dest, rot, time) }, fn, flags);
    }

    public static void Animate(GameObject obj, Vector3 dest, Quaternion rot, Vector3 sca, float time, System.Action fn = null, PathFlags flags = PathFlags.Default) {
      Animate(obj, new[] { new Node(dest, rot, sca, time) }, fn, flags);
    }

    void doFinish() {
      // Clears finishfn before calling it, so the callback runs once even if it re-enters through
      // Cancel, OnDisable or OnDestroy, and it may safely start a new animation.
      if (finishfn != null) {
        var fn = finishfn;
        finishfn = null;
        fn();
      }
    }

    public static void Animate(GameObject obj, IEnumerable<Node> range, System.Action fn = null, PathFlags flags = PathFlags.Default) {
      if (!XDebug.Verify(range.Any())) {
        return;
      }

      // Reuses the live component, if any, instead of stacking a second one.
      AnimPath ani = GetActive(obj);

      if (ani == null) {
        ani = obj.AddComponent<AnimPath>();
        if (ani == null) {
          return;
        }
        ani.init(range, fn, flags);
      } else if (ani.curNode == 0 || (ani.flags & PathFlags.DisallowAppend) != 0 || (flags & PathFlags.TryAppend) == 0 || (ani.finishfn != null && fn != ani.finishfn)) {
        ani.doFinish();
        ani.init(range, fn, flags);
      } else {
        // Appending uses only the last node of the range and overwrites the current end node,
        // keeping the later of the two end times. Example: a running end at 1.0 s and a new end at
        // 0.5 s keep 1.0 s. Start time and curNode are kept, so motion in progress bends toward
        // the new end.
        if ((ani.flags & PathFlags.CallFinishOnAppend) != 0) {
          ani.doFinish();
        }
        ani.finishfn = fn;
        ani.flags = flags;
        Node nend = range.Last();
        Node curnend = ani.nodes[ani.Count - 1];
        nend.time = nend.time > curnend.time ? nend.time : curnend.time;
        ani.nodes[ani.Count - 1] = nend;
        ani.spline = null;
        ani.validate();
      }

      //In the scenario of redundant animation anim updates, this will still let something animate once every frame
      ani.Update();
    }

    /// <summary>
    /// Returns the first component not yet deactivated; cancelled ones can remain on the object
    /// until Unity destroys them.
    /// </summary>
    public static AnimPath GetActive(GameObject obj) {
      var ani = obj.GetComponents<AnimPath>();
      if (ani != null) {
        foreach (var a in ani) {
          if (!a.deactivated) {
            return a;
          }
        }
      }

      return null;
    }

    #region Debug

    public static IID DebugBreakOnEntityIid { get; set; }

    [Conditional("DEBUG_BREAK_ANIM_PATH")]
    static void debugBreakOnEntity(AnimPath animPath) {
      if (animPath == null || DebugBreakOnEntityIid == IID.Invalid) {
        return;
      }

      var e = animPath.GetComponent<Entity>();
      var iEntity = e != null ? e.IEntity : null;
      var iid = iEntity != null ? (IID?)iEntity.Iid : null;
      if (iid.HasValue && iid.Value == DebugBreakOnEntityIid) {
        Debugger.Break();
      }
    }

    #endregion

    #region Object Methods

    /// <summary>
    /// Flags are set before AddNodes because seeding reads PositionLocal and RotationLocal. The
    /// material cache is reset, curNode starts at the first segment and the clock starts now.
    /// </summary>
    void init(IEnumerable<Node> range, System.Action fn, PathFlags flags) {
      nodes.Clear();
      this.flags = flags;
      material = null;
      AddNodes(range);
      finishfn = fn;
      deactivated = false;
      curNode = 1;
      startTime = Time.time;
    }

    public static void Cancel(GameObject obj, bool allowCallFinishFxn = true) {
      AnimPath ani = GetActive(obj);
      if (ani != null) {
        ani.Cancel(allowCallFinishFxn);
      }
    }

    /// <summary>
    /// The deactivated guard makes repeated calls do nothing; finishfn runs only when the caller
    /// allows it and CallFinishOnCancel is set.
    /// </summary>
    public void Cancel(bool allowCallFinishFxn = true) {
      if (!deactivated) {
        deactivated = true;
        if (allowCallFinishFxn && (flags & PathFlags.CallFinishOnCancel) != 0) {
          doFinish();
        }
        Destroy(this);
      }
    }

    /// <summary>
    /// Changes the final pose but keeps its time and flags, so only fields the last node already
    /// flags are animated. Returns false when there is no live path or it has fewer than two nodes.
    /// </summary>
    public static bool AdjustEnd(GameObject obj, Vector3 dest, Quaternion rot, Vector3 sca) {
      AnimPath ani = GetActive(obj);
      if (ani == null || ani.deactivated || ani.nodes.Count <= 1) {
        return false;
      }

      Node targetLastNode = ani.nodes[ani.nodes.Count - 1];
      targetLastNode.position = dest;
      targetLastNode.rotation = rot;
      targetLastNode.scale = sca;
      ani.nodes[ani.nodes.Count - 1] = targetLastNode;

      ani.spline = null;

      ani.validate();

      return true;
    }


    public static bool IsAnimating(GameObject obj) {
      // GetActive already skips deactivated components; the second check repeats that rule.
      AnimPath ani = GetActive(obj);
      return ani != null && !ani.deactivated;
    }

    #endregion
  }
}
