/*
 * Declares a serializable playable type that adds no members of its own.
 */
namespace Caldavo
{
    [System.Serializable]
    public class MContainer : MPlayable { }
}
