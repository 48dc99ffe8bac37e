// Stand-in for the SteamVR plugin's namespace Valve.VR: imported by Assets/NetworkConn.cs, TableauChanger.cs and
// KeyboardManager.cs, which use nothing from it (BaroqueUI stands between the app and the VR runtime); this
// marker only makes the namespace exist. Compiled into the app.
namespace Valve.VR
{
    internal static class SteamVRNamespace
    {
    }
}
