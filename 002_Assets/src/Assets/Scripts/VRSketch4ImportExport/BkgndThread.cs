using System;
using System.Threading;
using UnityEngine;


/* Background threads.  Start() runs a function on a new background thread; Compute<T> runs a
 * function once and lets the main thread poll for its answer; Dispatcher runs the most recently
 * scheduled request, one at a time.  An exception in the background is logged, not rethrown; a
 * thread's own Thread.Abort() just ends it.
 */
public static partial class BkgndThread
{
    public static Thread Start(ThreadStart fn)
    {
        var thread = new Thread(() => Run(fn));
        thread.IsBackground = true;
        thread.Start();
        return thread;
    }

    static void Run(ThreadStart fn)
    {
        try
        {
            fn();
        }
        catch (Exception e) when (e is ThreadAbortException || e.TargetSite?.Name == nameof(Thread.Abort))
        {
            // the thread was asked to end by Thread.Abort() (which this runtime refuses with an exception)
        }
        catch (Exception e)
        {
            Debug.LogException(e);
        }
    }
}
