/*
 * Runs a scenario's scripted triggers when game events fire. Initialize builds a variable table
 * from VariableSpecs and sets up the persistent triggers; InitializeSessionTriggers does the same
 * for the separate session list. FireEvent gets the game's script, merges the event context's own
 * key-value entries into the variables for the length of the dispatch, and runs every trigger
 * whose event flags overlap the event. A shared recursion counter limits how deeply triggers can
 * re-enter trigger execution.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using XDebug = BrisaTec.Util.XDebug;

namespace BrisaTec.Ccg
{
	public class ScenarioScript
	{
		/// <summary>
		/// Persistent triggers. They are initialized with false in Initialize and always run before
		/// the session triggers.
		/// </summary>
		public List<GameScriptTrigger> Triggers;
		public List<ScenarioScriptVariableSpec> VariableSpecs;
		/// <summary>
		/// Session triggers are kept apart from Triggers so they can be dropped with
		/// ClearSessionTriggers and set up with Initialize(true).
		/// </summary>
		[JsonIgnore]
		public List<GameScriptTrigger> SessionTriggers;

		/// <summary>
		/// Stays null unless Initialize sees at least one spec. While it is null, InternalFireEvent
		/// leaves the context's key-value store untouched.
		/// </summary>
		[JsonIgnore]
		private Dictionary<String, object> Variables;

		/// <summary>
		/// Current nesting depth of TryExecuteTrigger calls on this instance.
		/// </summary>
		private int RecursionLevel;

		private const int RecursionLevelMax = 100;

		public void Initialize()
		{
			if (VariableSpecs != null)
			{
				foreach (var variableSpec in VariableSpecs)
				{
					if (Variables == null)
					{
						Variables = new Dictionary<String, object>();
					}
					// A duplicate spec name fails the check and is skipped, so the first spec with
					// a given name sets the default value.
					if (XDebug.Verify(!Variables.ContainsKey(variableSpec.Name)))
					{
						Variables.Add(variableSpec.Name, variableSpec.GetDefaultValue());
					}
				}
			}

			if (Triggers != null)
			{
				foreach(var trigger in Triggers)
				{
					trigger.Initialize(false);
				}
			}
		}

		public void ClearSessionTriggers()
		{
			SessionTriggers = null;
		}

		public void InitializeSessionTriggers()
		{
			if (SessionTriggers != null)
			{
				foreach (var trigger in SessionTriggers)
				{
					trigger.Initialize(true);
				}
			}
		}

		/// <summary>
		/// The clone shares the Triggers, SessionTriggers and VariableSpecs lists with this
		/// instance. Only the Variables dictionary is rebuilt, so adding or replacing a variable in
		/// one instance does not change the other. The clone's recursion counter starts at zero.
		/// </summary>
		public ScenarioScript Clone()
		{
			var clone = new ScenarioScript();

			clone.Triggers = this.Triggers;
			clone.SessionTriggers = this.SessionTriggers;
			clone.VariableSpecs = this.VariableSpecs;

			if (Variables != null)
			{
				clone.Variables = new Dictionary<String, object>();
				foreach (var variable in Variables)
				{
					clone.Variables.Add(variable.Key, variable.Value);
				}
			}

			return clone;
		}

		/// <summary>
		/// Appends the other script's triggers to the matching lists here, creating those lists if
		/// needed. The other script's variable specs and variables are not merged, and a null
		/// argument does nothing.
		/// </summary>
		public void Merge(ScenarioScript other)
		{
			if (other != null)
			{
				if (other.Triggers != null)
				{
					foreach (var trigger in other.Triggers)
					{
						AddTrigger(trigger);
					}
				}

				if (other.SessionTriggers != null)
				{
					foreach (var trigger in other.SessionTriggers)
					{
						AddSessionTrigger(trigger);
					}
				}
			}
		}

		public bool IsEmpty
		{
			get
			{
				return (this.Triggers == null || this.Triggers.Count == 0)
					&& (this.SessionTriggers == null || this.SessionTriggers.Count == 0);
			}
		}
		
		public static void FireEvent(GameScriptContext context)
		{
			// If the game has no scenario script, the event is ignored.
			if (context.SGame.ScenarioScript != null)
			{
				context.SGame.ScenarioScript.InternalFireEvent(ref context);
			}
		}

		private void InternalFireEvent(ref GameScriptContext context)
		{
			// Runtime entries are merged in only when this script owns a variable table. Otherwise
			// the triggers see the context's store unchanged.
			bool isParentingKeyValueStore = Variables != null;
			var runtimeKeyValueStore = context.KeyValueStore;
			if (isParentingKeyValueStore && runtimeKeyValueStore != null)
			{
				foreach (var runtimeKeyValue in runtimeKeyValueStore)
				{
					// A runtime key that is already a script variable is skipped, so the script's
					// value is kept for that key.
					if (XDebug.Verify(!Variables.ContainsKey(runtimeKeyValue.Key)))
					{
						Variables[runtimeKeyValue.Key] = runtimeKeyValue.Value;
					}
				}
			}

			if (Variables != null)
			{
				// From here on, triggers read and write through the script's table, which now also
				// holds the runtime entries.
				context.KeyValueStore = Variables;
			}

			if (Triggers != null)
			{
				foreach (var trigger in Triggers)
				{
					// The flags are intersected, so a trigger runs when it shares any flag with
					// the event.
					if ((context.EventType & trigger.Events).HasAnyFlags)
					{
						TryExecuteTrigger(trigger, ref context);
					}
				}
			}

			if (SessionTriggers != null)
			{
				foreach (var trigger in SessionTriggers)
				{
					if ((context.EventType & trigger.Events).HasAnyFlags)
					{
						TryExecuteTrigger(trigger, ref context);
					}
				}
			}

			// Removes the runtime keys again so that per-event values do not remain in the
			// script's variables after dispatch.
			if (isParentingKeyValueStore && runtimeKeyValueStore != null)
			{
				foreach (var runtimeKeyValue in runtimeKeyValueStore)
				{
					Variables.Remove(runtimeKeyValue.Key);
				}
			}
		}

		public void TryExecuteTrigger(GameScriptTrigger trigger, ref GameScriptContext context)
		{
			// Once 100 nested executions are active, any further trigger is skipped instead of
			// run. This stops a trigger that fires events which re-enter here from recursing
			// without end.
			if (XDebug.Verify(RecursionLevel < RecursionLevelMax))
			{
				RecursionLevel++;
				trigger.TryExecute(ref context);
				RecursionLevel--;
			}
		}

		public void AddTrigger(GameScriptTrigger trigger)
		{
			if (Triggers == null)
			{
				Triggers = new List<GameScriptTrigger>();
			}

			Triggers.Add(trigger);
		}

		public void AddSessionTrigger(GameScriptTrigger trigger)
		{
			if (SessionTriggers == null)
			{
				SessionTriggers = new List<GameScriptTrigger>();
			}

			SessionTriggers.Add(trigger);
		}

		/// <summary>
		/// Creates the list lazily. Specs added after Initialize produce no variables until
		/// Initialize runs again.
		/// </summary>
		public List<ScenarioScriptVariableSpec> GetOrCreateVariableSpecs()
		{
			if (VariableSpecs == null)
			{
				VariableSpecs = new List<ScenarioScriptVariableSpec>();
			}
			return VariableSpecs;
		}
	}
}
