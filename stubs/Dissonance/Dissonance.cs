// Stand-in for the Dissonance voice-chat asset (namespace Dissonance): the comms component, the player state and
// the broadcast trigger the callers use. The stand-in never captures nor receives voice: nobody is speaking.
using System;
using UnityEngine;

namespace Dissonance
{
    public class DissonanceComms : MonoBehaviour
    {
        public string LocalPlayerName { get; set; } = Guid.NewGuid().ToString("N").Substring(0, 8);

        public VoicePlayerState FindPlayer(string playerId)
        {
            return playerId == null ? null : new VoicePlayerState(playerId);
        }
    }

    public class VoicePlayerState
    {
        public VoicePlayerState(string name) { Name = name; }
        public string Name { get; }
        public bool IsSpeaking { get { return false; } }
        public float Amplitude { get { return 0f; } }
    }

    /* sends the local voice while enabled (nothing to send in the stand-in) */
    public class VoiceBroadcastTrigger : MonoBehaviour
    {
    }

    public enum LogCategory { Core, Recording, Network, Playback }

    /* Dissonance's logger; like Dissonance's default level (Info), Debug messages are not shown */
    public class Log
    {
        readonly string name;
        internal Log(LogCategory category, string name) { this.name = category + "/" + name; }
        public void Debug(string message) { }
    }

    public static class Logs
    {
        public static Log Create(LogCategory category, string name) { return new Log(category, name); }
    }
}

namespace Dissonance.Config
{
    /* the asset's settings namespace, imported by DSoundClient; no setting is read */
    internal static class ConfigNamespace
    {
    }
}

namespace Dissonance.Audio.Capture
{
    /* the microphone shared by Dissonance's capture: never started in the stand-in */
    public static class Microphone
    {
        public static bool any_change;
        public static AudioClip recordingClip;
    }
}
