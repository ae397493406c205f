/*
 * Spawns a copy of a prefab loaded by path through the asset bundle loader, during presentation
 * playback. The prefab is loaded when Execute runs, while the parent lookup and the instantiation
 * wait for the queued node. A copy given a name is also stored in the context's key-value store
 * under that name, so later script steps can reach it.
 */
using BrisaTec.Ccg;
using BrisaTec.Util;
using System.Collections.Generic;
using UnityEngine;

namespace BrisaTec.Ccg
{
  public class GameScriptActionInstantiatePrefab : IGameScriptAction
  {
    public string PrefabPath;
    public string ParentTransformName;
    public bool WorldPositionStays;
    public string ObjectName;
    public string ObjectTag;

    public void Initialize(GameScriptTrigger trigger, bool isSessionTrigger) {}

    public void Execute(ref GameScriptContext context)
    {
      if (context.Presentation.IsActive)
      {
        Object prefab = GlobalSingleton<AssetBundleLoader>.Instance.Load<Object>(PrefabPath);
        if (XDebug.Verify(prefab != null))
        {
          Transform parent = null;
          // Captured as a local because the ref context cannot be used in the lambda; an entry
          // with the same name is overwritten.
          Dictionary<string, object> keyValueStore = context.KeyValueStore;
          context.Presentation.Sequence(default(IID), PresentationChannel.None, 0f, () =>
          {
            if (!string.IsNullOrEmpty(ParentTransformName))
            {
              var parentTransformGo = GameObjectUtil.SlowFindByNameIncludeInactive(ParentTransformName);
              // If no object has that name, parent stays null and the copy is created at the scene
              // root.
              if (XDebug.Verify(parentTransformGo != null))
                parent = parentTransformGo.transform;
            }
            var obj = Object.Instantiate(prefab, parent, WorldPositionStays);
            if (!string.IsNullOrEmpty(ObjectName))
            {
              obj.name = ObjectName;
              if (keyValueStore != null)
                keyValueStore[ObjectName] = obj;
            }
          });
        }
      }
    }
  }
}
