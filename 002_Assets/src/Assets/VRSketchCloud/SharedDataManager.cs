using System.Collections.Generic;
using VRSketch4;

namespace VRSketchCloud
{
    /* The view settings shared by all the players of a session, by key: "section_plane"
     * (T_SectionPlane) and "sun_direction" (T_PickSunDirection).
     *
     * When we send a new value (AcquireLock), we hold the key until the server acknowledges that
     * value ("shared_data_ack" with the same id): values from other players arriving in the meantime
     * were ordered by the server before ours, so ours wins and they are dropped.  A value that can't
     * be applied right now (the user is moving that section plane or picking the sun) is applied
     * again on the next frames until it is taken, unless a newer one replaces it. */
    public class SharedDataManager
    {
        delegate void Setter(double[] parameters, out bool retry);

        static readonly Dictionary<string, Setter> setters = new Dictionary<string, Setter>
        {
            { "section_plane", T_SectionPlane.SetSharedSectionPlane },
            { "sun_direction", VRSketch4.Dialog.T_PickSunDirection.SetSharedSunDirection },
        };

        int last_id;
        readonly Dictionary<string, int> locks = new Dictionary<string, int>();           /* key -> id of our unacknowledged value */
        readonly Dictionary<string, double[]> retrying = new Dictionary<string, double[]>();

        public void AcquireLock(string key, out int id)
        {
            // Ids start at 1 and increase across all keys, so each value we send has its own id.
            id = ++last_id;
            locks[key] = id;
            // Our own value replaces any incoming value still waiting to be applied for this key.
            retrying.Remove(key);
        }

        public void ReceiveAcknowledgement(string key, int id)
        {
            // Only the ack of our latest value releases the key: after sending ids 3 and 4, the
            // ack of 3 keeps the lock.
            if (key != null && locks.TryGetValue(key, out int lock_id) && lock_id == id)
                locks.Remove(key);
        }

        public void HandleIncomingMsg(string key, double[] parameters)
        {
            if (key == null || locks.ContainsKey(key))
                return;
            if (!setters.ContainsKey(key))
            {
                UnityEngine.Debug.LogWarning("shared data with unknown key '" + key + "'");
                return;
            }
            // A non-empty 'retrying' means an ApplyPending is already scheduled; the new value
            // just replaces the waiting one, so no second chain of retries starts.
            bool already_retrying = retrying.Count > 0;
            retrying[key] = parameters;
            if (!already_retrying)
                ApplyPending();
        }

        void ApplyPending()
        {
            // The keys are copied because entries are removed during the loop.
            foreach (var key in new List<string>(retrying.Keys))
            {
                setters[key](retrying[key], out bool retry);
                if (!retry)
                    retrying.Remove(key);
            }
            // Retries once per frame until every pending value has been taken.
            if (retrying.Count > 0)
                SceneLoader.OneShotEvent(ApplyPending);
        }
    }
}
