/*
 * Declares an empty Unity PropertyAttribute that carries no data of its own.
 */
namespace BrisaTec.Ccg {
    public class FlagsUnityPropertyAttribute : UnityEngine.PropertyAttribute { }
}
