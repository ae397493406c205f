/*
 * Declares a serializable playable type with only inherited members.
 */
namespace Caldavo
{
    [System.Serializable]
    public class MSound : MPlayable {  }
}
