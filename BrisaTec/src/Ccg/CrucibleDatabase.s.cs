/*
 * Loads the crucible data tables from JSON resource files as singletons and looks entries up by
 * GUID. Each database's Init reads its file with versioning, registers the result with
 * setPendingInstance, post-processes it and returns it. Get wraps ByGuid and returns null for an
 * unknown GUID instead of throwing. The event table instead runs PostProcess on every handler and
 * then Validate on every handler, and has no Get, so SCrucible reads its ByGuid directly.
 */
using BrisaTec.Util;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
    internal class CrucibleDatabase : MTSingleton<CrucibleDatabase>, ISingleton
    {
        [OmitFromChecksum]
        private const string filename = "CrucibleDb";

        public ISingleton Init()
        {
            var inst = Json.FromJsonResouceFile<CrucibleDatabase>(filename, true, Json.OptionFlags.PerformVersioning);
            // Registered before PostProcess runs; PostProcess is empty, so the returned instance
            // is the loaded data unchanged.
            setPendingInstance(inst);
            inst.PostProcess();
            return inst;
        }

        private void PostProcess()
        {
        }

        public CrucibleData Get(GUID guid)
        {
            ByGuid.TryGetValue(guid, out var data);
            return data;
        }

        public readonly Dictionary<GUID, CrucibleData> ByGuid = new();
    }

    public class CrucibleLayoutDatabase : MTSingleton<CrucibleLayoutDatabase>, ISingleton
    {
        [OmitFromChecksum]
        private const string filename = "CrucibleLayoutDb";

        public ISingleton Init()
        {
            var inst = Json.FromJsonResouceFile<CrucibleLayoutDatabase>(filename, true, Json.OptionFlags.PerformVersioning);
            setPendingInstance(inst);
            inst.PostProcess();
            return inst;
        }

        private void PostProcess()
        {
        }

        public CrucibleLayoutData Get(GUID guid)
        {
            ByGuid.TryGetValue(guid, out var data);
            return data;
        }

        /// <summary>
        /// Read directly by SCrucible, both to list every layout when generating and to resolve a
        /// saved state's LayoutGuid.
        /// </summary>
        public readonly Dictionary<GUID, CrucibleLayoutData> ByGuid = new();
    }

    public class CrucibleTileDatabase : MTSingleton<CrucibleTileDatabase>, ISingleton
    {
        [OmitFromChecksum]
        private const string filename = "CrucibleTileDb";

        public ISingleton Init()
        {
            var inst = Json.FromJsonResouceFile<CrucibleTileDatabase>(filename, true, Json.OptionFlags.PerformVersioning);
            setPendingInstance(inst);
            inst.PostProcess();
            return inst;
        }

        private void PostProcess()
        {
        }

        public CrucibleTileData Get(GUID guid)
        {
            ByGuid.TryGetValue(guid, out var data);
            return data;
        }

        /// <summary>
        /// A null result here makes generation store a placeholder node state.
        /// </summary>
        public readonly Dictionary<GUID, CrucibleTileData> ByGuid = new();
    }

    public class CrucibleTileListDatabase : MTSingleton<CrucibleTileListDatabase>, ISingleton
    {
        [OmitFromChecksum]
        private const string filename = "CrucibleTileListDb";

        public ISingleton Init()
        {
            var inst = Json.FromJsonResouceFile<CrucibleTileListDatabase>(filename, true, Json.OptionFlags.PerformVersioning);
            setPendingInstance(inst);
            inst.PostProcess();
            return inst;
        }

        private void PostProcess()
        {
        }

        public CrucibleTileListData Get(GUID guid)
        {
            ByGuid.TryGetValue(guid, out var data);
            return data;
        }

        public readonly Dictionary<GUID, CrucibleTileListData> ByGuid = new();
    }

    public class CrucibleMobSpawnListDatabase : MTSingleton<CrucibleMobSpawnListDatabase>, ISingleton
    {
        [OmitFromChecksum]
        private const string filename = "CrucibleMobDb";

        public ISingleton Init()
        {
            var inst = Json.FromJsonResouceFile<CrucibleMobSpawnListDatabase>(filename, true, Json.OptionFlags.PerformVersioning);
            setPendingInstance(inst);
            inst.PostProcess();
            return inst;
        }

        private void PostProcess()
        {
        }

        public CrucibleMobSpawnListData Get(GUID guid)
        {
            ByGuid.TryGetValue(guid, out var data);
            return data;
        }

        /// <summary>
        /// Keyed by the spawn-list GUID named in CrucibleTileData.MobSpawnList.
        /// </summary>
        public readonly Dictionary<GUID, CrucibleMobSpawnListData> ByGuid = new();
    }

    public class CrucibleEventTable : MTSingleton<CrucibleEventTable>, ISingleton
    {
        private const string filename = "CrucibleEventDb";
        public ISingleton Init()
        {
            var inst = Json.FromJsonResouceFile<CrucibleEventTable>(filename, true, Json.OptionFlags.PerformVersioning);
            setPendingInstance(inst);
            // Two separate passes, so every handler is post-processed before any is validated.
            foreach(var handler in inst.ByGuid.Values)
            {
                handler.PostProcess();
            }
            foreach (var handler in inst.ByGuid.Values)
            {
                handler.Validate();
            }
            return inst;
        }

        /// <summary>
        /// Keyed by the EventGuid stored on tiles and node states.
        /// </summary>
        public readonly Dictionary<GUID, CrucibleEventTableHandler> ByGuid = new();
    }
}
