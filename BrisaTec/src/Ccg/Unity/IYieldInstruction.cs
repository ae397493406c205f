namespace BrisaTec.Ccg
{
    /// <summary>
    /// Interface for easy C#-7 style coroutines that need to execute after some unbounded amount of time.
    /// </summary>
    public interface IYieldInstruction
    {
        /// <summary>
        /// Lower-case name matches Unity's CustomYieldInstruction, so the wait lasts while this
        /// stays true.
        /// </summary>
        bool keepWaiting { get; }
    }
}
