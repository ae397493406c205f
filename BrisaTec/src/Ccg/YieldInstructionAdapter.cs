/*
 * Wraps Unity's AsyncOperation, a CustomYieldInstruction and a CancellationToken behind
 * IYieldInstruction, whose keepWaiting says whether a coroutine should keep waiting.
 * AnyYieldInstruction combines several of these into a CustomYieldInstruction that ends as soon as
 * any one of them ends. YieldInstructionBasic is an instruction whose waiting state is set by
 * hand.
 */
using UnityEngine;
using BrisaTec.Base;

namespace BrisaTec.Ccg {
    public static class YieldInstructionAdapter {
        public static IYieldInstruction Create(AsyncOperation asyncOperation) {
            return new AsyncOperationYieldInstructionAdapter(asyncOperation);
        }

        public static IYieldInstruction Create(CustomYieldInstruction customYieldInstruction) {
            return new CustomYieldInstructionYieldInstructionAdapter(customYieldInstruction);
        }

        public static IYieldInstruction Create(CancellationToken token) {
            return new CancellationTokenYieldInstructionAdapter(token);
        }
    }

    public class AnyYieldInstruction : CustomYieldInstruction, IYieldInstruction {
        private readonly System.Collections.Generic.List<IYieldInstruction> YieldInstructions = new System.Collections.Generic.List<IYieldInstruction>();

        public AnyYieldInstruction(System.Collections.Generic.IEnumerable<IYieldInstruction> yieldInstructions) {
            YieldInstructions.AddRange(yieldInstructions);
        }

        public AnyYieldInstruction(params IYieldInstruction[] yieldInstructions) {
            YieldInstructions.AddRange(yieldInstructions);
        }

        /// <summary>
        /// Stops waiting as soon as any wrapped instruction stops. An empty list never waits,
        /// because the count check then returns false.
        /// </summary>
        public override bool keepWaiting {
            get {
                foreach (var yieldInstruction in YieldInstructions) {
                    if (!yieldInstruction.keepWaiting) {
                        return false;
                    }
                }

                return YieldInstructions.Count > 0;
            }
        }
    }

    /// <summary>
    /// The keepWaiting override reads the abstract InternalKeepWaiting, so a subclass can declare
    /// its own settable keepWaiting and still decide what Unity sees.
    /// </summary>
    public abstract class _YieldInstructionBasicHelper : CustomYieldInstruction, IYieldInstruction {
        public override bool keepWaiting {get{ return InternalKeepWaiting; }}
        protected abstract bool InternalKeepWaiting { get; }
    }

    public class YieldInstructionBasic : _YieldInstructionBasicHelper {
        /// <summary>
        /// Hides the inherited keepWaiting with a settable one, which the base override reads
        /// through InternalKeepWaiting; setting it to false lets a waiting coroutine continue.
        /// </summary>
        public bool keepWaiting { get; set; }
        protected override bool InternalKeepWaiting {get{ return this.keepWaiting; }}
        public YieldInstructionBasic(bool keepWaiting) {
            this.keepWaiting = keepWaiting;
        }
    }

    internal class AsyncOperationYieldInstructionAdapter : IYieldInstruction {
        private readonly AsyncOperation AsyncOperation;

        public AsyncOperationYieldInstructionAdapter(AsyncOperation asyncOperation) {
            AsyncOperation = asyncOperation;
        }

        /// <summary>
        /// Keeps waiting until Unity reports that the operation is done.
        /// </summary>
        public bool keepWaiting { get { return !AsyncOperation.isDone; } }
    }

    internal class CustomYieldInstructionYieldInstructionAdapter : IYieldInstruction {
        private readonly CustomYieldInstruction CustomYieldInstruction;

        public CustomYieldInstructionYieldInstructionAdapter(CustomYieldInstruction customYieldInstruction) {
            CustomYieldInstruction = customYieldInstruction;
        }

        public bool keepWaiting {
            get { return CustomYieldInstruction.keepWaiting; }
        }
    }

    internal class CancellationTokenYieldInstructionAdapter : CustomYieldInstruction, IYieldInstruction {

        private CancellationToken Token;

        public CancellationTokenYieldInstructionAdapter(CancellationToken token) {
            this.Token = token;
        }

        /// <summary>
        /// Keeps waiting until cancellation is requested; a token that is never cancelled keeps the
        /// coroutine waiting indefinitely.
        /// </summary>
        public override bool keepWaiting { get { return !Token.IsCancellationRequested; } }
    }
}
