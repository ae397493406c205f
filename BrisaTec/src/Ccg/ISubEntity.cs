namespace BrisaTec.Ccg
{
    /// <summary>
    /// A scene entity that can sit inside another, as an artifact covered by a newer one.
    /// </summary>
    public interface ISubEntity : IEntity
    {
    }
}
