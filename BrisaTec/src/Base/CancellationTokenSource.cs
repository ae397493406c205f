/*
 * Holds a cancellation flag and hands out tokens that read it live; only Cancel sets the flag, and
 * nothing here clears it.
 */
namespace BrisaTec.Base
{
    public class CancellationTokenSource
    {
        public bool IsCancellationRequested { get; private set; }

        public CancellationToken Token
        {
            get
            {
                return new CancellationToken(this);
            }
        }

        public void Cancel()
        {
            IsCancellationRequested = true;
        }
    }
}
