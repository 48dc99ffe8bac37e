/*
 * Sends usage statistics through NetworkConn as small serializable objects with cmd "stat",
 * carrying either a bare event name or a name with a duration. A StatEvent value times one
 * interval: Rearm records the time, and the next Fire sends the elapsed time and disarms, while a
 * Fire with nothing armed only leaves a Sentry breadcrumb. ActivityDetector is polled and, for
 * each 15-second interval, reports whether the headset or any ready controller moved or had a
 * button pressed.
 */
using System;
using BaroqueUI;
using Sentry;
using Time = BaroqueUI.Timed.Time;


namespace VRSketch4
{
    public struct StatEvent
    {
        public static void Ping(string event_name)
        {
            KPingEvent ev = new KPingEvent { ev = event_name };
            SceneLoader.Get<NetworkConn>().ExecuteDirectOperation(ev);
        }

        public static void PingCounter(string event_name, double counter)
        {
            // For example, 1.23456789 becomes 1.234568.
            counter = Math.Round(counter * 1000000) / 1000000;  // round to microseconds
            KTimeEvent ev = new KTimeEvent { ev = event_name, t = counter };
            SceneLoader.Get<NetworkConn>().ExecuteDirectOperation(ev);
        }


        /// <summary>
        /// Null when disarmed. Because StatEvent is a struct, each copy keeps its own timer.
        /// </summary>
        Time? time_start;

        public void Rearm()
        {
            time_start = Timed.time;
        }
        public void TurnOff()
        {
            time_start = null;
        }

        /// <summary>
        /// Disarms before sending, so a second Fire without a Rearm only logs a breadcrumb.
        /// </summary>
        public void Fire(string event_name)
        {
            if (time_start != null)
            {
                Time t = time_start.Value;
                time_start = null;
                PingCounter(event_name, Timed.time - t);
                SentrySdk.AddBreadcrumb("FireOn: " + event_name);
            }
            else
                SentrySdk.AddBreadcrumb("FireOff: " + event_name);
        }

        [Serializable]
        public class KPingEvent
        {
            public string ev;
            public string cmd = "stat";
        }

        [Serializable]
        public class KTimeEvent
        {
            public string ev;
            public double t;
            public string cmd = "stat";
        }
    }

    public struct ActivityDetector
    {
        const float TIME_INTERVAL = 15;
        Time? next_time;
        PosRot pr_headset;
        PosRot[] pr_ctrls;
        bool active;

        /// <summary>
        /// Holds the last pose that counted as movement. It is replaced only after a move of more
        /// than 1.5 cm or a turn that drops the forward vector's z below 0.996 (roughly 5 degrees),
        /// so slow drift builds up against the stored pose until it crosses a limit.
        /// </summary>
        class PosRot
        {
            UnityEngine.Vector3 p;
            UnityEngine.Quaternion q;

            internal void Update(UnityEngine.Transform tr, ref bool active)
            {
                var newp = tr.position;
                var newq = tr.rotation;
                if (UnityEngine.Vector3.Distance(p, newp) > 0.015f ||
                    (UnityEngine.Quaternion.Inverse(newq) * q * UnityEngine.Vector3.forward).z < 0.996f)
                {
                    p = newp;
                    q = newq;
                    active = true;
                }
            }
        }

        public void Ping()
        {
            if (pr_headset == null)
                pr_headset = new PosRot();
            pr_headset.Update(Baroque.GetHeadTransform(), ref active);

            foreach (var c in Baroque.GetControllers())
                if (c.isReady)
                {
                    c.GetAdditionalData<PosRot>(ref pr_ctrls).Update(c.transform, ref active);
                    active |= c.triggerPressed | c.touchpadPressed | c.gripPressed;
                }
            // A null next_time starts a new interval. A report clears it, so the following Ping
            // starts the next interval and discards any activity seen in that frame.
            if (next_time == null)
            {
                next_time = Timed.time + TIME_INTERVAL;
                active = false;    // skip the first interval
            }
            else if (Timed.time >= next_time)
            {
                StatEvent.Ping(active ? "VR 15s active" : "VR 15s inactive");
                next_time = null;
                active = false;
            }
        }
    }
}
