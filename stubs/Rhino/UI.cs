// Stand-in for RhinoCommon's Rhino.UI namespace: the plug-in imports it but calls nothing in it, so it holds only
// Rhino's (empty here) Dialogs class, which makes the namespace exist.
namespace Rhino.UI
{
    public static class Dialogs
    {
    }
}
