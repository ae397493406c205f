/*
 * Marks a node with the Chest hint and resolves its loot table by GUID in the database singleton
 * during post-processing. Evaluate does nothing here. Validate fails when the lookup left the loot
 * table null.
 */
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class CrucibleEventChest : CrucibleEventTableHandler
    {
        public GUID LootTableGuid;
        private LootTable lootTable;

        private CrucibleEventChest() : base(null) {}
        public CrucibleEventChest(CrucibleEventTableHandlerBaseArguments baseArguments,
                                  GUID lootTableGuid) : base(baseArguments)
        {
            LootTableGuid = lootTableGuid;
        }

        public override void InitializeNodeState(CrucibleNodeState nodeState)
        {
            base.InitializeNodeState(nodeState);

            nodeState.EventHint = CrucibleEventHint.Chest;
        }

        public override void Evaluate(SCrucibleEventContext context)
        {
        }

        protected override void InternalPostProcess()
        {
            base.InternalPostProcess();

            // The result is not checked here; a null table is caught later by Validate.
            lootTable = MTSingleton<LootTableDatabase>.Instance.Get(LootTableGuid);
            
        }

        public override bool Validate()
        {
            if ( ! base.Validate())
            {
                return false;
            }

            return XDebug.Verify(lootTable != null);
        }
    }
}
