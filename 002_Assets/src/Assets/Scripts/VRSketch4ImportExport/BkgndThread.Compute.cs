using System;
using System.Threading;


public static partial class BkgndThread
{
    /* Computes one answer on a background thread.  The main thread polls TryGetAnswer() (usually
     * once per frame, from a coroutine).  Setting 'interrupt' asks a RunDelegateWithCompute to stop
     * early; it reads the flag itself.
     */
    public class Compute<T>
    {
        public delegate T RunDelegateWithCompute(Compute<T> compute);

        public volatile bool interrupt;

        volatile bool done;
        T answer;

        public Compute(Func<T> fn)
            : this(compute => fn())
        {
        }

        /* 'unused' only makes `delegate { ... }` arguments pick the Func<T> form */
        public Compute(RunDelegateWithCompute fn, bool unused = false)
        {
            ThreadPool.QueueUserWorkItem(_ =>
            {
                T result = default(T);
                try
                {
                    result = fn(this);
                }
                catch (Exception e)
                {
                    UnityEngine.Debug.LogException(e);
                }
                answer = result;
                done = true;
            });
        }

        public bool TryGetAnswer(out T answer)
        {
            if (!done)
            {
                answer = default(T);
                return false;
            }
            answer = this.answer;
            return true;
        }
    }
}
