using UnityEngine;

namespace VRSketchCloud
{
    /* A session with other players: a cloud model (CloudNetworking) or a collaboration session
     * (MultiPlayerNetworking).  NetworkConn.IsConnectedMultiplayer() gives the current one. */
    public interface IMultiPlayerNetworking
    {
        /* the other players and our own settings; null while the session is starting */
        MultiPlayer GetMultiPlayer();

        /* the mute button of player 'id' in the collaborators' list */
        void MuteButtonClicked(int id, bool change_to_muted);

        /* a new value of a view setting shared by all players (SharedDataManager) */
        void UpdateSharedData(string key, double[] parameters);

        /* "rally everybody here": the other players teleport to this place, facing 'forward',
         * at this model scale (CRally) */
        void Rally(Vector3 center, Vector3 forward, Vector3 right, float scale);
    }
}
