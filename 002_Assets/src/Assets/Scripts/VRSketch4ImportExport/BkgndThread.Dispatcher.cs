using System;
using System.Threading;


public static partial class BkgndThread
{
    /* Runs the requests given to Schedule() on a background thread, one at a time.  A request
     * scheduled while another is running waits; if a newer one comes before it starts, the newer
     * one replaces it (only the most recent question matters, e.g. "what does the laser hit now").
     * Subclasses hold the results, which the request writes under lock(dispatcher).
     */
    public class Dispatcher
    {
        ThreadStart pending;
        bool running;

        public void Schedule(ThreadStart fn)
        {
            lock (this)
            {
                pending = fn;
                if (running)
                    return;
                running = true;
            }
            ThreadPool.QueueUserWorkItem(_ => RunPending());
        }

        void RunPending()
        {
            while (true)
            {
                ThreadStart fn;
                lock (this)
                {
                    fn = pending;
                    pending = null;
                    if (fn == null)
                    {
                        running = false;
                        return;
                    }
                }
                try
                {
                    fn();
                }
                catch (Exception e)
                {
                    UnityEngine.Debug.LogException(e);
                }
            }
        }
    }
}
