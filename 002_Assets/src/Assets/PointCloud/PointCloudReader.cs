/*
 * Two IPointCloudReader implementations. The local one reads files under a base directory. The
 * network one sends a point_cloud_read request and blocks the caller until GotData delivers the
 * bytes. Pending requests live in data_answers, which is guarded by a lock on itself because
 * readers and GotData may run on different threads. ping_only sends the request without waiting,
 * so a later read of the same path reuses the pending entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace VRSketch4
{
    public class PointCloudLocalReader : IPointCloudReader
    {
        string pathname;

        public PointCloudLocalReader(string pathname)
        {
            this.pathname = pathname;
        }

        public byte[] ReadAllBytes(string path, bool ping_only=false)
        {
            // A ping does nothing locally and returns null.
            if (ping_only)
                return null;
            return File.ReadAllBytes(Path.Combine(pathname, path));
        }

        public void GotData(string basepath, string path, byte[] rawdata)
        {
        }
    }

    public class PointCloudNetworkReader : IPointCloudReader
    {
        [Serializable]
        public class KPointCloudRead : IKMessageNotFollowedByFeedbackFlush   // may be sent in any context
        {
            public string cmd = "point_cloud_read";
            public string basepath;
            public string relname;
        }

        string pathname;
        Dictionary<string, DataAnswer> data_answers;
        NetworkConn.OperationExecuter executer;

        public PointCloudNetworkReader(string pathname)
        {
            this.pathname = pathname;
            data_answers = new Dictionary<string, DataAnswer>();
            executer = SceneLoader.Get<NetworkConn>().GetThreadedOperationExecuter();
        }

        public byte[] ReadAllBytes(string path, bool ping_only = false)
        {
            DataAnswer da;
            lock (data_answers)
            {
                // While an entry is pending, further requests for the same path send no new
                // message.
                if (!data_answers.TryGetValue(path, out da))
                {
                    KPointCloudRead k = new KPointCloudRead
                    {
                        basepath = pathname,
                        relname = path,
                    };
                    da = new DataAnswer();
                    data_answers.Add(path, da);
                    executer.Invoke(k, null);
                }
            }
            if (ping_only)
                return null;

            // Skips the wait if the data came first; the manual-reset event stays signalled once
            // set.
            if (da.bytes == null)
                da.ev.WaitOne();

            lock(data_answers)
            {
                // The entry is dropped after the read, so the next read of this path sends a new
                // request.
                data_answers.Remove(path);
                return da.bytes;
            }
        }

        public void GotData(string basepath, string path, byte[] rawdata)
        {
            // Data for another base path belongs to a different reader and is ignored.
            if (basepath != pathname)
                return;
            DataAnswer da;
            lock (data_answers)
            {
                if (!data_answers.TryGetValue(path, out da))
                {
                    // Unrequested data is kept for later reads only for paths ending in .hrc;
                    // anything else is dropped.
                    if (!path.EndsWith(".hrc"))
                        return;
                    da = new DataAnswer();
                    data_answers.Add(path, da);
                }
                da.bytes = rawdata;
            }
            da.ev.Set();
        }

        class DataAnswer
        {
            internal byte[] bytes;
            internal System.Threading.ManualResetEvent ev = new System.Threading.ManualResetEvent(false);
        }
    }
}
