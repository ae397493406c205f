using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public static class FxLaneConstraintTypeFxns
	{
		//--------------------------------------------------------------------------
		public static FxLaneConstraintType? GetLaneConstraintType( this FxEntity fxEntity )
		{
			if ( fxEntity == null || fxEntity.Entity == null )
				return null;

			var entity = fxEntity.Entity.IEntity;
			var actionTargetType = entity.ActionTargetType;

			if ( actionTargetType != ActionTarget.Type.Creature && actionTargetType != ActionTarget.Type.LaneEnchantment && actionTargetType != ActionTarget.Type.Lane )
				return null;

			var lane = entity.Lane;

			// A negative lane means the entity sits in no lane, so no constraint applies.
			if ( lane < 0 )
				return null;

			var sGame = GameController.Instance.SGame;
			var isMyPlayer = GameController.Instance.Players[entity.PlayerIdx].IsOnFrontTeam;
			var isInnerLane = lane == 0;
			var isOuterLane = lane == sGame.LanesPerSide - 1;

			// Lane 0 maps to Left on the front team and Right on the other, the last lane the
			// other way round; every other lane is Middle.
			return (( isMyPlayer && isInnerLane ) ? FxLaneConstraintType.Left : ( !isMyPlayer && isInnerLane ) ? FxLaneConstraintType.Right :
					( isMyPlayer && isOuterLane ) ? FxLaneConstraintType.Right : ( !isMyPlayer && isOuterLane ) ? FxLaneConstraintType.Left : FxLaneConstraintType.Middle );
		}
	}
}
