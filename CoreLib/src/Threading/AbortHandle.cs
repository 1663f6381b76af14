using System;
using System.Threading;

namespace CoreLib.Threading
{
    /// <summary>
    /// Use as a means to terminate asynchronous operation.
    /// </summary>
    [Obsolete("We should convert to CancellationToken from now on")]
    public class AbortHandle : MarshalByRefObject, IAbortHandle
    {
        protected bool isAborted = false;
        protected IAsyncResult asyncResult= null;
        protected MulticastDelegate internal_delegate= null;

        public AbortHandle() { }
        public AbortHandle(MulticastDelegate del)
        {
            if (del != null)
            {
                this.Delegate = del;
                return;
            }
            // Both constructors reject null with NullReferenceException.
            throw new NullReferenceException("Delagate.");
        }
        public AbortHandle(IAsyncResult asyncResult)
        {
            if (asyncResult != null)
            {
                this.AsyncResult = asyncResult;
                return;
            }
            throw new NullReferenceException("AsyncResult.");
        }
        public bool IsAborted
        {
            get => this.isAborted;
            protected set => this.isAborted = value;
        }
        public IAsyncResult AsyncResult
        {
            get => this.asyncResult;
            set => this.asyncResult = value;
        }
        public MulticastDelegate Delegate
        {
            get => this.internal_delegate;
            protected set => this.internal_delegate = value;
        }
        /// <summary>
        /// Abort task
        /// </summary>
        public void Abort() => this.IsAborted = true;
        /// <summary>
        /// Abort and wait for app to get terminated or delegate to complete
        /// </summary>
        /// <param name="miliSeconds">Time to wait, -1 waits indefinitely</param>
        public void AbortWait(int miliSeconds)
        {
            // Abort only sets this flag, so the operation must poll IsAborted. The flag is set
            // before waiting so the operation can see it while this call blocks.
            this.IsAborted = true;
            // Requires AsyncResult to be set. -1 becomes an infinite TimeSpan; any other negative
            // value makes WaitOne throw.
            if (!this.AsyncResult.AsyncWaitHandle.WaitOne(TimeSpan.FromMilliseconds(miliSeconds)))
                throw new Exception("Timed out during operation abort.");
        }
        /// <summary>
        /// Abort AsyncCallback and wait for complete termination
        /// </summary>
        public void AbortWait()
        {
            // -1 means the wait has no limit.
            this.AbortWait(-1);
        }
        /// <summary>
        /// Wait for identified time, then report whether the handle was aborted.
        /// </summary>
        /// <param name="timeOut">Total time to wait in milliseconds</param>
        /// <param name="wait_period">Sleep interval in milliseconds</param>
        /// <param name="handle">Handle to check</param>
        /// <returns>Value of IAbortHandle.IsAborted after waiting</returns>
        public static bool AbortWait(int timeOut, int wait_period, IAbortHandle handle)
        {
            if (handle == null)
                throw new ArgumentException("Abort Handle instance may not be null", "Handle");
            var time = TimeSpan.FromMilliseconds(timeOut);
            // Sleeps in whole wait_period steps, so the wait rounds up: timeOut 1000 with
            // wait_period 300 sleeps four times, 1200 ms in total. wait_period must be positive
            // for the loop to end.
            while (time.TotalMilliseconds > 0)
            {
                Thread.Sleep(wait_period);
                time = time.Subtract(TimeSpan.FromMilliseconds(wait_period));
            }
            // Read only after the full wait; an abort does not end the wait early.
            return handle.IsAborted;
        }
    }
}
