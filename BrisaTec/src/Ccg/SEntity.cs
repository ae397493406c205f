/*
 * Abstract base that exposes each subclass's ISEntity through a read-only property.
 */
namespace BrisaTec.Ccg
{
    public abstract class SEntity
    {
        public abstract ISEntity ISEntity
        {
            get;
        }
    }
}
