/*
 * An AI player that lets a derived class override the base AI's decisions. On each Think, the
 * derived Think(SGame) proposes an action. A valid action is stored and later returned by
 * ChooseAction; an Invalid action hands both steps back to the base AI. The three-second timer
 * throttles how often the scripted path returns false from Think.
 */
using System;
using XDebug = BrisaTec.Util.XDebug;

namespace BrisaTec.Ccg
{
	public abstract class ScriptAI : SAI2
	{
		SGame sgame;
		protected Int32 PlayerIndex;
		GameAction ScriptedAction;
		DateTime NextScriptedThinkTime;

		/// <summary>
		/// Interval between the points where a scripted Think returns false. The first point is
		/// three seconds after construction.
		/// </summary>
		TimeSpan ScriptedThinkTimeInterval = TimeSpan.FromSeconds(3.0);

		public ScriptAI(AIData aiData, SGame sgame, Int32 playerIndex, UInt64 rngseed)
			: base(aiData, sgame, playerIndex, rngseed, null)
		{
			this.sgame = sgame;
			this.PlayerIndex = playerIndex;
			this.NextScriptedThinkTime = DateTime.UtcNow + ScriptedThinkTimeInterval;
		}

		public override void Init(AIData _aiData, SGame _gs, Int32 _me, SAILongTermMemory longtermMemory)
		{
			this.sgame = _gs;
			this.PlayerIndex = _me;
			base.Init(_aiData, _gs, _me, longtermMemory);
		}

		protected abstract GameAction Think(SGame sgame);

		protected override bool Think()
		{
			this.ScriptedAction = Think(sgame);
			if (this.ScriptedAction.type != GameAction.Type.Invalid)
			{
				// While a valid scripted action exists, Think returns true until the timer
				// expires. It then returns false once and restarts the timer.
				if (NextScriptedThinkTime <= DateTime.UtcNow)
				{
					this.NextScriptedThinkTime = DateTime.UtcNow + ScriptedThinkTimeInterval;
					return false;
				}
				else
				{
					return true;
				}
			}
			else
			{
				return base.Think();
			}
		}

		protected override bool ChooseAction()
		{
			// Uses the action stored by the most recent Think, so Think must run before this call
			// for the choice to be current.
			if (ScriptedAction.type != GameAction.Type.Invalid)
			{
				this.bestAction = this.ScriptedAction;
				return true;
			}
			else
			{
				return base.ChooseAction();
			}
		}
	}
}
