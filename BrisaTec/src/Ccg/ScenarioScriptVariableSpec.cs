/*
 * Describes one scenario variable by name and type, and supplies its starting value: the explicit
 * default if one is set, otherwise a zero-like value chosen by the type.
 */
using System;

namespace BrisaTec.Ccg
{
	public class ScenarioScriptVariableSpec
	{
		public String Name;
		public ScenarioScriptVariableType Type;
		public object DefaultValue;

		ScenarioScriptVariableSpec()
		{
		}

		public ScenarioScriptVariableSpec(String name, ScenarioScriptVariableType type, object defaultValue=null)
		{
			this.Name = name;
			this.Type = type;
			this.DefaultValue = defaultValue;
		}

		public object GetDefaultValue()
		{
			if (DefaultValue != null)
			{
				return DefaultValue;
			}

			switch(Type)
			{
				case ScenarioScriptVariableType.Boolean:
					return false;
				case ScenarioScriptVariableType.Integer:
					// Boxed as long, so integer variables start as a long and not as an int.
					return (long)0;
				default:
					return null;
			}
		}
	}
}
