/*
 * Keeps a caller-owned list of persistent or hover fx instances in step with an entity's living
 * abilities, identifying each instance by the prefab name written to its game object. Updating
 * collects the wanted prefab names and their sources, stops and removes instances that are
 * unwanted or gone from the scene, and then creates any wanted ones that are missing. Lists are
 * passed by ref because they can be created or reset to null. Separate Play helpers fire an effect
 * at an entity or a location through both the Caldavo path and the FxRoot path of an
 * FxResourceData.
 */
using BrisaTec.Util;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Carries no data. As a PropertyAttribute, it lets an editor property drawer target the field
    /// it marks, here FxRoot.SkipActivationOnResult.
    /// </summary>
    public class SkipActivationOnResultAttribute : PropertyAttribute { }

    public static class FxUtil
    {
        #region Persistent Fxs

        public static void UpdateHoverFx(Entity entity, SCardAbility[] abilities, ref List<FxRoot> fxs)
        {
            UpdatePersistenceFxInternal(entity, abilities, ref fxs, GetHoverFx);
        }

        public static void UpdatePersistentFx(Entity entity, SCardAbility[] abilities, ref List<FxRoot> persistentFxs)
        {
            UpdatePersistenceFxInternal(entity, abilities, ref persistentFxs, GetPersistentFx);
        }

        private static string GetHoverFx(SCardAbility ability)
        {
            return ability.Data.HoverFx;
        }

        private static string GetPersistentFx(SCardAbility ability)
        {
            return ability.Data.PersistentFx;
        }

        /// <summary>
        /// The dictionary maps prefab name to source entity. If several alive abilities share a
        /// prefab name, the last one's source wins. Removal walks by index and advances only when
        /// it keeps an item, because RemoveAt shifts later items down. Creatures and lane
        /// enchantments get new instances only while they are on a lane (Lane not -1). Off a lane,
        /// unwanted instances are still removed but nothing is added.
        /// </summary>
        private static void UpdatePersistenceFxInternal(Entity entity, SCardAbility[] abilities, ref List<FxRoot> fxs, Func<SCardAbility, String> getFxPrefab)
        {
            var fxPrefabs = new Dictionary<string, Entity>();
            foreach (SCardAbility ability in abilities)
            {
                if (ability.IsAlive)
                {
                    string fxPrefab = getFxPrefab(ability);
                    Entity source = GameController.Instance.TryGetObject<Entity>(ability.Source);
                    if (!string.IsNullOrEmpty(fxPrefab))
                    {
                        fxPrefabs[fxPrefab] = source;
                    }
                }
            }

            // Remove ones that are no longer needed
            if (fxs != null)
            {
                int i = 0;
                while (i < fxs.Count)
                {
                    // The comparison relies on AddFx renaming each instance to its prefab name,
                    // since Instantiate otherwise appends "(Clone)".
                    if (!fxs[i].ExistsInScene() || !fxPrefabs.ContainsKey(fxs[i].gameObject.name))
                    {
                        fxs[i].StopFx();
                        fxs.RemoveAt(i);
                    }
                    else
                    {
                        ++i;
                    }
                }

                // The list is dropped to null only when nothing is wanted. An empty list is kept
                // when instances are about to be added.
                if (fxs.Count == 0 && fxPrefabs.Count == 0)
                {
                    fxs = null;
                }
            }

            bool entityIsCreature = (entity is Creature);
            bool entityIsLaneEnchantment = (entity is LaneEnchantment);
            if ((!entityIsCreature && !entityIsLaneEnchantment) || entity.IEntity.Lane != -1)
            {
                foreach (var kvp in fxPrefabs)
                {
                    if (!HasFx(fxs, kvp.Key))
                    {
                        AddFx(entity, ref fxs, kvp.Key, kvp.Value);
                    }
                }
            }
        }

        /// <summary>
        /// Initializes the instance with source and target parameters before starting it. It
        /// renames the instance so HasFx and the update pass can find it by prefab name, and
        /// parents it under the shared persistent-fx object while keeping its world placement.
        /// </summary>
        public static void AddFx(Entity entity, ref List<FxRoot> fxs, string name, Entity source)
        {
            FxRoot fx = FxRoot.CreateFromResource(name);
            if (XDebug.Verify(fx != null))
            {
                FxParams fxParams = new FxParams((FxEntity)source, (FxEntity)entity);
                fx.Initialize(fxParams);
                fx.gameObject.name = name;
                fx.transform.SetParent(GameController.Instance.CreaturePersistentFxParent, true);
                fx.StartFx();
                XList.GetAndCreateIfNull(ref fxs).Add(fx);
            }
        }


        /// <summary>
        /// Stops every instance and then releases the caller's list by setting it to null.
        /// </summary>
        public static void RemoveAllFxs(ref List<FxRoot> fxs)
        {
            if (fxs != null)
            {
                foreach (var fx in fxs)
                {
                    fx.StopFx();
                }
                fxs = null;
            }
        }

        /// <summary>
        /// Matches on game object name, which AddFx sets to the prefab name.
        /// </summary>
        public static bool HasFx(List<FxRoot> fxs, string name)
        {
            if (fxs != null)
            {
                foreach (var fx in fxs)
                {
                    if (fx.gameObject.name == name)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Stops and removes only the first instance with this name, passing hardStop through.
        /// Returns false when the list is null or has no match.
        /// </summary>
        public static bool RemoveFx(List<FxRoot> fxs, string name, bool hardStop = false)
        {
            if (fxs != null)
            {
                for (int i = 0; i < fxs.Count; ++i)
                {
                    if (fxs[i].gameObject.name == name)
                    {
                        fxs[i].StopFx(hardStop);
                        fxs.RemoveAt(i);
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Stops the fx and clears the caller's reference, and does nothing for null.
        /// </summary>
        public static void SafeStopFx(ref FxRoot fx)
        {
            if (fx != null)
            {
                fx.StopFx();
                fx = null;
            }
        }
        #endregion

        #region Play Anywhere Support
        /// <summary>
        /// The Caldavo path and the fx path are each tried independently, and either one is skipped
        /// when its path is empty.
        /// </summary>
        public static void Play(FxResourceData fxResourceData, int playerIndex, Vector3 location)
        {
            if (fxResourceData != null)
            {
                tryPlayCaldavoFxResourceData(fxResourceData);
                tryPlayFxResourceData(fxResourceData, new FxEntity(playerIndex, location, Vector3.zero, Vector3.one));
            }
        }

        public static void Play(FxResourceData fxResourceData, Entity entity)
        {
            if (fxResourceData != null)
            {
                tryPlayCaldavoFxResourceData(fxResourceData);
                tryPlayFxResourceData(fxResourceData, new FxEntity(entity));
            }
        }

        private static void tryPlayCaldavoFxResourceData(FxResourceData fxResourceData)
        {
            if (XDebug.Verify(fxResourceData != null) && !string.IsNullOrEmpty(fxResourceData.CaldavoPath))
            {
                CaldavoResourceLoader.PlayFromResource(fxResourceData.CaldavoPath);
            }
        }

        private static void tryPlayFxResourceData(FxResourceData fxResourceData, FxEntity fxEntity)
        {
            if (XDebug.Verify(fxResourceData != null) && !string.IsNullOrEmpty(fxResourceData.FxPath))
            {
                // The same FxEntity is passed as both source and target.
                FxParams fxParams = new FxParams(fxEntity, fxEntity);
                FxRoot.PlayFromResource(fxResourceData.FxPath, fxParams);
            }
        }
        #endregion
    }
}
