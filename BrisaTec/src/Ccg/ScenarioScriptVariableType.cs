/*
 * Scenario script variable types, where boolean is 0 and integer is 1.
 */
namespace BrisaTec.Ccg
{
    public enum ScenarioScriptVariableType
    {
        Boolean = 0,
        Integer = 1,
    }
}
