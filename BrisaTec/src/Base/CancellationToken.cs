/*
 * A value-type cancellation token that reads its flag from an optional source; a token built
 * without a source, such as None, never reports cancellation.
 */
namespace BrisaTec.Base
{
    public struct CancellationToken
    {
        public static CancellationToken None = new CancellationToken();

        public bool CanBeCanceled { get { return Source != null; } }
        public bool IsCancellationRequested { get { if (Source == null) { return false; } return Source.IsCancellationRequested; } }

        private readonly CancellationTokenSource Source;

        public CancellationToken(CancellationTokenSource source)
        {
            Source = source;
        }
    }
}
